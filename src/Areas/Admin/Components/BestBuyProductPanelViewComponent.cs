/*
 * Renders the marketplace panel on the admin product edit page, and draws nothing unless the
 * widget zone, a saved product, the offer-management permission and at least one active account
 * are all present. For each active account it lists the product's existing offers through the
 * model factory. When an account has no offers, it works out the first reason the product cannot
 * get one. A single GTIN check, made over the product or its attribute combinations, feeds every
 * account's checks. The per-customer hide flag reaches the view through ViewBag.
 */
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Marketplace.BestBuy.Areas.Admin.Factories;
using MelveVo.Plugin.Marketplace.BestBuy.Areas.Admin.Models;
using MelveVo.Plugin.Marketplace.BestBuy.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Models.Catalog;
using Nop.Web.Framework.Components;
using Nop.Web.Framework.Infrastructure;

namespace MelveVo.Plugin.Marketplace.BestBuy.Areas.Admin.Components;

/// <summary>
/// Every dependency is injected through the constructor and stored unchanged; the component keeps
/// no other state.
/// </summary>
public class BestBuyProductPanelViewComponent : NopViewComponent
{
    protected readonly IGenericAttributeService _genericAttributeService;
    protected readonly IPermissionService _permissionService;
    protected readonly IProductAttributeService _productAttributeService;
    protected readonly IProductService _productService;
    protected readonly IStoreMappingService _storeMappingService;
    protected readonly IWorkContext _workContext;
    protected readonly BestBuyAccountService _accountService;
    protected readonly BestBuyLogService _logService;
    protected readonly BestBuyModelFactory _modelFactory;
    protected readonly BestBuyOfferBuilder _offerBuilder;
    protected readonly BestBuyOfferService _offerService;
    public BestBuyProductPanelViewComponent(
        IGenericAttributeService genericAttributeService,
        IPermissionService permissionService,
        IProductAttributeService productAttributeService,
        IProductService productService,
        IStoreMappingService storeMappingService,
        IWorkContext workContext,
        BestBuyAccountService accountService,
        BestBuyLogService logService,
        BestBuyModelFactory modelFactory,
        BestBuyOfferBuilder offerBuilder,
        BestBuyOfferService offerService)
    {
        _genericAttributeService = genericAttributeService;
        _permissionService = permissionService;
        _productAttributeService = productAttributeService;
        _productService = productService;
        _storeMappingService = storeMappingService;
        _workContext = workContext;
        _accountService = accountService;
        _logService = logService;
        _modelFactory = modelFactory;
        _offerBuilder = offerBuilder;
        _offerService = offerService;
    }

    public async Task<IViewComponentResult> InvokeAsync(string widgetZone, object additionalData)
    {
        // The pattern rejects any other additionalData type and any model with Id 0, such as one
        // for an unsaved product, so those get empty content.
        if (!widgetZone.Equals(AdminWidgetZones.ProductDetailsBlock) || additionalData is not ProductModel { Id: not 0 } productModel)
            return Content(string.Empty);
        if (!await _permissionService.AuthorizeAsync(BestBuyPermissionDefaults.ManageOffers))
            return Content(string.Empty);

        var product = await _productService.GetProductByIdAsync(productModel.Id);
        // Inactive accounts are filtered out first, so they get neither offers nor ineligibility
        // reasons in the panel.
        var accounts = (await _accountService.GetAllAccountsAsync())
            .Where(account => account.Active)
            .ToList();
        // Both cases return empty content instead of an empty panel.
        if (product == null || accounts.Count == 0)
            return Content(string.Empty);

        var model = new ProductPanelModel
        {
            ProductId = product.Id,
            ProductName = product.Name,
            LogCount = await _logService.CountByProductAsync(product.Id)
        };
        var combinations = await _productAttributeService.GetAllProductAttributeCombinationsAsync(product.Id);
        // With attribute combinations, one combination that yields a GTIN is enough; only a
        // product without combinations is judged on its own GTIN. For example, three combinations
        // where only the second has a GTIN give hasGtin == true.
        var hasGtin = combinations.Any() ? combinations.Any(combination => !string.IsNullOrEmpty(_offerBuilder.GetGtin(product, combination)))
            : !string.IsNullOrEmpty(_offerBuilder.GetGtin(product));
        foreach (var account in accounts)
        {
            var offers = await _offerService.GetOffersByProductAsync(product.Id, account.Id);
            var accountModel = new ProductPanelAccountModel
            {
                AccountId = account.Id,
                AccountName = BestBuyModelFactory.GetAccountDisplayName(account),
                Marketplace = BestBuyDefaults.GetMarketplace(account.Marketplace).DisplayName,
                UseTestEnvironment = account.UseTestEnvironment
            };
            // Reasons are worked out only when the account has no offers; existing offers are
            // always listed, even if the product would now fail these checks.
            if (!offers.Any())
            {
                // The else-if chain keeps only the first failing check, in this order: deleted or
                // non-simple product, store mapping for the account's store, GTIN, then the
                // product key from the offer builder. If all pass, IneligibilityReason stays
                // unset.
                if (product.Deleted || product.ProductType is not ProductType.SimpleProduct)
                    accountModel.IneligibilityReason = "This product is not a simple product.";
                else if (!await _storeMappingService.AuthorizeAsync(product, account.StoreId))
                    accountModel.IneligibilityReason = "This product is not published in the Best Buy sales channel.";
                else if (!hasGtin)
                    accountModel.IneligibilityReason = "Offer cannot be created without a GTIN.";
                else if (string.IsNullOrEmpty(_offerBuilder.GetProductKey(account, product)))
                    accountModel.IneligibilityReason = "Offer cannot be created with the current role setting and value.";
            }
            // Each offer model is built by the factory from the offer, product and account, with
            // one awaited call per offer.
            foreach (var offer in offers)
                accountModel.Offers.Add(await _modelFactory.PrepareOfferModelAsync(offer, product, account));
            model.Accounts.Add(accountModel);
        }
        // Read for the current admin customer and passed to the view through ViewBag rather than
        // through the model.
        ViewBag.HideProductBlock = await _genericAttributeService.GetAttributeAsync<bool>(await _workContext.GetCurrentCustomerAsync(), BestBuyDefaults.HideProductBlock);
        // The view path is absolute, so it does not depend on the usual view location conventions
        // for components.
        return View("~/Plugins/MelveVo.Plugin.Marketplace.BestBuy/Areas/Admin/Views/Components/ProductPanel.cshtml", model);
    }
}
