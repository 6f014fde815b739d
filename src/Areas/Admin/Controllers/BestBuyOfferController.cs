/*
 * Serves the admin offers grid for a Best Buy account and the actions started from it. List builds
 * the search page with account and status choices. OfferList and ProductList answer the grid's
 * POSTs with JSON pages. The other POST actions hand their work to BestBuyManager and return a
 * JSON object with success and message. The four bulk actions on selected offers share RunAsync,
 * which rejects an empty selection and formats the manager's BestBuyRunResult through the model
 * factory, and every action requires the plugin-management permission.
 */
using MelveVo.Plugin.Marketplace.BestBuy.Areas.Admin.Factories;
using MelveVo.Plugin.Marketplace.BestBuy.Areas.Admin.Models;
using MelveVo.Plugin.Marketplace.BestBuy.Domain;
using MelveVo.Plugin.Marketplace.BestBuy.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Services;
using Nop.Services.Catalog;
using Nop.Services.Localization;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Models.Extensions;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Marketplace.BestBuy.Areas.Admin.Controllers;

/// <summary>
/// The offers page: the offers of an account, adding store products to it, and the offer runs on selected offers
/// </summary>
public class BestBuyOfferController : BaseAdminController
{
    protected readonly ILocalizationService _localizationService;
    protected readonly IProductService _productService;
    protected readonly BestBuyAccountService _accountService;
    protected readonly BestBuyManager _bestBuyManager;
    protected readonly BestBuyModelFactory _modelFactory;
    protected readonly BestBuyOfferService _offerService;

    public BestBuyOfferController(ILocalizationService localizationService,
        IProductService productService,
        BestBuyAccountService accountService,
        BestBuyManager bestBuyManager,
        BestBuyModelFactory modelFactory,
        BestBuyOfferService offerService)
    {
        _localizationService = localizationService;
        _productService = productService;
        _accountService = accountService;
        _bestBuyManager = bestBuyManager;
        _modelFactory = modelFactory;
        _offerService = offerService;
    }

    /// <summary>
    /// Builds the search model for the page view; the ID returned by PrepareAccountsAsync, which
    /// also fills the account drop-down, becomes the selected account rather than the raw
    /// parameter.
    /// </summary>
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> List(int accountId = 0)
    {
        var model = new OfferSearchModel();
        model.SetGridPageSize();
        model.AccountId = await _modelFactory.PrepareAccountsAsync(model.AvailableAccounts, accountId);
        // Value 0 belongs to no BestBuyOfferStatus member, so the inserted "All" entry cannot
        // clash with a status, and OfferList reads it as no status filter.
        model.AvailableStatuses = (await BestBuyOfferStatus.Pending.ToSelectListAsync(false)).ToList();
        model.AvailableStatuses.Insert(0, new SelectListItem(await _localizationService.GetResourceAsync("Admin.Common.All"), "0"));

        return View("~/Plugins/MelveVo.Plugin.Marketplace.BestBuy/Areas/Admin/Views/Offer/List.cshtml", model);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> OfferList(OfferSearchModel searchModel)
    {
        // The account is loaded once and shared by every row model on the page.
        var account = await _accountService.GetAccountByIdAsync(searchModel.AccountId);
        // The grid's page number is 1-based while the service takes a 0-based index, so page 1
        // becomes index 0.
        var offers = await _offerService.SearchOffersAsync(searchModel.AccountId, searchModel.StatusId > 0 ? searchModel.StatusId : null,
            searchModel.SearchText, searchModel.CategoryId, searchModel.Page - 1, searchModel.PageSize);
        // Products for the whole page are fetched in one call, deduplicated by ID and keyed by ID,
        // so each row looks its product up without another query.
        var products = (await _productService.GetProductsByIdsAsync(offers.Select(offer => offer.ProductId).Distinct().ToArray()))
            .ToDictionary(product => product.Id);

        // Row models are built through the callback that PrepareToGridAsync receives; an offer
        // whose product is not in the dictionary reaches PrepareOfferModelAsync with a null
        // product from GetValueOrDefault.
        var model = await new OfferListModel().PrepareToGridAsync(searchModel, offers, () => offers.SelectAwait(async offer =>
            await _modelFactory.PrepareOfferModelAsync(offer, products.GetValueOrDefault(offer.ProductId), account)));

        return Json(model);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> ProductList(AddProductSearchModel searchModel)
    {
        // Same 1-based to 0-based page conversion; products are searched by name only, not
        // filtered by account.
        var products = await _productService.SearchProductsAsync(searchModel.Page - 1, searchModel.PageSize, searchModel.SearchProductName);

        // IsOffered runs one offer query per listed product, scoped to the account in the search
        // model.
        var model = await new AddProductListModel().PrepareToGridAsync(searchModel, products, () => products.SelectAwait(async product => new AddProductModel
        {
            Id = product.Id,
            Name = product.Name,
            Sku = product.Sku,
            Gtin = product.Gtin,
            Published = product.Published,
            IsOffered = (await _offerService.GetOffersByProductAsync(product.Id, searchModel.AccountId)).Any()
        }));

        return Json(model);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> AddProducts(AddProductToOfferModel model)
    {
        // queued is the count the manager reports, and errors holds its messages.
        var (queued, errors) = await _bestBuyManager.EnqueueProductsAsync(model.AccountId, model.SelectedProductIds);
        var message = string.Format(await _localizationService.GetResourceAsync("Admin.MelveVo.BestBuy.Offer.Queued"), queued);

        // The queued-count message always comes first, followed by one line per error; success
        // turns false as soon as any error exists, even if some products were queued.
        return Json(new { success = !errors.Any(), message = string.Join(Environment.NewLine, errors.Prepend(message)) });
    }

    /// <summary>
    /// Shared body of the bulk actions: run receives the selection as a list, and
    /// FormatRunResultAsync turns its result into text and a success flag with the RunFormat
    /// resource.
    /// </summary>
    protected async Task<IActionResult> RunAsync(ICollection<int> selectedIds, Func<IList<int>, Task<BestBuyRunResult>> run)
    {
        // A null or empty selection returns a failure message without calling the manager.
        if (selectedIds == null || !selectedIds.Any())
            return Json(new { success = false, message = await _localizationService.GetResourceAsync("Admin.MelveVo.BestBuy.Offer.NoSelected") });

        var (message, success) = await _modelFactory.FormatRunResultAsync(await run(selectedIds.ToList()), "Admin.MelveVo.BestBuy.Offer.RunFormat");

        return Json(new { success, message });
    }

    /// <summary>
    /// Each bulk action passes a manager method as a method group, so the actions differ only in
    /// which run they start.
    /// </summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public Task<IActionResult> UploadSelected(ICollection<int> selectedIds) => RunAsync(selectedIds, _bestBuyManager.UploadOffersNowAsync);

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public Task<IActionResult> RefreshSelected(ICollection<int> selectedIds) => RunAsync(selectedIds, _bestBuyManager.RefreshOffersNowAsync);

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public Task<IActionResult> SyncPriceStockSelected(ICollection<int> selectedIds) => RunAsync(selectedIds, _bestBuyManager.SyncPriceStockNowAsync);

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public Task<IActionResult> RemoveSelected(ICollection<int> selectedIds) => RunAsync(selectedIds, _bestBuyManager.RemoveOffersAsync);

    /// <summary>
    /// Single-product variant that bypasses RunAsync, so it has no selection check, but it formats
    /// the result the same way.
    /// </summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> UploadProduct(int accountId, int productId)
    {
        var (message, success) = await _modelFactory.FormatRunResultAsync(await _bestBuyManager.UploadProductNowAsync(accountId, productId),
            "Admin.MelveVo.BestBuy.Offer.RunFormat");

        return Json(new { success, message });
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> CataloguePass(int accountId)
    {
        var (imported, updated, errors, skipped, error) = await _bestBuyManager.CataloguePassAsync(accountId);
        // A non-null error replaces the count summary entirely; success is true only when error is
        // null or empty.
        var message = error ?? string.Format(await _localizationService.GetResourceAsync("Admin.MelveVo.BestBuy.Offer.CataloguePass"), imported, updated, errors, skipped);

        return Json(new { success = string.IsNullOrEmpty(error), message });
    }
}
