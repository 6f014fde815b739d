/*
 * Adds a Best Buy marketplace panel to the admin order details page for orders that have a Best
 * Buy record. InvokeAsync checks the widget zone, the order model passed in and the
 * account-management permission. It then loads the Best Buy order, its account and its lines
 * through the plugin services and flattens them into an OrderPanelModel. Times are shown in the
 * admin's time zone, amounts in the order's currency, and a flag says whether shipments may be
 * sent. Any failed check or missing Best Buy order returns empty content, so the page renders
 * without the panel.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Marketplace.BestBuy.Areas.Admin.Models;
using MelveVo.Plugin.Marketplace.BestBuy.Areas.Admin.Factories;
using MelveVo.Plugin.Marketplace.BestBuy.Domain;
using MelveVo.Plugin.Marketplace.BestBuy.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Services.Common;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Models.Orders;
using Nop.Web.Framework.Components;
using Nop.Web.Framework.Infrastructure;

namespace MelveVo.Plugin.Marketplace.BestBuy.Areas.Admin.Components
{
    /// <summary>
    /// Represents the Best Buy panel view component shown on the order details page.
    /// </summary>
    public class BestBuyOrderPanelViewComponent : NopViewComponent
    {
        #region Fields

        protected readonly IDateTimeHelper _dateTimeHelper;
        protected readonly IGenericAttributeService _genericAttributeService;
        protected readonly ILocalizationService _localizationService;
        protected readonly IPermissionService _permissionService;
        protected readonly IWorkContext _workContext;
        /// <summary>
        /// The account service gives the marketplace settings, the log service gives the log count,
        /// and the order service gives the Best Buy order and its lines.
        /// </summary>
        protected readonly BestBuyAccountService _accountService;
        protected readonly BestBuyLogService _logService;
        protected readonly BestBuyOrderService _bestBuyOrderService;

        #endregion

        #region Ctor

        public BestBuyOrderPanelViewComponent(IDateTimeHelper dateTimeHelper, IGenericAttributeService genericAttributeService, ILocalizationService localizationService, IPermissionService permissionService, IWorkContext workContext, BestBuyAccountService accountService, BestBuyLogService logService, BestBuyOrderService bestBuyOrderService)
        {
            _dateTimeHelper = dateTimeHelper;
            _genericAttributeService = genericAttributeService;
            _localizationService = localizationService;
            _permissionService = permissionService;
            _workContext = workContext;
            _accountService = accountService;
            _logService = logService;
            _bestBuyOrderService = bestBuyOrderService;
        }

        #endregion

        #region Utilities

        /// <summary>
        /// A missing UTC value stays null instead of being converted, so optional dates such as
        /// AcceptedOnUtc show as empty rather than as a default date.
        /// </summary>
        protected async Task<DateTime?> ToUserTimeAsync(DateTime? utc)
        {
            return utc.HasValue
                ? await _dateTimeHelper.ConvertToUserTimeAsync(utc.Value, DateTimeKind.Utc)
                : null;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Invoke view component
        /// </summary>
        /// <param name="widgetZone">Widget zone name</param>
        /// <param name="additionalData">Additional data</param>
        /// <returns>View component result</returns>
        public async Task<IViewComponentResult> InvokeAsync(string widgetZone, object additionalData)
        {
            // The panel renders only in the order details block and only when the widget data is
            // an OrderModel with a nonzero Id; any other zone or data gives empty content.
            if (!widgetZone.Equals(AdminWidgetZones.OrderDetailsBlock) || additionalData is not OrderModel orderModel || orderModel.Id == 0)
                return Content(string.Empty);

            //check whether marketplace plugin is available to manage
            if (!await _permissionService.AuthorizeAsync(BestBuyDefaults.AdminPermissionProvider.ManageBestBuyAccounts))
                return Content(string.Empty);

            // The lookup uses the store order Id, so an order with no linked Best Buy record gets
            // no panel.
            var bestBuyOrder = await _bestBuyOrderService.GetByOrderIdAsync(orderModel.Id);

            if (bestBuyOrder is null)
                return Content(string.Empty);

            //get the Best Buy account by id value
            var account = await _accountService.GetAccountByIdAsync(bestBuyOrder.AccountId);
            // If the account is missing, marketplace is null and the model leaves the account
            // name, portal link, marketplace name and product links empty, with UseTestEnvironment
            // false. The currency comes from the Best Buy order first; with an empty order code
            // and no account it is null when passed to FormatAmount.
            var marketplace = account is null ? null : BestBuyDefaults.GetMarketplace(account.Marketplace);

            //use the order's currency code, falling back to the account setting
            var currencyCode = string.IsNullOrEmpty(bestBuyOrder.CurrencyCode)
                ? (account is null ? null : BestBuyManager.GetCurrencyCode(account))
                : bestBuyOrder.CurrencyCode;

            // Lines are keyed by the Best Buy record's own Id, while the log count below is keyed
            // by the store order Id.
            var lines = await _bestBuyOrderService.GetLinesAsync(bestBuyOrder.Id);

            // ShippingMethod joins the GetShippingMethod result and the zone code with " · " after
            // dropping blank parts, so a lone part has no separator. Tracking joins carrier and
            // number with a space and trims it, so a missing part leaves no stray space.
            // NextShipmentAttemptOn is filled only when the shipment status is Failed.
            // CanSendShipments needs four things: the account's UploadShipments setting, an
            // Imported order, a shipment status other than None or Sent, and the
            // ManageBestBuyOrders permission. That permission is checked last, only when the
            // earlier conditions hold.
            var model = new OrderPanelModel
            {
                Id = bestBuyOrder.Id,
                OrderId = bestBuyOrder.OrderId,
                AccountName = account is null ? null : BestBuyModelFactory.GetAccountDisplayName(account),
                BestBuyOrderId = bestBuyOrder.BestBuyOrderId,
                CommercialId = bestBuyOrder.CommercialId,
                PortalUrl = account is null ? null : BestBuyMarketplaceInfo.GetPortalOrderUrl(BestBuyHttpClient.GetBaseUrl(account), bestBuyOrder.BestBuyOrderId),
                Marketplace = marketplace?.DisplayName,
                UseTestEnvironment = account?.UseTestEnvironment ?? false,
                MiraklState = bestBuyOrder.MiraklState,
                HasIncident = bestBuyOrder.HasIncident,
                OrderPlaced = await ToUserTimeAsync(bestBuyOrder.OrderPlacedUtc),
                AcceptedOn = await ToUserTimeAsync(bestBuyOrder.AcceptedOnUtc),
                ShippingDeadline = await ToUserTimeAsync(bestBuyOrder.ShippingDeadlineUtc),
                DeliveryLatest = await ToUserTimeAsync(bestBuyOrder.DeliveryLatestUtc),
                ShippingMethod = string.Join(" · ",
                    new[]
                    {
                        BestBuyManager.GetShippingMethod(bestBuyOrder.ShippingTypeLabel),
                        bestBuyOrder.ShippingZoneCode
                    }.Where(item => !string.IsNullOrWhiteSpace(item))),
                TotalPrice = BestBuyModelFactory.FormatAmount(bestBuyOrder.TotalPrice, currencyCode) + " · " + BestBuyModelFactory.FormatAmount(bestBuyOrder.TotalCommission, currencyCode) + " commission",
                ImportStatusId = bestBuyOrder.ImportStatusId,
                ImportStatus = await _localizationService.GetLocalizedEnumAsync(bestBuyOrder.ImportStatus),
                ShipmentStatusId = bestBuyOrder.ShipmentStatusId,
                ShipmentStatus = await _localizationService.GetLocalizedEnumAsync(bestBuyOrder.ShipmentStatus),
                NextShipmentAttemptOn = bestBuyOrder.ShipmentStatus == BestBuyShipmentStatus.Failed
                    ? await ToUserTimeAsync(bestBuyOrder.NextShipmentAttemptOnUtc)
                    : null,
                Tracking = (bestBuyOrder.CarrierCode + " " + bestBuyOrder.TrackingNumber).Trim(),
                LastError = bestBuyOrder.LastError,
                PiiDeletedOn = await ToUserTimeAsync(bestBuyOrder.PiiDeletedOnUtc),
                Lines = lines.Select(line => new OrderPanelLineModel
                {
                    OrderLineId = line.OrderLineId,
                    OfferSku = line.OfferSku,
                    ProductSku = line.ProductSku,
                    ProductUrl = marketplace?.GetProductUrl(line.ProductSku),
                    ProductTitle = line.ProductTitle,
                    Quantity = line.Quantity,
                    UnitPrice = BestBuyModelFactory.FormatAmount(line.PriceUnit, currencyCode),
                    Tax = BestBuyModelFactory.FormatAmount(line.TaxAmount, currencyCode),
                    Shipping = BestBuyModelFactory.FormatAmount(line.ShippingPrice, currencyCode),
                    MiraklState = line.MiraklState,
                    Decision = line.Decision,
                    QuantityCanceled = line.QuantityCanceled,
                    QuantityRefunded = line.QuantityRefunded
                }).ToList(),
                //shipments can be (re)sent on accepted orders until carrier tracking is submitted
                CanSendShipments = (account?.UploadShipments ?? false)
                    && bestBuyOrder.ImportStatus == BestBuyOrderImportStatus.Imported
                    && bestBuyOrder.ShipmentStatus != BestBuyShipmentStatus.None && bestBuyOrder.ShipmentStatus != BestBuyShipmentStatus.Sent
                    && await _permissionService.AuthorizeAsync(BestBuyDefaults.AdminPermissionProvider.ManageBestBuyOrders),
                LogCount = await _logService.CountByOrderAsync(bestBuyOrder.OrderId)
            };

            // The current admin's stored HideOrderBlock setting goes to the view through ViewBag
            // instead of the model, which lets each admin keep their own choice.
            ViewBag.HideOrderBlock = await _genericAttributeService.GetAttributeAsync<bool>(
                await _workContext.GetCurrentCustomerAsync(),
                BestBuyDefaults.HideOrderBlock);

            // The view path is absolute inside the plugin folder, so the view resolves without
            // relying on the host's view search locations.
            return View("~/Plugins/MelveVo.Plugin.Marketplace.BestBuy/Areas/Admin/Views/Components/OrderPanel.cshtml", model);
        }

        #endregion
    }
}
