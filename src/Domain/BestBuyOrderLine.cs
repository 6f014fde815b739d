using System;
using Nop.Core;

namespace MelveVo.Plugin.Marketplace.BestBuy.Domain;

/// <summary>
/// Represents a BestBuy order line linked to a nopCommerce order item.
/// </summary>
public class BestBuyOrderLine : BaseEntity
{
    #region Properties

    /// <summary>
    /// Gets or sets the local BestBuy order identifier.
    /// </summary>
    public int BestBuyOrderId { get; set; }

    /// <summary>
    /// Gets or sets the remote BestBuy order line identifier.
    /// </summary>
    public string OrderLineId { get; set; }

    /// <summary>
    /// Gets or sets the stable order line index.
    /// </summary>
    public int OrderLineIndex { get; set; }

    /// <summary>
    /// Gets or sets the associated nopCommerce order item identifier.
    /// </summary>
    public int OrderItemId { get; set; }

    /// <summary>
    /// Gets or sets the BestBuy offer identifier.
    /// </summary>
    public long? BestBuyOfferId { get; set; }

    /// <summary>
    /// Gets or sets the offer SKU.
    /// </summary>
    public string OfferSku { get; set; }

    /// <summary>
    /// Gets or sets the product SKU.
    /// </summary>
    public string ProductSku { get; set; }

    /// <summary>
    /// Gets or sets the product title.
    /// </summary>
    public string ProductTitle { get; set; }

    /// <summary>
    /// Gets or sets the order line quantity.
    /// </summary>
    public int Quantity { get; set; }

    /// <summary>
    /// Gets or sets the unit price.
    /// </summary>
    public decimal PriceUnit { get; set; }

    /// <summary>
    /// Gets or sets the order line price.
    /// </summary>
    public decimal Price { get; set; }

    /// <summary>
    /// Gets or sets the tax amount.
    /// </summary>
    public decimal TaxAmount { get; set; }

    /// <summary>
    /// Gets or sets the shipping price.
    /// </summary>
    public decimal ShippingPrice { get; set; }

    /// <summary>
    /// Gets or sets the shipping tax amount.
    /// </summary>
    public decimal ShippingTaxAmount { get; set; }

    /// <summary>
    /// Gets or sets the total commission.
    /// </summary>
    public decimal TotalCommission { get; set; }

    /// <summary>
    /// Gets or sets the latest order line state code.
    /// </summary>
    public string MiraklState { get; set; }

    /// <summary>
    /// Gets or sets the latest seller decision.
    /// </summary>
    public string Decision { get; set; }

    /// <summary>
    /// Gets or sets the canceled quantity.
    /// </summary>
    public int QuantityCanceled { get; set; }

    /// <summary>
    /// Gets or sets the refunded quantity.
    /// </summary>
    public int QuantityRefunded { get; set; }

    /// <summary>
    /// Gets or sets the update date.
    /// </summary>
    public DateTime UpdatedOnUtc { get; set; }

    #endregion
}
