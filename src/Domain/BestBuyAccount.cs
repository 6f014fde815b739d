/*
 * Holds one marketplace account's settings as a nopCommerce entity, grouped into connection and
 * shop details, offer export options and order import options. Each enum-typed property is a
 * pass-through over an integer Id property beside it, so the Id is the stored value and the enum
 * view reads and writes it. The account is tied to a store through StoreId and carries creation
 * and update timestamps in UTC.
 */
using System;
using Nop.Core;

namespace MelveVo.Plugin.Marketplace.BestBuy.Domain;

public class BestBuyAccount : BaseEntity
{
    public string Name { get; set; }
    public bool Active { get; set; }
    public int StoreId { get; set; }
    public int DisplayOrder { get; set; }

    public int MarketplaceId { get; set; }
    /// <summary>
    /// The cast is unchecked, so a MarketplaceId with no matching enum member yields an unnamed
    /// enum value rather than an error.
    /// </summary>
    public BestBuyMarketplace Marketplace
    {
        get => (BestBuyMarketplace)MarketplaceId;
        set => MarketplaceId = (int)value;
    }

    public string ApiKey { get; set; }
    public bool UseTestEnvironment { get; set; }
    public string CustomApiUrl { get; set; }
    public string ShopId { get; set; }
    public string ShopName { get; set; }
    public string ShopState { get; set; }
    public string CurrencyCode { get; set; }
    public string CarrierCodes { get; set; }
    public string LogisticClassCodes { get; set; }
    public string OfferStateCodes { get; set; }
    public string PlatformNotes { get; set; }

    //Offers
    public int OfferModeId { get; set; }
    /// <summary>
    /// Setting OfferMode overwrites OfferModeId, so the two can never disagree.
    /// </summary>
    public OfferMode OfferMode
    {
        get => (OfferMode)OfferModeId;
        set => OfferModeId = (int)value;
    }
    public int ProductKeyId { get; set; }
    public ProductKey ProductKey
    {
        get => (ProductKey)ProductKeyId;
        set => ProductKeyId = (int)value;
    }
    public string ReferencePrefix { get; set; }
    public string ProductIdType { get; set; }
    public string OfferStateCode { get; set; }
    public string LogisticClass { get; set; }
    /// <summary>
    /// Nullable, so an unset lead time is distinguishable from zero days.
    /// </summary>
    public int? LeadTimeToShip { get; set; }
    public string OfferDescription { get; set; }
    public string ProductTaxCode { get; set; }

    public bool UploadPrices { get; set; }
    /// <summary>
    /// Stored as a decimal percentage value; how it is applied to prices happens outside this
    /// entity.
    /// </summary>
    public decimal PriceMarkupPercent { get; set; }
    public bool UploadStock { get; set; }
    public int StockReserve { get; set; }
    public int MaxStock { get; set; }
    public int DefaultStock { get; set; }

    //Orders
    public bool ImportOrders { get; set; }
    public DateTime? ImportOrdersFromUtc { get; set; }
    /// <summary>
    /// Nullable until a first orders sync time is recorded.
    /// </summary>
    public DateTime? LastOrdersSyncUtc { get; set; }
    public bool AutoAcceptOrders { get; set; }
    public bool RefuseWhenOutOfStock { get; set; }
    public bool UseOneCustomerForAllOrders { get; set; }
    public string VirtualCustomerEmail { get; set; }
    public int UnknownProductBehaviourId { get; set; }
    /// <summary>
    /// Like the other enum views, an out-of-range UnknownProductBehaviourId is returned as an
    /// unnamed value, not rejected.
    /// </summary>
    public UnknownProductBehaviour UnknownProductBehaviour
    {
        get => (UnknownProductBehaviour)UnknownProductBehaviourId;
        set => UnknownProductBehaviourId = (int)value;
    }

    public bool CancelOnBestBuy { get; set; }
    public bool UploadShipments { get; set; }

    public string DefaultCarrierCode { get; set; }
    public string CarrierMapping { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public DateTime UpdatedOnUtc { get; set; }
}
