/*
 * Plain data classes that Newtonsoft.Json maps to and from the snake_case JSON of the marketplace
 * API. Each property carries a JsonProperty name, so renaming a C# property is harmless, while
 * editing an attribute string changes the key that is read or written. Nested classes mirror
 * nested JSON: an order holds its customer, its addresses and its lines, and the platform
 * configuration holds feature groups. Types whose names end in Request create their lists up front
 * so lines can be added straight away. The other types mostly use nullable value types, so an
 * absent or null field reads as null rather than zero or false.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Marketplace.BestBuy.Api;

/// <summary>
/// Holds only the version text; other JSON fields have no matching property and, under Newtonsoft's
/// default missing-member handling, are dropped.
/// </summary>
public class VersionInfo
{
    [JsonProperty("version")]
    public string Version { get; set; }
}

/// <summary>
/// ShopId and OffersCount are nullable, so a body of {"shop_name":"A"} yields ShopId == null rather
/// than 0, and callers can tell a missing id from a real one.
/// </summary>
public class ShopAccount
{
    [JsonProperty("shop_id")]
    public long? ShopId { get; set; }

    [JsonProperty("shop_name")]
    public string ShopName { get; set; }

    [JsonProperty("shop_state")]
    public string ShopState { get; set; }

    [JsonProperty("currency_iso_code")]
    public string CurrencyIsoCode { get; set; }

    [JsonProperty("suspension_type")]
    public string SuspensionType { get; set; }

    [JsonProperty("offers_count")]
    public long? OffersCount { get; set; }

    /// <summary>
    /// Nested object under contact_informations; it stays null when the key is absent, so readers
    /// must check it before reaching Email or the address fields.
    /// </summary>
    [JsonProperty("contact_informations")]
    public ShopContact ContactInformations { get; set; }
}

public class ShopContact
{
    [JsonProperty("firstname")]
    public string Firstname { get; set; }

    [JsonProperty("lastname")]
    public string Lastname { get; set; }

    [JsonProperty("email")]
    public string Email { get; set; }

    [JsonProperty("phone")]
    public string Phone { get; set; }

    [JsonProperty("street1")]
    public string Street1 { get; set; }

    [JsonProperty("street2")]
    public string Street2 { get; set; }

    [JsonProperty("zip_code")]
    public string ZipCode { get; set; }

    [JsonProperty("city")]
    public string City { get; set; }

    [JsonProperty("state")]
    public string State { get; set; }

    [JsonProperty("country")]
    public string Country { get; set; }
}

/// <summary>
/// Wraps the offer_states array; the list has no initializer, so it is null rather than empty when
/// the key is missing.
/// </summary>
public class OfferStateList
{
    [JsonProperty("offer_states")]
    public List<OfferState> OfferStates { get; set; }
}

public class OfferState
{
    [JsonProperty("code")]
    public string Code { get; set; }

    [JsonProperty("label")]
    public string Label { get; set; }
}

/// <summary>
/// The list is created up front so lines can be appended without a null check; if nothing is added
/// it still serializes as an empty offers array.
/// </summary>
public class OfferImportRequest
{
    [JsonProperty("offers")]
    public List<OfferImportLine> Offers { get; set; } = new();
}

/// <summary>
/// Every numeric field here is nullable, so a line can leave Price, Quantity or LeadtimeToShip
/// unset; whether those nulls are written or omitted depends on the serializer settings used.
/// </summary>
public class OfferImportLine
{
    [JsonProperty("shop_sku")]
    public string ShopSku { get; set; }

    [JsonProperty("product_id")]
    public string ProductId { get; set; }

    [JsonProperty("product_id_type")]
    public string ProductIdType { get; set; }

    [JsonProperty("state_code")]
    public string StateCode { get; set; }

    [JsonProperty("price")]
    public decimal? Price { get; set; }

    [JsonProperty("quantity")]
    public int? Quantity { get; set; }

    [JsonProperty("leadtime_to_ship")]
    public int? LeadtimeToShip { get; set; }

    /// <summary>
    /// Sent as a plain code string, while ShopOffer reads logistic_class back as an object with
    /// code and label, so values cannot be copied between the two types unchanged.
    /// </summary>
    [JsonProperty("logistic_class")]
    public string LogisticClass { get; set; }

    [JsonProperty("description")]
    public string Description { get; set; }

    [JsonProperty("product_tax_code")]
    public string ProductTaxCode { get; set; }

    /// <summary>
    /// Plain text under update_delete; no set of allowed values is enforced here.
    /// </summary>
    [JsonProperty("update_delete")]
    public string UpdateDelete { get; set; }
}

/// <summary>
/// Carries only import_id; OfferImportStatus uses the same key, so a status can be matched to this
/// result by that value.
/// </summary>
public class OfferImportCreated
{
    [JsonProperty("import_id")]
    public long? ImportId { get; set; }
}

/// <summary>
/// All counters are nullable, so null means the field was absent and not zero lines. Status and
/// ReasonStatus are plain strings with no enum mapping, so unfamiliar status values still
/// deserialize without error.
/// </summary>
public class OfferImportStatus
{
    [JsonProperty("import_id")]
    public long? ImportId { get; set; }

    [JsonProperty("status")]
    public string Status { get; set; }

    [JsonProperty("reason_status")]
    public string ReasonStatus { get; set; }

    [JsonProperty("lines_read")]
    public int? LinesRead { get; set; }

    [JsonProperty("lines_in_success")]
    public int? LinesInSuccess { get; set; }

    [JsonProperty("lines_in_error")]
    public int? LinesInError { get; set; }

    [JsonProperty("lines_in_pending")]
    public int? LinesInPending { get; set; }

    [JsonProperty("offer_inserted")]
    public int? OfferInserted { get; set; }

    [JsonProperty("offer_updated")]
    public int? OfferUpdated { get; set; }

    [JsonProperty("offer_deleted")]
    public int? OfferDeleted { get; set; }

    /// <summary>
    /// Nullable flag, so null, false and true are three distinct cases when deciding whether an
    /// error report exists.
    /// </summary>
    [JsonProperty("has_error_report")]
    public bool? HasErrorReport { get; set; }

    /// <summary>
    /// Filled by Newtonsoft's parsing of the JSON date text; a null or missing value leaves the
    /// property null.
    /// </summary>
    [JsonProperty("date_created")]
    public DateTime? DateCreated { get; set; }
}

/// <summary>
/// TotalCount is read from its own key and is not derived from Offers, so it need not equal
/// Offers.Count.
/// </summary>
public class OfferList
{
    [JsonProperty("offers")]
    public List<ShopOffer> Offers { get; set; }

    [JsonProperty("total_count")]
    public int? TotalCount { get; set; }
}

public class ShopOffer
{
    [JsonProperty("offer_id")]
    public long? OfferId { get; set; }

    [JsonProperty("shop_sku")]
    public string ShopSku { get; set; }

    [JsonProperty("product_sku")]
    public string ProductSku { get; set; }

    [JsonProperty("product_title")]
    public string ProductTitle { get; set; }

    /// <summary>
    /// A list of reference and type pairs, unlike OfferImportLine, which sends one ProductId with
    /// one ProductIdType.
    /// </summary>
    [JsonProperty("product_references")]
    public List<ProductReference> ProductReferences { get; set; }

    [JsonProperty("active")]
    public bool? Active { get; set; }

    /// <summary>
    /// A list of plain strings with no initializer, so Active can be false while this list is null.
    /// </summary>
    [JsonProperty("inactivity_reasons")]
    public List<string> InactivityReasons { get; set; }

    [JsonProperty("quantity")]
    public int? Quantity { get; set; }

    [JsonProperty("price")]
    public decimal? Price { get; set; }

    [JsonProperty("state_code")]
    public string StateCode { get; set; }

    /// <summary>
    /// An object with code and label, not the code string that OfferImportLine sends.
    /// </summary>
    [JsonProperty("logistic_class")]
    public ShopOfferLogisticClass LogisticClass { get; set; }

    [JsonProperty("leadtime_to_ship")]
    public int? LeadtimeToShip { get; set; }

    [JsonProperty("currency_iso_code")]
    public string CurrencyIsoCode { get; set; }

    [JsonProperty("description")]
    public string Description { get; set; }

    [JsonProperty("available_start_date")]
    public DateTime? AvailableStartDate { get; set; }

    [JsonProperty("available_end_date")]
    public DateTime? AvailableEndDate { get; set; }

    /// <summary>
    /// Each entry keeps the origin, discount and final price as separate nullable decimals.
    /// </summary>
    [JsonProperty("all_prices")]
    public List<ShopOfferPrice> AllPrices { get; set; }
}

public class ProductReference
{
    [JsonProperty("reference")]
    public string Reference { get; set; }

    [JsonProperty("reference_type")]
    public string ReferenceType { get; set; }
}

public class ShopOfferLogisticClass
{
    [JsonProperty("code")]
    public string Code { get; set; }

    [JsonProperty("label")]
    public string Label { get; set; }
}

public class ShopOfferPrice
{
    [JsonProperty("unit_origin_price")]
    public decimal? UnitOriginPrice { get; set; }

    [JsonProperty("unit_discount_price")]
    public decimal? UnitDiscountPrice { get; set; }

    [JsonProperty("price")]
    public decimal? Price { get; set; }
}

/// <summary>
/// Same shape as OfferList: a list of records plus a separately read total_count.
/// </summary>
public class OrderList
{
    [JsonProperty("orders")]
    public List<ShopOrder> Orders { get; set; }

    [JsonProperty("total_count")]
    public int? TotalCount { get; set; }
}

public class ShopOrder
{
    /// <summary>
    /// Order ids are strings here, while offer ids are long?, so code that joins orders to offers
    /// cannot assume a numeric order id.
    /// </summary>
    [JsonProperty("order_id")]
    public string OrderId { get; set; }

    [JsonProperty("commercial_id")]
    public string CommercialId { get; set; }

    [JsonProperty("order_state")]
    public string OrderState { get; set; }

    [JsonProperty("order_state_reason_code")]
    public string OrderStateReasonCode { get; set; }

    [JsonProperty("order_state_reason_label")]
    public string OrderStateReasonLabel { get; set; }

    [JsonProperty("created_date")]
    public DateTime? CreatedDate { get; set; }

    [JsonProperty("last_updated_date")]
    public DateTime? LastUpdatedDate { get; set; }

    [JsonProperty("acceptance_decision_date")]
    public DateTime? AcceptanceDecisionDate { get; set; }

    [JsonProperty("customer_debited_date")]
    public DateTime? CustomerDebitedDate { get; set; }

    [JsonProperty("can_cancel")]
    public bool? CanCancel { get; set; }

    [JsonProperty("can_shop_ship")]
    public bool? CanShopShip { get; set; }

    [JsonProperty("has_incident")]
    public bool? HasIncident { get; set; }

    [JsonProperty("currency_iso_code")]
    public string CurrencyIsoCode { get; set; }

    [JsonProperty("order_tax_mode")]
    public string OrderTaxMode { get; set; }

    [JsonProperty("payment_workflow")]
    public string PaymentWorkflow { get; set; }

    [JsonProperty("price")]
    public decimal? Price { get; set; }

    [JsonProperty("shipping_price")]
    public decimal? ShippingPrice { get; set; }

    [JsonProperty("total_price")]
    public decimal? TotalPrice { get; set; }

    [JsonProperty("total_commission")]
    public decimal? TotalCommission { get; set; }

    [JsonProperty("shipping_deadline")]
    public DateTime? ShippingDeadline { get; set; }

    /// <summary>
    /// delivery_date is an object with earliest and latest bounds rather than a single date, and
    /// either bound can be null.
    /// </summary>
    [JsonProperty("delivery_date")]
    public DeliveryDate DeliveryDate { get; set; }

    [JsonProperty("shipping_type_code")]
    public string ShippingTypeCode { get; set; }

    [JsonProperty("shipping_type_label")]
    public string ShippingTypeLabel { get; set; }

    [JsonProperty("shipping_zone_code")]
    public string ShippingZoneCode { get; set; }

    [JsonProperty("shipping_zone_label")]
    public string ShippingZoneLabel { get; set; }

    [JsonProperty("shipping_carrier_code")]
    public string ShippingCarrierCode { get; set; }

    [JsonProperty("shipping_company")]
    public string ShippingCompany { get; set; }

    [JsonProperty("shipping_tracking")]
    public string ShippingTracking { get; set; }

    [JsonProperty("shipping_tracking_url")]
    public string ShippingTrackingUrl { get; set; }

    [JsonProperty("shipping_pudo_id")]
    public string ShippingPudoId { get; set; }

    [JsonProperty("customer_notification_email")]
    public string CustomerNotificationEmail { get; set; }

    /// <summary>
    /// Customer, References and OrderLines are nested values without initializers, so each is null
    /// when its key is missing.
    /// </summary>
    [JsonProperty("customer")]
    public OrderCustomer Customer { get; set; }

    [JsonProperty("order_lines")]
    public List<OrderLine> OrderLines { get; set; }

    [JsonProperty("references")]
    public OrderReferences References { get; set; }
}

/// <summary>
/// Both bounds are nullable DateTime values read from the nested delivery_date object.
/// </summary>
public class DeliveryDate
{
    [JsonProperty("earliest")]
    public DateTime? Earliest { get; set; }

    [JsonProperty("latest")]
    public DateTime? Latest { get; set; }
}

/// <summary>
/// The customer-facing and seller-facing references are separate strings, so either can be present
/// without the other.
/// </summary>
public class OrderReferences
{
    [JsonProperty("order_reference_for_customer")]
    public string OrderReferenceForCustomer { get; set; }

    [JsonProperty("order_reference_for_seller")]
    public string OrderReferenceForSeller { get; set; }
}

/// <summary>
/// BillingAddress and ShippingAddress share the OrderAddress type and are separate objects; either
/// can be null.
/// </summary>
public class OrderCustomer
{
    [JsonProperty("customer_id")]
    public string CustomerId { get; set; }

    [JsonProperty("firstname")]
    public string Firstname { get; set; }

    [JsonProperty("lastname")]
    public string Lastname { get; set; }

    [JsonProperty("civility")]
    public string Civility { get; set; }

    [JsonProperty("locale")]
    public string Locale { get; set; }

    [JsonProperty("billing_address")]
    public OrderAddress BillingAddress { get; set; }

    [JsonProperty("shipping_address")]
    public OrderAddress ShippingAddress { get; set; }
}

/// <summary>
/// Used for both billing and shipping addresses; Country and CountryIsoCode are separate fields, so
/// one can be filled while the other is null.
/// </summary>
public class OrderAddress
{
    [JsonProperty("firstname")]
    public string Firstname { get; set; }

    [JsonProperty("lastname")]
    public string Lastname { get; set; }

    [JsonProperty("company")]
    public string Company { get; set; }

    [JsonProperty("company2")]
    public string Company2 { get; set; }

    [JsonProperty("street1")]
    public string Street1 { get; set; }

    [JsonProperty("street2")]
    public string Street2 { get; set; }

    [JsonProperty("additional_info")]
    public string AdditionalInfo { get; set; }

    [JsonProperty("city")]
    public string City { get; set; }

    [JsonProperty("zip_code")]
    public string ZipCode { get; set; }

    [JsonProperty("state")]
    public string State { get; set; }

    [JsonProperty("country")]
    public string Country { get; set; }

    [JsonProperty("country_iso_code")]
    public string CountryIsoCode { get; set; }

    [JsonProperty("phone")]
    public string Phone { get; set; }

    [JsonProperty("phone_secondary")]
    public string PhoneSecondary { get; set; }
}

/// <summary>
/// Amounts are kept per line: PriceUnit is held apart from Price, and Taxes and ShippingTaxes are
/// lists of OrderTax entries, each with its own amount and rate.
/// </summary>
public class OrderLine
{
    [JsonProperty("order_line_id")]
    public string OrderLineId { get; set; }

    [JsonProperty("order_line_state")]
    public string OrderLineState { get; set; }

    [JsonProperty("order_line_index")]
    public int? OrderLineIndex { get; set; }

    /// <summary>
    /// Nullable long, the same type as ShopOffer.OfferId, while OrderLineId is a string.
    /// </summary>
    [JsonProperty("offer_id")]
    public long? OfferId { get; set; }

    [JsonProperty("offer_sku")]
    public string OfferSku { get; set; }

    [JsonProperty("product_sku")]
    public string ProductSku { get; set; }

    [JsonProperty("product_title")]
    public string ProductTitle { get; set; }

    [JsonProperty("quantity")]
    public int? Quantity { get; set; }

    [JsonProperty("price_unit")]
    public decimal? PriceUnit { get; set; }

    [JsonProperty("price")]
    public decimal? Price { get; set; }

    [JsonProperty("shipping_price")]
    public decimal? ShippingPrice { get; set; }

    [JsonProperty("total_commission")]
    public decimal? TotalCommission { get; set; }

    [JsonProperty("taxes")]
    public List<OrderTax> Taxes { get; set; }

    [JsonProperty("shipping_taxes")]
    public List<OrderTax> ShippingTaxes { get; set; }

    /// <summary>
    /// Cancelations and Refunds keep only a quantity for each entry; any other fields of those
    /// entries have no property here.
    /// </summary>
    [JsonProperty("cancelations")]
    public List<OrderLineQuantity> Cancelations { get; set; }

    [JsonProperty("refunds")]
    public List<OrderLineQuantity> Refunds { get; set; }
}

public class OrderLineQuantity
{
    [JsonProperty("quantity")]
    public int? Quantity { get; set; }
}

/// <summary>
/// Amount and Rate are both nullable decimals, so an entry can carry one without the other.
/// </summary>
public class OrderTax
{
    [JsonProperty("amount")]
    public decimal? Amount { get; set; }

    [JsonProperty("rate")]
    public decimal? Rate { get; set; }
}

/// <summary>
/// The list is created up front so accept lines can be added directly.
/// </summary>
public class AcceptOrderRequest
{
    [JsonProperty("order_lines")]
    public List<AcceptOrderLine> OrderLines { get; set; } = new();
}

/// <summary>
/// Accepted is a plain bool, so it is always written as true or false, and a new line is false
/// until it is set.
/// </summary>
public class AcceptOrderLine
{
    [JsonProperty("id")]
    public string Id { get; set; }

    [JsonProperty("accepted")]
    public bool Accepted { get; set; }
}

/// <summary>
/// All three values are strings under separate keys, so a carrier can be given by code, by name or
/// by both.
/// </summary>
public class TrackingRequest
{
    [JsonProperty("carrier_code")]
    public string CarrierCode { get; set; }

    [JsonProperty("carrier_name")]
    public string CarrierName { get; set; }

    [JsonProperty("tracking_number")]
    public string TrackingNumber { get; set; }
}

/// <summary>
/// Error body shape: an overall Message plus per-field details; Errors is null when the body has no
/// errors array.
/// </summary>
public class MiraklError
{
    [JsonProperty("message")]
    public string Message { get; set; }

    [JsonProperty("errors")]
    public List<MiraklErrorDetail> Errors { get; set; }
}

public class MiraklErrorDetail
{
    [JsonProperty("field")]
    public string Field { get; set; }

    [JsonProperty("message")]
    public string Message { get; set; }
}

/// <summary>
/// Each nested feature object is null when its key is absent, so reading
/// Features.Shipment.MultiShipment needs a null check at every level.
/// </summary>
public class PlatformConfiguration
{
    [JsonProperty("features")]
    public PlatformFeatures Features { get; set; }

    [JsonProperty("platform_name")]
    public string PlatformName { get; set; }

    [JsonProperty("timezone")]
    public string Timezone { get; set; }
}

public class PlatformFeatures
{
    [JsonProperty("order_tax_mode")]
    public string OrderTaxMode { get; set; }

    [JsonProperty("order_workflows")]
    public PlatformOrderWorkflows OrderWorkflows { get; set; }

    [JsonProperty("shipment")]
    public PlatformShipmentFeatures Shipment { get; set; }

    [JsonProperty("tax_collection")]
    public PlatformTaxCollection TaxCollection { get; set; }

    /// <summary>
    /// Declared as string rather than bool, unlike the neighbouring flags, so callers compare its
    /// text instead of testing it as a boolean.
    /// </summary>
    [JsonProperty("lead_time_to_ship_by_sellers_enabled")]
    public string LeadTimeToShipBySellersEnabled { get; set; }

    [JsonProperty("disable_seller_alternative_carrier")]
    public bool? DisableSellerAlternativeCarrier { get; set; }
}

public class PlatformOrderWorkflows
{
    [JsonProperty("order_acceptance")]
    public string OrderAcceptance { get; set; }

    [JsonProperty("shipping_and_billing_details_before_acceptance")]
    public bool? ShippingAndBillingDetailsBeforeAcceptance { get; set; }
}

public class PlatformShipmentFeatures
{
    [JsonProperty("multi_shipment")]
    public bool? MultiShipment { get; set; }
}

public class PlatformTaxCollection
{
    [JsonProperty("product_tax_code_mandatory")]
    public bool? ProductTaxCodeMandatory { get; set; }
}

/// <summary>
/// Like the other list wrappers, the inner list is null rather than empty when the key is missing.
/// </summary>
public class CarrierList
{
    [JsonProperty("carriers")]
    public List<Carrier> Carriers { get; set; }
}

public class Carrier
{
    [JsonProperty("code")]
    public string Code { get; set; }

    [JsonProperty("label")]
    public string Label { get; set; }
}

public class LogisticClassList
{
    [JsonProperty("logistic_classes")]
    public List<LogisticClass> LogisticClasses { get; set; }
}

public class LogisticClass
{
    [JsonProperty("code")]
    public string Code { get; set; }

    [JsonProperty("label")]
    public string Label { get; set; }

    [JsonProperty("description")]
    public string Description { get; set; }
}

public class ShippingTypeList
{
    [JsonProperty("shipping_types")]
    public List<ShippingType> ShippingTypes { get; set; }
}

public class ShippingType
{
    [JsonProperty("code")]
    public string Code { get; set; }

    [JsonProperty("label")]
    public string Label { get; set; }

    /// <summary>
    /// Nullable, so a missing field reads as null and is distinct from false.
    /// </summary>
    [JsonProperty("mandatory_tracking")]
    public bool? MandatoryTracking { get; set; }
}

public class ProductList
{
    [JsonProperty("products")]
    public List<CatalogProduct> Products { get; set; }
}

/// <summary>
/// Gtin, ProductId and ProductSku are separate string fields, so a product found by one identifier
/// still exposes the others.
/// </summary>
public class CatalogProduct
{
    [JsonProperty("product_id")]
    public string ProductId { get; set; }

    [JsonProperty("gtin")]
    public string Gtin { get; set; }

    [JsonProperty("product_sku")]
    public string ProductSku { get; set; }

    [JsonProperty("product_title")]
    public string ProductTitle { get; set; }
}
