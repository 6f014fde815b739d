/*
 * Admin screens for listing, creating, editing and deleting Best Buy marketplace accounts. GET
 * actions build an AccountModel from a BestBuyAccount through PrepareModelAsync, which copies
 * editable fields, adds cached shop details and fills the dropdown options. POST actions check the
 * chosen store and, when validation fails, rebuild the parts a form post does not carry back. On
 * success, MapModelToAccountAsync copies the form onto the entity and clears cached shop data if
 * the connection settings changed. The account is then saved, optionally tested against Best Buy,
 * and the user is redirected. AccountList feeds the grid as JSON and adds per-account offer status
 * counts.
 */
using MelveVo.Plugin.Marketplace.BestBuy.Areas.Admin.Models;
using MelveVo.Plugin.Marketplace.BestBuy.Domain;
using MelveVo.Plugin.Marketplace.BestBuy.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Services;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;
using Nop.Web.Framework.Models.Extensions;

namespace MelveVo.Plugin.Marketplace.BestBuy.Areas.Admin.Controllers;

/// <summary>
/// Represents the Best Buy account controller (admin area)
/// </summary>
public class BestBuyAccountController : BaseAdminController
{
    #region Fields

    /// <summary>
    /// Services injected by the container; the controller keeps no other state between requests.
    /// </summary>
    protected readonly IDateTimeHelper _dateTimeHelper;
    protected readonly ILocalizationService _localizationService;
    protected readonly INotificationService _notificationService;
    protected readonly IStoreService _storeService;
    protected readonly BestBuyAccountService _accountService;
    protected readonly BestBuyOfferService _offerService;
    protected readonly BestBuyManager _bestBuyManager;

    #endregion

    #region Ctor

    public BestBuyAccountController(IDateTimeHelper dateTimeHelper,
        ILocalizationService localizationService,
        INotificationService notificationService,
        IStoreService storeService,
        BestBuyAccountService accountService,
        BestBuyOfferService offerService,
        BestBuyManager bestBuyManager)
    {
        _dateTimeHelper = dateTimeHelper;
        _localizationService = localizationService;
        _notificationService = notificationService;
        _storeService = storeService;
        _accountService = accountService;
        _offerService = offerService;
        _bestBuyManager = bestBuyManager;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Fills every dropdown on the form. AvailableStores is appended to rather than replaced, so
    /// this should run only once per model instance. Each enum list comes from an extension on one
    /// enum value; that value only picks the enum type, and false means no item is marked selected.
    /// </summary>
    protected async Task PrepareListsAsync(AccountModel model)
    {
        foreach (var store in await _storeService.GetAllStoresAsync())
            model.AvailableStores.Add(new SelectListItem(store.Name, store.Id.ToString()));
        // Rebuilds each item with only Text and Value, so no selection state from the generated
        // list is carried over.
        model.AvailableMarketplaces = (await BestBuyMarketplace.Canada.ToSelectListAsync(false)).ToList()
            .Select(item => new SelectListItem(item.Text, item.Value)).ToList();
        model.AvailableOfferModes = (await OfferMode.Manual.ToSelectListAsync(false)).ToList()
            .Select(item => new SelectListItem(item.Text, item.Value)).ToList();
        model.AvailableProductKeys = (await ProductKey.Sku.ToSelectListAsync(false)).ToList()
            .Select(item => new SelectListItem(item.Text, item.Value)).ToList();
        model.AvailableUnknownProductBehaviours = (await UnknownProductBehaviour.CreateUnpublishedProduct.ToSelectListAsync(false)).ToList()
            .Select(item => new SelectListItem(item.Text, item.Value)).ToList();
    }

    /// <summary>
    /// Fills display-only fields from the stored entity, never from posted data, because the form
    /// does not post them back. It runs on GET and again when an Edit POST fails validation.
    /// </summary>
    protected async Task PrepareReadOnlyValuesAsync(BestBuyAccount account, AccountModel model)
    {
        // The stored key itself is never put on the model. HasApiKey and the masked form let the
        // page show that a key exists, and MapModelToAccountAsync keeps that key when the field is
        // left blank.
        model.HasApiKey = !string.IsNullOrEmpty(account.ApiKey);
        model.ApiKeyMasked = BestBuyHttpClient.MaskKey(account.ApiKey?.Trim());
        // The API host is shown only for accounts that already exist (Id > 0).
        model.ApiHost = account.Id > 0 ? BestBuyHttpClient.GetBaseUrl(account) : null;
        model.ShopId = account.ShopId;
        model.ShopName = account.ShopName;
        model.ShopState = account.ShopState;
        model.CurrencyCode = BestBuyManager.GetCurrencyCode(account);
        model.CarrierCodes = account.CarrierCodes;
        model.LogisticClassCodes = account.LogisticClassCodes;
        model.OfferStateCodes = account.OfferStateCodes;
        model.PlatformNotes = account.PlatformNotes;
        // The stored UTC time is converted to the current user's time zone; null stays null.
        model.LastOrdersSync = account.LastOrdersSyncUtc.HasValue
            ? await _dateTimeHelper.ConvertToUserTimeAsync(account.LastOrdersSyncUtc.Value, DateTimeKind.Utc)
            : null;
    }

    /// <summary>
    /// Builds the full edit model from an entity. ApiKey is left out of the initializer, so the key
    /// is not sent back to the browser. ImportOrdersFrom is converted from UTC to the user's time
    /// zone in the same way as LastOrdersSync.
    /// </summary>
    protected async Task<AccountModel> PrepareModelAsync(BestBuyAccount account)
    {
        var model = new AccountModel
        {
            Id = account.Id,
            Name = account.Name,
            Active = account.Active,
            StoreId = account.StoreId,
            DisplayOrder = account.DisplayOrder,
            MarketplaceId = account.MarketplaceId,
            UseTestEnvironment = account.UseTestEnvironment,
            CustomApiUrl = account.CustomApiUrl,
            OfferModeId = account.OfferModeId,
            ProductKeyId = account.ProductKeyId,
            ReferencePrefix = account.ReferencePrefix,
            ProductIdType = account.ProductIdType,
            OfferStateCode = account.OfferStateCode,
            LogisticClass = account.LogisticClass,
            LeadTimeToShip = account.LeadTimeToShip,
            OfferDescription = account.OfferDescription,
            ProductTaxCode = account.ProductTaxCode,
            UploadPrices = account.UploadPrices,
            PriceMarkupPercent = account.PriceMarkupPercent,
            UploadStock = account.UploadStock,
            StockReserve = account.StockReserve,
            MaxStock = account.MaxStock,
            DefaultStock = account.DefaultStock,
            ImportOrders = account.ImportOrders,
            ImportOrdersFrom = account.ImportOrdersFromUtc.HasValue
                ? await _dateTimeHelper.ConvertToUserTimeAsync(account.ImportOrdersFromUtc.Value, DateTimeKind.Utc)
                : null,
            AutoAcceptOrders = account.AutoAcceptOrders,
            RefuseWhenOutOfStock = account.RefuseWhenOutOfStock,
            UseOneCustomerForAllOrders = account.UseOneCustomerForAllOrders,
            VirtualCustomerEmail = account.VirtualCustomerEmail,
            UnknownProductBehaviourId = account.UnknownProductBehaviourId,
            CancelOnBestBuy = account.CancelOnBestBuy,
            UploadShipments = account.UploadShipments,
            DefaultCarrierCode = account.DefaultCarrierCode,
            CarrierMapping = account.CarrierMapping
        };

        // Display-only values come first, then the option lists.
        await PrepareReadOnlyValuesAsync(account, model);
        await PrepareListsAsync(model);

        return model;
    }

    /// <summary>
    /// Copies posted values onto the entity. Blank text fields are normalized to empty strings or
    /// default constants. The change check must run before any field is assigned, because it
    /// compares the old entity values with the new ones.
    /// </summary>
    protected async Task MapModelToAccountAsync(AccountModel model, BestBuyAccount account)
    {
        // An id that is not a defined member falls back to the enum's default value instead of
        // throwing. For example, a tampered value of 99 becomes default(BestBuyMarketplace).
        var marketplace = Enum.IsDefined(typeof(BestBuyMarketplace), model.MarketplaceId) ? (BestBuyMarketplace)model.MarketplaceId : default;
        // A blank or whitespace-only key field keeps the stored key, so users need not retype it
        // on every save. Otherwise the typed key is trimmed.
        var apiKey = string.IsNullOrWhiteSpace(model.ApiKey) ? account.ApiKey : model.ApiKey.Trim();
        var customUrl = model.CustomApiUrl?.Trim().TrimEnd('/') ?? string.Empty;
        // Runs only for saved accounts. A change of marketplace, test flag, URL (case-insensitive)
        // or API key (case-sensitive) makes the cached shop details stale. For example, switching
        // UseTestEnvironment from false to true clears ShopId and the code lists below.
        if (account.Id > 0 && (account.Marketplace != marketplace || account.UseTestEnvironment != model.UseTestEnvironment || !string.Equals(account.CustomApiUrl ?? string.Empty, customUrl, StringComparison.InvariantCultureIgnoreCase) || !string.Equals(account.ApiKey, apiKey, StringComparison.InvariantCulture)))
        {
            //connection identity changed - clear shop cache so it is loaded anew
            account.ShopId = null;
            account.ShopName = null;
            account.ShopState = null;
            account.CurrencyCode = null;
            account.CarrierCodes = null;
            account.LogisticClassCodes = null;
            account.OfferStateCodes = null;
            account.PlatformNotes = null;
        }

        // Null names stay null; other names are trimmed.
        account.Name = model.Name?.Trim();
        account.Active = model.Active;
        account.StoreId = model.StoreId;
        account.DisplayOrder = model.DisplayOrder;
        account.Marketplace = marketplace;
        account.ApiKey = apiKey;
        account.UseTestEnvironment = model.UseTestEnvironment;
        account.CustomApiUrl = customUrl;
        account.OfferModeId = model.OfferModeId;
        account.ProductKeyId = model.ProductKeyId;
        account.ReferencePrefix = model.ReferencePrefix?.Trim() ?? string.Empty;
        // Blank values fall back to the plugin defaults, so these fields are never stored empty.
        account.ProductIdType = string.IsNullOrWhiteSpace(model.ProductIdType) ? BestBuyDefaults.DefaultProductIdType : model.ProductIdType.Trim();
        account.OfferStateCode = string.IsNullOrWhiteSpace(model.OfferStateCode) ? BestBuyDefaults.DefaultOfferStateCode : model.OfferStateCode.Trim();
        account.LogisticClass = model.LogisticClass?.Trim() ?? string.Empty;
        account.LeadTimeToShip = model.LeadTimeToShip;
        account.OfferDescription = model.OfferDescription?.Trim() ?? string.Empty;
        account.ProductTaxCode = model.ProductTaxCode?.Trim() ?? string.Empty;
        account.UploadPrices = model.UploadPrices;
        account.PriceMarkupPercent = model.PriceMarkupPercent;
        account.UploadStock = model.UploadStock;
        account.StockReserve = model.StockReserve;
        account.MaxStock = model.MaxStock;
        account.DefaultStock = model.DefaultStock;
        account.ImportOrders = model.ImportOrders;
        // A posted date is read in the current user's time zone and converted to UTC. If the field
        // is cleared, the stored value is kept; a new account with no date gets the current UTC
        // time.
        account.ImportOrdersFromUtc = model.ImportOrdersFrom.HasValue
            ? _dateTimeHelper.ConvertToUtcTime(model.ImportOrdersFrom.Value, await _dateTimeHelper.GetCurrentTimeZoneAsync())
            : account.ImportOrdersFromUtc ?? DateTime.UtcNow;
        account.AutoAcceptOrders = model.AutoAcceptOrders;
        account.RefuseWhenOutOfStock = model.RefuseWhenOutOfStock;
        account.UseOneCustomerForAllOrders = model.UseOneCustomerForAllOrders;
        // Blank falls back to the default address, as on the Create form.
        account.VirtualCustomerEmail = string.IsNullOrWhiteSpace(model.VirtualCustomerEmail) ? BestBuyDefaults.DefaultVirtualCustomerEmail : model.VirtualCustomerEmail.Trim();
        account.UnknownProductBehaviourId = model.UnknownProductBehaviourId;
        account.CancelOnBestBuy = model.CancelOnBestBuy;
        account.UploadShipments = model.UploadShipments;
        // Blank falls back to the default carrier code.
        account.DefaultCarrierCode = string.IsNullOrWhiteSpace(model.DefaultCarrierCode) ? BestBuyDefaults.DefaultCarrierCode : model.DefaultCarrierCode.Trim();
        account.CarrierMapping = model.CarrierMapping?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Runs the manager's connection test on an account that callers have already saved. It reports
    /// the outcome through admin notifications instead of a return value.
    /// </summary>
    protected async Task TestConnectionAsync(BestBuyAccount account)
    {
        var (info, error, warning) = await _bestBuyManager.TestConnectionAsync(account);

        // An error message wins: it is shown alone, and the success and warning messages are
        // skipped.
        if (!string.IsNullOrEmpty(error))
        {
            _notificationService.ErrorNotification(string.Format(await _localizationService.GetResourceAsync("Admin.MelveVo.BestBuy.Account.Test.Error"), error));
            return;
        }

        // info is assumed to be non-null whenever no error is returned. Its fields fill the
        // numbered placeholders of the localized success text in this order.
        _notificationService.SuccessNotification(string.Format(await _localizationService.GetResourceAsync("Admin.MelveVo.BestBuy.Account.Test.Success"),
            info!.Marketplace, info.ShopName, info.ShopId, info.CurrencyCode, info.OffersCount, info.CarriersCount, info.LogisticClassesCount));

        // A warning is shown in addition to the success message, not instead of it.
        if (!string.IsNullOrEmpty(warning))
            _notificationService.WarningNotification(warning);
    }

    #endregion

    #region Methods

    /// <summary>
    /// Returns only the grid page shell with its configured page size. Rows are loaded separately
    /// by the AccountList POST.
    /// </summary>
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public IActionResult List()
    {
        var model = new AccountSearchModel();
        model.SetGridPageSize();

        return View("~/Plugins/MelveVo.Plugin.Marketplace.BestBuy/Areas/Admin/Views/BestBuy/Account/List.cshtml", model);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> AccountList(AccountSearchModel searchModel)
    {
        // All accounts are loaded and then paged in memory according to the grid's search model.
        var accounts = (await _accountService.GetAllAccountsAsync(false)).ToPagedList(searchModel);
        // Store names are looked up by id. An account whose store no longer exists gets a null
        // StoreName through GetValueOrDefault.
        var stores = (await _storeService.GetAllStoresAsync()).ToDictionary(store => store.Id, store => store.Name);
        // Offer counts for all accounts are fetched once, then filtered per row below. This avoids
        // one query per account.
        var counts = await _offerService.GetStatusCountsAsync();

        var model = await new AccountListModel().PrepareToGridAsync(searchModel, accounts, () => accounts.SelectAwait(async account =>
        {
            var offerCounts = new List<string>();
            // Each row joins its statuses in StatusId order. For example, counts of 5 and 2 for
            // two statuses give "<first status>: 5, <second status>: 2". An account with no offers
            // gets an empty string.
            foreach (var (_, status, count) in counts.Where(item => item.AccountId == account.Id).OrderBy(item => item.StatusId))
                offerCounts.Add(string.Format("{0}: {1}", await _localizationService.GetLocalizedEnumAsync(status), count));

            return new AccountModel
            {
                Id = account.Id,
                Name = account.Name,
                Active = account.Active,
                StoreName = stores.GetValueOrDefault(account.StoreId),
                Marketplace = await _localizationService.GetLocalizedEnumAsync(account.Marketplace),
                UseTestEnvironment = account.UseTestEnvironment,
                ShopName = account.ShopName,
                OfferMode = await _localizationService.GetLocalizedEnumAsync(account.OfferMode),
                OfferCounts = string.Join(", ", offerCounts),
                ImportOrders = account.ImportOrders,
                LastOrdersSync = account.LastOrdersSyncUtc.HasValue ? await _dateTimeHelper.ConvertToUserTimeAsync(account.LastOrdersSyncUtc.Value, DateTimeKind.Utc) : null,
                DisplayOrder = account.DisplayOrder
            };
        }));

        // Returns the grid data as JSON to the page.
        return Json(model);
    }

    /// <summary>
    /// Shows the Create form prefilled with default settings. The first store is chosen, or 0 when
    /// there are no stores. ImportOrdersFromUtc is set to now, so order import starts from the
    /// moment of creation unless the user changes it.
    /// </summary>
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Create()
    {
        var stores = await _storeService.GetAllStoresAsync();
        var model = await PrepareModelAsync(new BestBuyAccount
        {
            Active = true,
            StoreId = stores.FirstOrDefault()?.Id ?? 0,
            Marketplace = BestBuyMarketplace.Canada,
            UseTestEnvironment = false,
            OfferMode = OfferMode.Manual,
            ProductKey = ProductKey.Sku,
            ProductIdType = BestBuyDefaults.DefaultProductIdType,
            OfferStateCode = BestBuyDefaults.DefaultOfferStateCode,
            UploadPrices = true,
            UploadStock = true,
            ImportOrders = true,
            ImportOrdersFromUtc = DateTime.UtcNow,
            AutoAcceptOrders = true,
            RefuseWhenOutOfStock = true,
            UseOneCustomerForAllOrders = true,
            VirtualCustomerEmail = BestBuyDefaults.DefaultVirtualCustomerEmail,
            UnknownProductBehaviour = UnknownProductBehaviour.CreateUnpublishedProduct,
            CancelOnBestBuy = true,
            UploadShipments = true,
            DefaultCarrierCode = BestBuyDefaults.DefaultCarrierCode
        });

        return View("~/Plugins/MelveVo.Plugin.Marketplace.BestBuy/Areas/Admin/Views/BestBuy/Account/Create.cshtml", model);
    }

    [HttpPost]
    [ParameterBasedOnFormName("save-continue", "continueEditing")]
    [FormValueRequired("save", "save-continue", "save-test")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Create(AccountModel model, bool continueEditing, IFormCollection form)
    {
        // The store id must resolve to an existing store. The message reuses a built-in
        // store-required resource string.
        if (await _storeService.GetStoreByIdAsync(model.StoreId) is null)
            ModelState.AddModelError(nameof(model.StoreId), await _localizationService.GetResourceAsync("Admin.Catalog.Products.Fields.LimitedToStores.Required"));

        if (!ModelState.IsValid)
        {
            // Only the option lists are rebuilt, because a new account has no cached shop details
            // to show.
            await PrepareListsAsync(model);
            return View("~/Plugins/MelveVo.Plugin.Marketplace.BestBuy/Areas/Admin/Views/BestBuy/Account/Create.cshtml", model);
        }

        // One timestamp is used for both fields, so a new account shows equal created and updated
        // times.
        var now = DateTime.UtcNow;
        var account = new BestBuyAccount
        {
            CreatedOnUtc = now,
            UpdatedOnUtc = now
        };
        // The new entity has Id 0, so the cache-clearing branch in the mapper is skipped.
        await MapModelToAccountAsync(model, account);

        await _accountService.InsertAccountAsync(account);
        _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("Admin.MelveVo.BestBuy.Account.Added"));

        // The test runs after the insert, so the account has an Id to redirect to. The user lands
        // on Edit whatever continueEditing says.
        if (form.ContainsKey("save-test"))
        {
            await TestConnectionAsync(account);
            return RedirectToAction("Edit", new { id = account.Id });
        }

        return continueEditing ? RedirectToAction("Edit", new { id = account.Id }) : RedirectToAction("List");
    }

    /// <summary>
    /// Unknown ids redirect to the list instead of returning a not-found result.
    /// </summary>
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Edit(int id)
    {
        var account = await _accountService.GetAccountByIdAsync(id);
        if (account is null)
            return RedirectToAction("List");

        var model = await PrepareModelAsync(account);

        return View("~/Plugins/MelveVo.Plugin.Marketplace.BestBuy/Areas/Admin/Views/BestBuy/Account/Edit.cshtml", model);
    }

    [HttpPost]
    [ParameterBasedOnFormName("save-continue", "continueEditing")]
    [FormValueRequired("save", "save-continue", "save-test")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Edit(AccountModel model, bool continueEditing, IFormCollection form)
    {
        // Reloads the stored entity, since the posted model lacks cached values and the API key. A
        // missing account redirects to the list.
        var account = await _accountService.GetAccountByIdAsync(model.Id);
        if (account is null)
            return RedirectToAction("List");

        if (await _storeService.GetStoreByIdAsync(model.StoreId) is null)
            ModelState.AddModelError(nameof(model.StoreId), await _localizationService.GetResourceAsync("Admin.Catalog.Products.Fields.LimitedToStores.Required"));

        if (!ModelState.IsValid)
        {
            // Display-only values are rebuilt from the stored entity, because a form post does not
            // include them.
            await PrepareReadOnlyValuesAsync(account, model);
            await PrepareListsAsync(model);
            return View("~/Plugins/MelveVo.Plugin.Marketplace.BestBuy/Areas/Admin/Views/BestBuy/Account/Edit.cshtml", model);
        }

        // The mapping may clear cached shop details. The update then persists that, and the
        // optional test runs against the saved settings.
        await MapModelToAccountAsync(model, account);
        await _accountService.UpdateAccountAsync(account);
        _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("Admin.MelveVo.BestBuy.Account.Updated"));

        // As on Create, save-test always returns to this account's Edit page.
        if (form.ContainsKey("save-test"))
        {
            await TestConnectionAsync(account);
            return RedirectToAction("Edit", new { id = account.Id });
        }

        return continueEditing ? RedirectToAction("Edit", new { id = account.Id }) : RedirectToAction("List");
    }

    /// <summary>
    /// Delete accepts POST only. A missing id redirects silently to the list without a
    /// notification.
    /// </summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Delete(int id)
    {
        var account = await _accountService.GetAccountByIdAsync(id);
        if (account is null)
            return RedirectToAction("List");

        await _accountService.DeleteAccountAsync(account);
        _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("Admin.MelveVo.BestBuy.Account.Deleted"));

        return RedirectToAction("List");
    }

    #endregion
}
