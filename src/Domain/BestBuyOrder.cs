using System;
using Nop.Core;

namespace MelveVo.Plugin.Marketplace.BestBuy.Domain;

/// <summary>
/// Represents the local state of a BestBuy order imported as a nopCommerce order.
/// </summary>
public class BestBuyOrder : BaseEntity
{
    #region Properties

    /// <summary>
    /// Gets or sets the associated account ID.
    /// </summary>
    public int AccountId { get; set; }

    /// <summary>
    /// Gets or sets the associated store identifier.
    /// </summary>
    public int StoreId { get; set; }

    /// <summary>
    /// Gets or sets the BestBuy order identifier.
    /// </summary>
    public string BestBuyOrderId { get; set; }

    /// <summary>
    /// Gets or sets the BestBuy commercial order identifier.
    /// </summary>
    public string CommercialId { get; set; }

    /// <summary>
    /// Gets or sets the local nopCommerce order identifier.
    /// </summary>
    public int OrderId { get; set; }

    /// <summary>
    /// Gets or sets the last known order status.
    /// </summary>
    public string MiraklState { get; set; }

    /// <summary>
    /// Gets or sets the UTC date and time when the order was placed.
    /// </summary>
    public DateTime? OrderPlacedUtc { get; set; }

    /// <summary>
    /// Gets or sets the UTC date and time when the order was accepted.
    /// </summary>
    public DateTime? AcceptedOnUtc { get; set; }

    /// <summary>
    /// Gets or sets the UTC date and time when the customer was debited.
    /// </summary>
    public DateTime? CustomerDebitedUtc { get; set; }

    /// <summary>
    /// Gets or sets the shipping deadline.
    /// </summary>
    public DateTime? ShippingDeadlineUtc { get; set; }

    /// <summary>
    /// Gets or sets the latest delivery date when available.
    /// </summary>
    public DateTime? DeliveryLatestUtc { get; set; }

    /// <summary>
    /// Gets or sets the shipping type code.
    /// </summary>
    public string ShippingTypeCode { get; set; }

    /// <summary>
    /// Gets or sets the shipping type label.
    /// </summary>
    public string ShippingTypeLabel { get; set; }

    /// <summary>
    /// Gets or sets the shipping zone code.
    /// </summary>
    public string ShippingZoneCode { get; set; }

    /// <summary>
    /// Gets or sets the currency code.
    /// </summary>
    public string CurrencyCode { get; set; }

    /// <summary>
    /// Gets or sets the total price including tax and shipping.
    /// </summary>
    public decimal TotalPrice { get; set; }

    /// <summary>
    /// Gets or sets the total commission.
    /// </summary>
    public decimal TotalCommission { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the order can be cancelled currently.
    /// </summary>
    public bool CanCancel { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the order has an incident.
    /// </summary>
    public bool HasIncident { get; set; }

    /// <summary>
    /// Gets or sets the last date the order appeared in a sync result.
    /// </summary>
    public DateTime? LastSeenOnUtc { get; set; }

    /// <summary>
    /// Gets or sets the import state applied on BestBuy.
    /// </summary>
    public int ImportStatusId { get; set; }

    /// <summary>
    /// Gets or sets the shipment upload status.
    /// </summary>
    public int ShipmentStatusId { get; set; }

    /// <summary>
    /// Gets or sets the shipment upload attempts.
    /// </summary>
    public int ShipmentAttempts { get; set; }

    /// <summary>
    /// Gets or sets the next shipment upload attempt.
    /// </summary>
    public DateTime? NextShipmentAttemptOnUtc { get; set; }

    /// <summary>
    /// Gets or sets the carrier code used for uploaded shipment payload.
    /// </summary>
    public string CarrierCode { get; set; }

    /// <summary>
    /// Gets or sets the tracking number used for uploaded shipment payload.
    /// </summary>
    public string TrackingNumber { get; set; }

    /// <summary>
    /// Gets or sets the last synchronization error.
    /// </summary>
    public string LastError { get; set; }

    /// <summary>
    /// Gets or sets the date and time when customer PII was removed.
    /// </summary>
    public DateTime? PiiDeletedOnUtc { get; set; }

    /// <summary>
    /// Gets or sets the creation date.
    /// </summary>
    public DateTime CreatedOnUtc { get; set; }

    /// <summary>
    /// Gets or sets the update date.
    /// </summary>
    public DateTime UpdatedOnUtc { get; set; }

    /// <summary>
    /// Gets or sets the BestBuy import/state status.
    /// </summary>
    public BestBuyOrderImportStatus ImportStatus
    {
        get => (BestBuyOrderImportStatus)ImportStatusId;
        set => ImportStatusId = (int)value;
    }

    /// <summary>
    /// Gets or sets the shipment upload status.
    /// </summary>
    public BestBuyShipmentStatus ShipmentStatus
    {
        get => (BestBuyShipmentStatus)ShipmentStatusId;
        set => ShipmentStatusId = (int)value;
    }

    #endregion
}
