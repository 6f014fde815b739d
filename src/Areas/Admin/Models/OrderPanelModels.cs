using System;
using System.Collections.Generic;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Marketplace.BestBuy.Areas.Admin.Models;

/// <summary>
/// Represents Best Buy order data rendered by the admin order panel tab.
/// </summary>
public record OrderPanelModel : BaseNopEntityModel
{
    /// <summary>
    /// Gets or sets the owning nopCommerce order ID.
    /// </summary>
    public int OrderId { get; set; }

    /// <summary>
    /// Gets or sets the account name.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Order.Account")]
    public string AccountName { get; set; }

    /// <summary>
    /// Gets or sets the order ID on the Best Buy Marketplace.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Order.BestBuyOrderId")]
    public string BestBuyOrderId { get; set; }

    /// <summary>
    /// Gets or sets the commercial ID.
    /// </summary>
    public string CommercialId { get; set; }

    /// <summary>
    /// Gets or sets the portal URL.
    /// </summary>
    public string PortalUrl { get; set; }

    /// <summary>
    /// Gets or sets the marketplace.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Order.Marketplace")]
    public string Marketplace { get; set; }

    /// <summary>
    /// Gets or sets whether the configured environment is the Best Buy test environment.
    /// </summary>
    public bool UseTestEnvironment { get; set; }

    /// <summary>
    /// Gets or sets the Best Buy order state.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Order.MiraklState")]
    public string MiraklState { get; set; }

    /// <summary>
    /// Gets or sets whether the order has an open Best Buy incident.
    /// </summary>
    public bool HasIncident { get; set; }

    /// <summary>
    /// Gets or sets when the Best Buy order was placed.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Order.OrderPlaced")]
    public DateTime? OrderPlaced { get; set; }

    /// <summary>
    /// Gets or sets when the order was accepted.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Order.AcceptedOn")]
    public DateTime? AcceptedOn { get; set; }

    /// <summary>
    /// Gets or sets the shipping deadline.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Order.ShippingDeadline")]
    public DateTime? ShippingDeadline { get; set; }

    /// <summary>
    /// Gets or sets the latest delivery date.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Order.DeliveryLatest")]
    public DateTime? DeliveryLatest { get; set; }

    /// <summary>
    /// Gets or sets the shipping method.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Order.ShippingMethod")]
    public string ShippingMethod { get; set; }

    /// <summary>
    /// Gets or sets the total price.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Order.TotalPrice")]
    public string TotalPrice { get; set; }

    /// <summary>
    /// Gets or sets the import status ID.
    /// </summary>
    public int ImportStatusId { get; set; }

    /// <summary>
    /// Gets or sets the import status value.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Order.ImportStatus")]
    public string ImportStatus { get; set; }

    /// <summary>
    /// Gets or sets the shipment status ID.
    /// </summary>
    public int ShipmentStatusId { get; set; }

    /// <summary>
    /// Gets or sets the shipment status value.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Order.ShipmentStatus")]
    public string ShipmentStatus { get; set; }

    /// <summary>
    /// Gets or sets when the next shipment attempt may run.
    /// </summary>
    public DateTime? NextShipmentAttemptOn { get; set; }

    /// <summary>
    /// Gets or sets tracking information.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Order.Tracking")]
    public string Tracking { get; set; }

    /// <summary>
    /// Gets or sets the last import or sync error.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Order.LastError")]
    public string LastError { get; set; }

    /// <summary>
    /// Gets or sets when Best Buy PII was deleted.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Order.PiiDeletedOn")]
    public DateTime? PiiDeletedOn { get; set; }

    /// <summary>
    /// Gets or sets Best Buy order lines.
    /// </summary>
    public IList<OrderPanelLineModel> Lines { get; set; } = new List<OrderPanelLineModel>();

    /// <summary>
    /// Gets or sets whether queued shipment confirmations may be sent.
    /// </summary>
    public bool CanSendShipments { get; set; }

    /// <summary>
    /// Gets or sets the number of log rows linked to this order.
    /// </summary>
    public int LogCount { get; set; }
}

/// <summary>
/// Represents a Best Buy order line in the admin order panel tab.
/// </summary>
public record OrderPanelLineModel : BaseNopModel
{
    /// <summary>
    /// Gets or sets the order line ID on the Best Buy Marketplace.
    /// </summary>
    public string OrderLineId { get; set; }

    /// <summary>
    /// Gets or sets the offer SKU supplied by Best Buy.
    /// </summary>
    public string OfferSku { get; set; }

    /// <summary>
    /// Gets or sets the product SKU.
    /// </summary>
    public string ProductSku { get; set; }

    /// <summary>
    /// Gets or sets the product URL.
    /// </summary>
    public string ProductUrl { get; set; }

    /// <summary>
    /// Gets or sets the product title.
    /// </summary>
    public string ProductTitle { get; set; }

    /// <summary>
    /// Gets or sets the ordered quantity.
    /// </summary>
    public int Quantity { get; set; }

    /// <summary>
    /// Gets or sets the unit price.
    /// </summary>
    public string UnitPrice { get; set; }

    /// <summary>
    /// Gets or sets the tax.
    /// </summary>
    public string Tax { get; set; }

    /// <summary>
    /// Gets or sets the shipping amount.
    /// </summary>
    public string Shipping { get; set; }

    /// <summary>
    /// Gets or sets the line state.
    /// </summary>
    public string MiraklState { get; set; }

    /// <summary>
    /// Gets or sets the accept/refuse decision.
    /// </summary>
    public string Decision { get; set; }

    /// <summary>
    /// Gets or sets the quantity reported as canceled.
    /// </summary>
    public int QuantityCanceled { get; set; }

    /// <summary>
    /// Gets or sets the quantity reported as refunded.
    /// </summary>
    public int QuantityRefunded { get; set; }
}
