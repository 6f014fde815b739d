/*
 * Serves the admin pages for BestBuy marketplace order records. List builds the search page and
 * its filter dropdowns. OrderList answers the grid's POST with one page of records, adding
 * account, store and shop-order details. The other three actions start shipment sending or an
 * import retry and reply with JSON holding success and message. Every action requires the
 * plugin-management permission, and a filter value of 0 means "all" and is sent to the search as
 * null.
 */
using MelveVo.Plugin.Marketplace.BestBuy.Areas.Admin.Factories;
using MelveVo.Plugin.Marketplace.BestBuy.Areas.Admin.Models;
using MelveVo.Plugin.Marketplace.BestBuy.Domain;
using MelveVo.Plugin.Marketplace.BestBuy.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Services;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Mvc.Filters;
using Nop.Web.Framework.Models.Extensions;

namespace MelveVo.Plugin.Marketplace.BestBuy.Areas.Admin.Controllers;

public class BestBuyOrderController : BaseAdminController
{
    protected readonly IDateTimeHelper _dateTimeHelper;
    protected readonly ILocalizationService _localizationService;
    protected readonly IOrderService _orderService;
    protected readonly IStoreService _storeService;
    protected readonly BestBuyAccountService _accountService;
    protected readonly BestBuyManager _bestBuyManager;
    protected readonly BestBuyModelFactory _modelFactory;
    protected readonly BestBuyOrderService _bestBuyOrderService;

    public BestBuyOrderController(IDateTimeHelper dateTimeHelper, 
        ILocalizationService localizationService, 
        IOrderService orderService, 
        IStoreService storeService, 
        BestBuyAccountService accountService, 
        BestBuyManager bestBuyManager, 
        BestBuyModelFactory modelFactory, 
        BestBuyOrderService bestBuyOrderService)
    {
        _dateTimeHelper = dateTimeHelper;
        _localizationService = localizationService;
        _orderService = orderService;
        _storeService = storeService;
        _accountService = accountService;
        _bestBuyManager = bestBuyManager;
        _modelFactory = modelFactory;
        _bestBuyOrderService = bestBuyOrderService;
    }

    /// <summary>
    /// Builds an empty search model; the grid then loads its rows through OrderList.
    /// </summary>
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> List()
    {
        var allText = await _localizationService.GetResourceAsync("Admin.MelveVo.BestBuy.Common.All");
        var model = new BestBuyOrderSearchModel();
        model.SetGridPageSize();
        
        // The "All" entry uses value "0", which OrderList's "> 0" checks turn into a null filter.
        model.AvailableAccounts.Add(new SelectListItem(allText, "0"));
        // Inactive accounts are listed too, so their older records can still be filtered.
        foreach (var account in await _accountService.GetAllAccountsAsync(activeOnly: false))
            model.AvailableAccounts.Add(new SelectListItem(BestBuyModelFactory.GetAccountDisplayName(account), account.Id.ToString()));
        
        // The Imported value only selects the enum type; every import status becomes an option,
        // copied into plain SelectListItem objects.
        model.AvailableImportStatuses = (await BestBuyOrderImportStatus.Imported
                .ToSelectListAsync(false))
            .Select(item => new SelectListItem(item.Text, item.Value)).ToList();
        model.AvailableImportStatuses.Insert(0, new SelectListItem(allText, "0"));
        
        // Pending only selects the enum type. The Where drops any status with numeric value 0, so
        // the inserted "All" entry is the only option with value "0".
        model.AvailableShipmentStatuses = (await BestBuyShipmentStatus.Pending
                .ToSelectListAsync(false))
            .Where(item => item.Value != 0.ToString())
            .Select(item => new SelectListItem(item.Text, item.Value)).ToList();
        model.AvailableShipmentStatuses.Insert(0, new SelectListItem(allText, "0"));
        
        return View("~/Plugins/MelveVo.Plugin.Marketplace.BestBuy/Areas/Admin/Views/Order/List.cshtml", model);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> OrderList(BestBuyOrderSearchModel searchModel)
    {
        var timeZone = await _dateTimeHelper.GetCurrentTimeZoneAsync();

        // Ids of zero or less become null, meaning no filter. BestBuyOrderId is passed unchanged.
        // The grid's Page starts at 1 and the service's pageIndex starts at 0, hence the minus
        // one.
        var records = await _bestBuyOrderService.SearchAsync(accountId: searchModel.AccountId > 0 ? searchModel.AccountId : null,
            importStatusId: searchModel.ImportStatusId > 0 ? searchModel.ImportStatusId : null,
            shipmentStatusId: searchModel.ShipmentStatusId > 0 ? searchModel.ShipmentStatusId : null,
            bestBuyOrderId: searchModel.BestBuyOrderId,
            orderId: searchModel.OrderId > 0 ? searchModel.OrderId : null,
            placedFromUtc: searchModel.PlacedFrom == null
                ? null
                : _dateTimeHelper.ConvertToUtcTime(searchModel.PlacedFrom!.Value, timeZone),
            placedToUtc: searchModel.PlacedTo == null
                ? null
                : _dateTimeHelper.ConvertToUtcTime(searchModel.PlacedTo!.Value, timeZone).AddDays(1),
            pageIndex: searchModel.Page - 1,
            pageSize: searchModel.PageSize);

        // Accounts, stores and linked orders are each loaded once, before mapping, so building a
        // row needs no further lookups per record.
        var accounts = (await _accountService.GetAllAccountsAsync(activeOnly: false))
            .ToDictionary(account => account.Id);

        var stores = (await _storeService.GetAllStoresAsync()).ToDictionary(store => store.Id, store => store.Name);
        // Records with OrderId 0 have no shop order and are left out. Distinct avoids asking for
        // the same order twice.
        var orders = (await _orderService.GetOrdersByIdsAsync(records.Where(record => record.OrderId > 0).Select(record => record.OrderId).Distinct().ToArray()))
            .ToDictionary(order => order.Id);

        // The mapping is handed to PrepareToGridAsync as a factory, which builds the grid model
        // from the paged records.
        var model = await new BestBuyOrderListModel().PrepareToGridAsync(searchModel, records, () =>
            records.SelectAwait(async record =>
            {
                // A record whose account no longer exists leaves account null. AccountName,
                // PortalUrl and Marketplace are then null, and UseTestEnvironment is false.
                accounts.TryGetValue(record.AccountId, out var account);

                // CustomOrderNumber falls back to the raw order id when the linked order is not
                // found, and is null when there is no link. NextShipmentAttemptOn is shown only
                // while the shipment status is Failed. All UTC timestamps are converted to the
                // user's time.
                return new BestBuyOrderModel
                {
                    Id = record.Id,
                    AccountId = record.AccountId,
                    AccountName = account?.Name,
                    BestBuyOrderId = record.BestBuyOrderId,
                    CommercialId = record.CommercialId,
                    PortalUrl = account == null
                        ? null
                        : BestBuyMarketplaceInfo.GetPortalOrderUrl(BestBuyHttpClient.GetBaseUrl(account), record.BestBuyOrderId),
                    OrderId = record.OrderId,
                    CustomOrderNumber = orders.GetValueOrDefault(record.OrderId)?.CustomOrderNumber ?? (record.OrderId > 0 ? record.OrderId.ToString() : null),
                    StoreName = stores.GetValueOrDefault(record.StoreId),
                    Marketplace = account == null ? null : BestBuyManager.GetMarketplaceName(account),
                    UseTestEnvironment = account?.UseTestEnvironment ?? false,
                    MiraklState = record.MiraklState,
                    OrderPlaced = record.OrderPlacedUtc.HasValue
                        ? await _dateTimeHelper.ConvertToUserTimeAsync(record.OrderPlacedUtc.Value, DateTimeKind.Utc)
                        : null,
                    AcceptedOn = record.AcceptedOnUtc.HasValue
                        ? await _dateTimeHelper.ConvertToUserTimeAsync(record.AcceptedOnUtc.Value, DateTimeKind.Utc)
                        : null,
                    ShippingDeadline = record.ShippingDeadlineUtc.HasValue
                        ? await _dateTimeHelper.ConvertToUserTimeAsync(record.ShippingDeadlineUtc.Value, DateTimeKind.Utc)
                        : null,
                    ImportStatusId = record.ImportStatusId,
                    ImportStatus = await _localizationService.GetLocalizedEnumAsync(record.ImportStatus),
                    ShipmentStatusId = record.ShipmentStatusId,
                    ShipmentStatus = await _localizationService.GetLocalizedEnumAsync(record.ShipmentStatus),
                    NextShipmentAttemptOn = record.NextShipmentAttemptOnUtc.HasValue && record.ShipmentStatus == BestBuyShipmentStatus.Failed
                        ? await _dateTimeHelper.ConvertToUserTimeAsync(record.NextShipmentAttemptOnUtc.Value, DateTimeKind.Utc)
                        : null,
                    LastError = record.LastError,
                    UpdatedOn = await _dateTimeHelper.ConvertToUserTimeAsync(record.UpdatedOnUtc, DateTimeKind.Utc)
                };
            }));

        return Json(model);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> SendShipmentsSelected(ICollection<int> selectedIds)
    {
        // A null or empty selection returns a failure message without calling the manager.
        if (selectedIds == null || !selectedIds.Any())
        {
            var noSelectedMessage = await _localizationService.GetResourceAsync("Admin.MelveVo.BestBuy.Order.NoSelected");
            return Json(new { success = false, message = noSelectedMessage });
        }

        // selectedIds are BestBuy order record Ids, not shop order ids. FormatRunResultAsync turns
        // the run result into the message and success flag, using the partial-result format
        // resource for this bulk action.
        var runResult = await _bestBuyManager.SendShipmentsNowAsync(selectedIds.ToList());
        var (message, success) = await _modelFactory.FormatRunResultAsync(
            runResult,
            "Admin.MelveVo.BestBuy.Order.ShipmentSentPartiallyFormat");

        return Json(new { success = success, message = message });
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> RetryImportSelected(ICollection<int> selectedIds)
    {
        // Same empty-selection guard as SendShipmentsSelected.
        if (selectedIds == null || !selectedIds.Any())
        {
            var noSelectedMessage = await _localizationService.GetResourceAsync("Admin.MelveVo.BestBuy.Order.NoSelected");
            return Json(new { success = false, message = noSelectedMessage });
        }

        // The returned count fills the success resource's format placeholder. Success is reported
        // as true for any count, including zero.
        var count = await _bestBuyManager.RetryImportAsync(selectedIds.ToList());

        var successMessage = await _localizationService.GetResourceAsync("Admin.MelveVo.BestBuy.Order.RetryImport.Success");
        return Json(new { success = true, message = string.Format(successMessage, count) });
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> SendShipments(int orderId)
    {
        // This action takes a shop order id and looks up its BestBuy record. If there is none, it
        // replies with the "not ready" message.
        var record = await _bestBuyOrderService.GetByOrderIdAsync(orderId);
        if (record == null)
        {
            var message = await _localizationService.GetResourceAsync("Admin.MelveVo.BestBuy.Order.NotReady");
            return Json(new { success = false, message = message });
        }

        // Sends by the record's own Id, matching what SendShipmentsNowAsync expects from the bulk
        // action, but uses the single-order format resource.
        var runResult = await _bestBuyManager.SendShipmentsNowAsync(new List<int> { record.Id });
        var (resultMessage, success) = await _modelFactory.FormatRunResultAsync(
            runResult,
            "Admin.MelveVo.BestBuy.Order.ShipmentSentFormat");

        return Json(new { success = success, message = resultMessage });
    }
}
