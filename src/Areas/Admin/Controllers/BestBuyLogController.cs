/*
 * Admin pages for browsing and deleting the plugin's log entries. List fills the filter dropdowns
 * and renders the grid page, and the grid posts its filters to LogList. LogList converts the date
 * bounds to UTC, asks the log service for one page, loads the related orders, products, accounts
 * and stores in batches, and returns the rows as JSON. View shows one entry with its details,
 * while Delete, DeleteSelected and ClearAll remove entries. Every action carries the
 * plugin-management permission check.
 */
using MelveVo.Plugin.Marketplace.BestBuy.Areas.Admin.Models;
using MelveVo.Plugin.Marketplace.BestBuy.Domain;
using MelveVo.Plugin.Marketplace.BestBuy.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Services;
using Nop.Services.Catalog;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Models.Extensions;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Marketplace.BestBuy.Areas.Admin.Controllers;

/// <summary>
/// Represents BestBuy log controller
/// </summary>
public class BestBuyLogController : BaseAdminController
{
    #region Fields

    protected readonly IDateTimeHelper _dateTimeHelper;
    protected readonly ILocalizationService _localizationService;
    protected readonly INotificationService _notificationService;
    protected readonly IOrderService _orderService;
    protected readonly IProductService _productService;
    protected readonly IStoreService _storeService;
    protected readonly BestBuyAccountService _accountService;
    protected readonly BestBuyLogService _logService;

    #endregion

    #region Ctor

    /// <summary>
    /// All services arrive through constructor injection and are only read afterwards, so the
    /// controller keeps no state between requests.
    /// </summary>
    public BestBuyLogController(IDateTimeHelper dateTimeHelper,
        ILocalizationService localizationService,
        INotificationService notificationService,
        IOrderService orderService,
        IProductService productService,
        IStoreService storeService,
        BestBuyAccountService accountService,
        BestBuyLogService logService)
    {
        _dateTimeHelper = dateTimeHelper;
        _localizationService = localizationService;
        _notificationService = notificationService;
        _orderService = orderService;
        _productService = productService;
        _storeService = storeService;
        _accountService = accountService;
        _logService = logService;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Prepare log search model
    /// </summary>
    /// <param name="searchModel">Log search model</param>
    protected async Task PrepareSearchModelAsync(LogSearchModel searchModel)
    {
        // One localized "All" text heads all three dropdowns, always with value "0". LogList
        // treats 0 (or less) as "no filter", so choosing "All" turns into a null argument for the
        // search.
        var allText = await _localizationService.GetResourceAsync("Admin.Common.All");

        //prepare page parameters
        searchModel.SetGridPageSize();

        //prepare available accounts
        searchModel.AvailableAccounts.Add(new Microsoft.AspNetCore.Mvc.Rendering.SelectListItem(allText, "0"));
        // Each account gets its display name from the model factory and its id as a string value,
        // so the selection binds back to AccountId as an int.
        foreach (var account in await _accountService.GetAllAccountsAsync(false))
        {
            searchModel.AvailableAccounts.Add(new Microsoft.AspNetCore.Mvc.Rendering.SelectListItem(Factories.BestBuyModelFactory.GetAccountDisplayName(account), account.Id.ToString()));
        }

        //prepare available log types
        searchModel.AvailableLogTypes = (await BestBuyLogType.Offer.ToSelectListAsync(false))
            .Select(item => new Microsoft.AspNetCore.Mvc.Rendering.SelectListItem(item.Text, item.Value)).ToList();
        // ToSelectListAsync is called on one enum member only to pick the enum type; its items are
        // copied into plain SelectListItems, and "All" is inserted at index 0 so it shows first.
        searchModel.AvailableLogTypes.Insert(0, new Microsoft.AspNetCore.Mvc.Rendering.SelectListItem(allText, "0"));

        //prepare available log levels
        searchModel.AvailableLogLevels = (await BestBuyLogLevel.Success.ToSelectListAsync(false))
            .Select(item => new Microsoft.AspNetCore.Mvc.Rendering.SelectListItem(item.Text, item.Value)).ToList();
        searchModel.AvailableLogLevels.Insert(0, new Microsoft.AspNetCore.Mvc.Rendering.SelectListItem(allText, "0"));
    }

    #endregion

    #region Methods

    /// <summary>
    /// Log list
    /// </summary>
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> List(int? orderId = null, int? productId = null)
    {
        //prepare model
        var model = new LogSearchModel
        {
            OrderId = orderId is > 0 ? orderId : null,
            ProductId = productId is > 0 ? productId : null
        };

        // Order and product ids usually come from links on other admin pages. Values of 0 or less
        // were turned into null above, so such links open the grid unfiltered.
        await PrepareSearchModelAsync(model);

        // The view is addressed by its full path under the plugin's folder rather than by the
        // action name.
        return View("~/Plugins/MelveVo.Plugin.Marketplace.BestBuy/Areas/Admin/Views/List.cshtml", model);
    }

    /// <summary>
    /// Grid endpoint: receives the search form plus paging values and returns JSON, not a view.
    /// </summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> LogList(LogSearchModel searchModel)
    {
        // The filter dates are read as times in the current user's time zone and converted to UTC
        // before querying.
        var timeZone = await _dateTimeHelper.GetCurrentTimeZoneAsync();
        var createdFromUtc = searchModel.CreatedFrom.HasValue ? (DateTime?)_dateTimeHelper.ConvertToUtcTime(searchModel.CreatedFrom.Value, timeZone) : null;
        // One day is added to the upper bound so entries later in the chosen end day are still in
        // range; picking the same day for both bounds covers that whole local day.
        var createdToUtc = searchModel.CreatedTo.HasValue ? (DateTime?)_dateTimeHelper.ConvertToUtcTime(searchModel.CreatedTo.Value, timeZone).AddDays(1) : null;

        // Zero filters become null, so they are not applied. The grid's page is 1-based and the
        // service's index is 0-based: Page 1 gives pageIndex 0.
        var logItems = await _logService.SearchAsync(
            createdFromUtc: createdFromUtc,
            createdToUtc: createdToUtc,
            accountId: searchModel.AccountId > 0 ? searchModel.AccountId : null,
            logTypeId: searchModel.LogTypeId > 0 ? searchModel.LogTypeId : null,
            logLevelId: searchModel.LogLevelId > 0 ? searchModel.LogLevelId : null,
            orderId: searchModel.OrderId is > 0 ? searchModel.OrderId : null,
            productId: searchModel.ProductId is > 0 ? searchModel.ProductId : null,
            searchText: searchModel.SearchText,
            pageIndex: searchModel.Page - 1,
            pageSize: searchModel.PageSize);

        //pre-load related entities
        var orders = (await _orderService.GetOrdersByIdsAsync(logItems.Where(item => item.OrderId > 0).Select(item => item.OrderId).Distinct().ToArray()))
            .ToDictionary(order => order.Id);
        // Related orders and products are fetched with one call each, and only for positive,
        // distinct ids on the current page, rather than once per row. Id 0 means the entry is not
        // linked.
        var products = (await _productService.GetProductsByIdsAsync(logItems.Where(item => item.ProductId > 0).Select(item => item.ProductId).Distinct().ToArray()))
            .ToDictionary(product => product.Id);
        // Accounts map to their raw Name here, whereas View uses the factory's display name, so
        // the same account may read differently in the grid and on the details page.
        var accounts = (await _accountService.GetAllAccountsAsync(false))
            .ToDictionary(account => account.Id, account => account.Name);
        // All stores are loaded, and rows look up names by StoreId; an unknown id yields a null
        // name.
        var stores = (await _storeService.GetAllStoresAsync())
            .ToDictionary(store => store.Id, store => store.Name);

        //prepare list model
        var model = await new LogListModel().PrepareToGridAsync(searchModel, logItems, () =>
            logItems.SelectAwait(async logItem => new LogModel
            {
                Id = logItem.Id,
                AccountName = accounts.GetValueOrDefault(logItem.AccountId),
                StoreName = stores.GetValueOrDefault(logItem.StoreId),
                LogTypeId = logItem.LogTypeId,
                LogType = await _localizationService.GetLocalizedEnumAsync(logItem.LogType),
                LogLevelId = logItem.LogLevelId,
                LogLevel = await _localizationService.GetLocalizedEnumAsync(logItem.LogLevel),
                OrderId = logItem.OrderId,
                CustomOrderNumber = orders.GetValueOrDefault(logItem.OrderId)?.CustomOrderNumber ?? (logItem.OrderId > 0 ? logItem.OrderId.ToString() : null),
                ProductId = logItem.ProductId,
                ProductName = products.GetValueOrDefault(logItem.ProductId)?.Name ?? (logItem.ProductId > 0 ? $"Product #{logItem.ProductId}" : null),
                Sku = logItem.Sku,
                Message = logItem.Message,
                CreatedOn = await _dateTimeHelper.ConvertToUserTimeAsync(logItem.CreatedOnUtc, DateTimeKind.Utc)
            }));

        // If an order or product has since been deleted, the row falls back to the bare order id
        // or "Product #id". Times are converted from UTC to the user's zone.
        return Json(model);
    }

    /// <summary>
    /// Log details
    /// </summary>
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> View(int id)
    {
        // A missing id sends the user back to the list rather than returning an error page.
        var logItem = await _logService.GetByIdAsync(id);
        if (logItem == null)
            return RedirectToAction(nameof(List));

        // Each related entity is loaded on its own and only when its id is positive; an id that no
        // longer resolves leaves that value null.
        var order = logItem.OrderId > 0 ? await _orderService.GetOrderByIdAsync(logItem.OrderId) : null;
        var product = logItem.ProductId > 0 ? await _productService.GetProductByIdAsync(logItem.ProductId) : null;
        var account = logItem.AccountId > 0 ? await _accountService.GetAccountByIdAsync(logItem.AccountId) : null;
        var store = logItem.StoreId > 0 ? await _storeService.GetStoreByIdAsync(logItem.StoreId) : null;

        // Unlike grid rows, this model also carries Details and uses the account's display name.
        var model = new LogModel
        {
            Id = logItem.Id,
            AccountName = account == null ? null : Factories.BestBuyModelFactory.GetAccountDisplayName(account),
            StoreName = store?.Name,
            LogTypeId = logItem.LogTypeId,
            LogType = await _localizationService.GetLocalizedEnumAsync(logItem.LogType),
            LogLevelId = logItem.LogLevelId,
            LogLevel = await _localizationService.GetLocalizedEnumAsync(logItem.LogLevel),
            OrderId = logItem.OrderId,
            CustomOrderNumber = order?.CustomOrderNumber ?? (logItem.OrderId > 0 ? logItem.OrderId.ToString() : null),
            ProductId = logItem.ProductId,
            ProductName = product?.Name ?? (logItem.ProductId > 0 ? $"Product #{logItem.ProductId}" : null),
            Sku = logItem.Sku,
            Message = logItem.Message,
            Details = logItem.Details,
            CreatedOn = await _dateTimeHelper.ConvertToUserTimeAsync(logItem.CreatedOnUtc, DateTimeKind.Utc)
        };

        return View("~/Plugins/MelveVo.Plugin.Marketplace.BestBuy/Areas/Admin/Views/View.cshtml", model);
    }

    /// <summary>
    /// Delete log
    /// </summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Delete(int id)
    {
        // Deleting an id that does not exist redirects without any notification.
        var logItem = await _logService.GetByIdAsync(id);
        if (logItem != null)
        {
            await _logService.DeleteAsync(logItem);

            _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("Admin.Common.Deleted"));
        }

        return RedirectToAction(nameof(List));
    }

    /// <summary>
    /// Delete selected items
    /// </summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> DeleteSelected(ICollection<int> selectedIds)
    {
        // A null or empty selection returns 204 and never reaches the service.
        if (selectedIds == null || !selectedIds.Any())
            return NoContent();

        // All selected ids go to the service in one call.
        await _logService.DeleteAsync(selectedIds.ToArray());

        return Json(new { Result = true });
    }

    /// <summary>
    /// Clear all log items
    /// </summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> ClearAll()
    {
        // Removes every log entry, whatever filters the grid currently shows.
        await _logService.ClearAsync();

        return Json(new { Result = true });
    }

    #endregion
}
