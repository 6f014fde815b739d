/*
 * Holds one Best Buy order for admin display, linking the marketplace order to its local order,
 * account and store, and carrying the import and shipment progress with its last error.
 */
using System;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Marketplace.BestBuy.Areas.Admin.Models;

/// <summary>
/// Represents an Best Buy order model
/// </summary>
public record BestBuyOrderModel : BaseNopEntityModel
{
    #region Properties

    /// <summary>
    /// The account's key; AccountName carries the matching display text.
    /// </summary>
    public int AccountId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Order.Account")]
    public string AccountName { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Order.BestBuyOrderId")]
    public string BestBuyOrderId { get; set; }

    public string CommercialId { get; set; }

    public string PortalUrl { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Order.OrderId")]
    public int OrderId { get; set; }

    public string CustomOrderNumber { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Order.Store")]
    public string StoreName { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Order.Marketplace")]
    public string Marketplace { get; set; }

    public bool UseTestEnvironment { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Order.MiraklState")]
    public string MiraklState { get; set; }

    /// <summary>
    /// Nullable, like the other optional dates, so a missing value stays empty instead of
    /// defaulting to DateTime.MinValue.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Order.OrderPlaced")]
    public DateTime? OrderPlaced { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Order.AcceptedOn")]
    public DateTime? AcceptedOn { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Order.ShippingDeadline")]
    public DateTime? ShippingDeadline { get; set; }

    /// <summary>
    /// Raw import status number, kept beside its readable label in ImportStatus.
    /// </summary>
    public int ImportStatusId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Order.ImportStatus")]
    public string ImportStatus { get; set; }

    /// <summary>
    /// Raw shipment status number, paired with the label in ShipmentStatus.
    /// </summary>
    public int ShipmentStatusId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Order.ShipmentStatus")]
    public string ShipmentStatus { get; set; }

    public DateTime? NextShipmentAttemptOn { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Order.LastError")]
    public string LastError { get; set; }

    /// <summary>
    /// Not nullable, so it always holds a value, which is DateTime.MinValue if never set.
    /// </summary>
    public DateTime UpdatedOn { get; set; }

    #endregion
}
