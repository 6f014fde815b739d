// Stand-in for nopCommerce's Nop.Core.Domain: the store's entities, settings and events that the plug-in uses.
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Catalog
{
    public enum ProductType { SimpleProduct = 5, GroupedProduct = 10 }
    public enum LowStockActivity { Nothing = 0, DisableBuyButton = 1, Unpublish = 2 }
    public enum ManageInventoryMethod { DontManageStock = 0, ManageStock = 1, ManageStockByAttributes = 2 }

    /// <summary>
    /// Declares only part of nopCommerce's Product, which also has properties such as
    /// ShortDescription, MinStockQuantity and DisplayOrder, so only these properties are mapped to
    /// columns here.
    /// </summary>
    public class Product : BaseEntity
    {
        public string Name { get; set; }
        public string Sku { get; set; }
        public string Gtin { get; set; }
        public string ManufacturerPartNumber { get; set; }
        public bool Deleted { get; set; }
        public bool Published { get; set; }
        public bool VisibleIndividually { get; set; }
        public int ProductTypeId { get; set; }
        public ProductType ProductType { get => (ProductType)ProductTypeId; set => ProductTypeId = (int)value; }
        public decimal Price { get; set; }
        public decimal ProductCost { get; set; }
        public decimal Weight { get; set; }
        public int OrderMinimumQuantity { get; set; }
        public int OrderMaximumQuantity { get; set; }
        public int LowStockActivityId { get; set; }
        public LowStockActivity LowStockActivity { get => (LowStockActivity)LowStockActivityId; set => LowStockActivityId = (int)value; }
        public int ManageInventoryMethodId { get; set; }
        public ManageInventoryMethod ManageInventoryMethod { get => (ManageInventoryMethod)ManageInventoryMethodId; set => ManageInventoryMethodId = (int)value; }
        public bool IsShipEnabled { get; set; }
        public bool DisableBuyButton { get; set; }
        public DateTime? AvailableStartDateTimeUtc { get; set; }
        public DateTime? AvailableEndDateTimeUtc { get; set; }
        public int StockQuantity { get; set; }
        public DateTime CreatedOnUtc { get; set; }
        public DateTime UpdatedOnUtc { get; set; }
    }

    public class ProductAttributeCombination : BaseEntity
    {
        public int ProductId { get; set; }
        public string Gtin { get; set; }
        public string Sku { get; set; }
        public string ManufacturerPartNumber { get; set; }
        public string AttributesXml { get; set; }
        public decimal? OverriddenPrice { get; set; }
        public int StockQuantity { get; set; }
    }

    /// <summary>
    /// Lacks nopCommerce's ProductAttributeMappingId, so a value here is not linked to the
    /// attribute mapping it belongs to, and ProductAttributeParser can only look values up by their
    /// ids.
    /// </summary>
    public class ProductAttributeValue : BaseEntity
    {
        public string Name { get; set; }
        public decimal PriceAdjustment { get; set; }
        public bool PriceAdjustmentUsePercentage { get; set; }
    }

    public class ProductCategory : BaseEntity
    {
        public int CategoryId { get; set; }
        public int ProductId { get; set; }
    }
}

namespace Nop.Core.Domain.Cms
{
    public class WidgetSettings : ISettings
    {
        public List<string> ActiveWidgetSystemNames { get; set; } = new();
    }
}

namespace Nop.Core.Domain.Common
{
    public class AddressSettings : ISettings
    {
        public bool StreetAddress2Enabled { get; set; } = true;
    }

    public class Address : BaseEntity
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string Company { get; set; }
        public int? CountryId { get; set; }
        public int? StateProvinceId { get; set; }
        public string City { get; set; }
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public string ZipPostalCode { get; set; }
        public string PhoneNumber { get; set; }
        public string FaxNumber { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    public class GenericAttribute : BaseEntity
    {
        public int EntityId { get; set; }
        public string KeyGroup { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }
        public int StoreId { get; set; }
    }
}

namespace Nop.Core.Domain.Configuration
{
    public class Setting : BaseEntity
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public int StoreId { get; set; }
    }
}

namespace Nop.Core.Domain.Customers
{
    public enum PasswordFormat { Clear = 0, Hashed = 1, Encrypted = 2 }

    public class Customer : BaseEntity
    {
        public Guid CustomerGuid { get; set; }
        public string Email { get; set; }
        public string Username { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public int VendorId { get; set; }
        public string AdminComment { get; set; }
        public bool IsTaxExempt { get; set; }
        public bool Active { get; set; }
        public bool Deleted { get; set; }
        public int RegisteredInStoreId { get; set; }
        public DateTime CreatedOnUtc { get; set; }
        public DateTime LastActivityDateUtc { get; set; }
    }

    public class CustomerSettings : ISettings
    {
        public PasswordFormat DefaultPasswordFormat { get; set; } = PasswordFormat.Hashed;
        public string HashedPasswordFormat { get; set; } = "SHA512";
    }

    public class CustomerPassword : BaseEntity
    {
        public int CustomerId { get; set; }
        public string Password { get; set; }
        public string PasswordSalt { get; set; }
        public int PasswordFormatId { get; set; }
        public PasswordFormat PasswordFormat { get => (PasswordFormat)PasswordFormatId; set => PasswordFormatId = (int)value; }
        public DateTime CreatedOnUtc { get; set; }
    }

    public class CustomerRole : BaseEntity
    {
        public string Name { get; set; }
        public bool Active { get; set; }
        public bool IsSystemRole { get; set; }
        public string SystemName { get; set; }
    }

    public class CustomerCustomerRoleMapping : BaseEntity
    {
        public int CustomerId { get; set; }
        public int CustomerRoleId { get; set; }
    }

    public static class NopCustomerDefaults
    {
        public static string AdministratorsRoleName => "Administrators";
        public static string RegisteredRoleName => "Registered";
        public static string GuestsRoleName => "Guests";
    }
}

namespace Nop.Core.Domain.Directory
{
    public class CurrencySettings : ISettings
    {
        /// <summary>
        /// nopCommerce's CurrencySettings also has PrimaryExchangeRateCurrencyId, the currency its
        /// rates are converted through; CurrencyService here divides by the primary store
        /// currency's rate instead.
        /// </summary>
        public int PrimaryStoreCurrencyId { get; set; }
    }

    public class Currency : BaseEntity
    {
        public string Name { get; set; }
        public string CurrencyCode { get; set; }
        public decimal Rate { get; set; }
        public bool Published { get; set; }
    }

    public class Country : BaseEntity
    {
        public string Name { get; set; }
        public string TwoLetterIsoCode { get; set; }
        public string ThreeLetterIsoCode { get; set; }
    }

    public class StateProvince : BaseEntity
    {
        public int CountryId { get; set; }
        public string Name { get; set; }
        public string Abbreviation { get; set; }
    }
}

namespace Nop.Core.Domain.Localization
{
    public class Language : BaseEntity
    {
        public string Name { get; set; }
        public string LanguageCulture { get; set; }
        public bool Published { get; set; }
    }

    public class LocaleStringResource : BaseEntity
    {
        public int LanguageId { get; set; }
        public string ResourceName { get; set; }
        public string ResourceValue { get; set; }
    }
}

namespace Nop.Core.Domain.Orders
{
    public enum OrderStatus { Pending = 10, Processing = 20, Complete = 30, Cancelled = 40 }

    public class Order : BaseEntity
    {
        public int StoreId { get; set; }
        public Guid OrderGuid { get; set; }
        public int CustomerId { get; set; }
        public int CustomerLanguageId { get; set; }
        public int CustomerTaxDisplayTypeId { get; set; }
        public Tax.TaxDisplayType CustomerTaxDisplayType { get => (Tax.TaxDisplayType)CustomerTaxDisplayTypeId; set => CustomerTaxDisplayTypeId = (int)value; }
        public string CustomerIp { get; set; }
        public decimal OrderSubtotalInclTax { get; set; }
        public decimal OrderSubtotalExclTax { get; set; }
        public decimal OrderSubTotalDiscountInclTax { get; set; }
        public decimal OrderSubTotalDiscountExclTax { get; set; }
        public decimal OrderShippingInclTax { get; set; }
        public decimal OrderShippingExclTax { get; set; }
        public decimal PaymentMethodAdditionalFeeInclTax { get; set; }
        public decimal PaymentMethodAdditionalFeeExclTax { get; set; }
        public string TaxRates { get; set; }
        public decimal OrderTax { get; set; }
        public decimal OrderTotal { get; set; }
        public decimal RefundedAmount { get; set; }
        public decimal OrderDiscount { get; set; }
        public string CheckoutAttributeDescription { get; set; }
        public string CheckoutAttributesXml { get; set; }
        public string CustomerCurrencyCode { get; set; }
        public decimal CurrencyRate { get; set; }
        public int AffiliateId { get; set; }
        public int OrderStatusId { get; set; }
        public OrderStatus OrderStatus { get => (OrderStatus)OrderStatusId; set => OrderStatusId = (int)value; }
        public bool AllowStoringCreditCardNumber { get; set; }
        public string CardType { get; set; }
        public string CardName { get; set; }
        public string CardNumber { get; set; }
        public string MaskedCreditCardNumber { get; set; }
        public string CardCvv2 { get; set; }
        public string CardExpirationMonth { get; set; }
        public string CardExpirationYear { get; set; }
        public string PaymentMethodSystemName { get; set; }
        public int PaymentStatusId { get; set; }
        public Payments.PaymentStatus PaymentStatus { get => (Payments.PaymentStatus)PaymentStatusId; set => PaymentStatusId = (int)value; }
        public DateTime? PaidDateUtc { get; set; }
        public int BillingAddressId { get; set; }
        public int? ShippingAddressId { get; set; }
        public int ShippingStatusId { get; set; }
        public Shipping.ShippingStatus ShippingStatus { get => (Shipping.ShippingStatus)ShippingStatusId; set => ShippingStatusId = (int)value; }
        public string ShippingMethod { get; set; }
        public bool PickupInStore { get; set; }
        public string ShippingRateComputationMethodSystemName { get; set; }
        public string CustomValuesXml { get; set; }
        public string VatNumber { get; set; }
        public string CustomOrderNumber { get; set; }
        public bool Deleted { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    public class OrderItem : BaseEntity
    {
        public Guid OrderItemGuid { get; set; }
        public int OrderId { get; set; }
        public int ProductId { get; set; }
        public decimal UnitPriceInclTax { get; set; }
        public decimal UnitPriceExclTax { get; set; }
        public decimal PriceInclTax { get; set; }
        public decimal PriceExclTax { get; set; }
        public decimal OriginalProductCost { get; set; }
        public string AttributeDescription { get; set; }
        public string AttributesXml { get; set; }
        public int Quantity { get; set; }
        public decimal DiscountAmountInclTax { get; set; }
        public decimal DiscountAmountExclTax { get; set; }
        public int DownloadCount { get; set; }
        public bool IsDownloadActivated { get; set; }
        public int? LicenseDownloadId { get; set; }
        public decimal? ItemWeight { get; set; }
        public DateTime? RentalStartDateUtc { get; set; }
        public DateTime? RentalEndDateUtc { get; set; }
    }

    public class OrderNote : BaseEntity
    {
        public int OrderId { get; set; }
        public string Note { get; set; }
        public bool DisplayToCustomer { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    public class OrderPlacedEvent
    {
        public OrderPlacedEvent(Order order) => Order = order;
        public Order Order { get; }
    }

    public class OrderPaidEvent
    {
        public OrderPaidEvent(Order order) => Order = order;
        public Order Order { get; }
    }

    public class OrderStatusChangedEvent
    {
        public OrderStatusChangedEvent(Order order, OrderStatus previousOrderStatus)
        {
            Order = order;
            PreviousOrderStatus = previousOrderStatus;
        }

        public Order Order { get; }
        public OrderStatus PreviousOrderStatus { get; }
    }
}

namespace Nop.Core.Domain.Payments
{
    /// <summary>
    /// nopCommerce's PaymentStatus also has Authorized (20), PartiallyRefunded (35) and Refunded
    /// (40); an order stored with one of those ids casts here to a value with no name.
    /// </summary>
    public enum PaymentStatus { Pending = 10, Paid = 30, Voided = 50 }
}

namespace Nop.Core.Domain.Shipping
{
    /// <summary>
    /// nopCommerce's ShippingStatus also has ReadyForPickup (35), which is missing here.
    /// </summary>
    public enum ShippingStatus { ShippingNotRequired = 10, NotYetShipped = 20, PartiallyShipped = 25, Shipped = 30, Delivered = 40 }

    public class Shipment : BaseEntity
    {
        public int OrderId { get; set; }
        public string TrackingNumber { get; set; }
        public DateTime? ShippedDateUtc { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    public class ShipmentItem : BaseEntity
    {
        public int ShipmentId { get; set; }
        public int OrderItemId { get; set; }
        public int Quantity { get; set; }
    }

    public class ShipmentSentEvent
    {
        public ShipmentSentEvent(Shipment shipment) => Shipment = shipment;
        public Shipment Shipment { get; }
    }

    public class ShipmentTrackingNumberSetEvent
    {
        public ShipmentTrackingNumberSetEvent(Shipment shipment) => Shipment = shipment;
        public Shipment Shipment { get; }
    }
}

namespace Nop.Core.Domain.Tax
{
    public enum TaxDisplayType { IncludingTax = 0, ExcludingTax = 10 }

    public class TaxSettings : ISettings
    {
        public TaxDisplayType TaxDisplayType { get; set; }
    }
}

namespace Nop.Core.Domain.Stores
{
    public class Store : BaseEntity
    {
        public string Name { get; set; }
        public string Url { get; set; }
    }
}

namespace Nop.Core.Domain.Stores
{
    public class StoreMapping : BaseEntity
    {
        public int EntityId { get; set; }
        public string EntityName { get; set; }
        public int StoreId { get; set; }
    }
}

namespace Nop.Core.Domain.ScheduleTasks
{
    public class ScheduleTask : BaseEntity
    {
        public string Name { get; set; }
        public int Seconds { get; set; }
        public string Type { get; set; }
        public bool Enabled { get; set; }
        public bool StopOnError { get; set; }
        public DateTime? LastEnabledUtc { get; set; }
        public DateTime? LastStartUtc { get; set; }
        public DateTime? LastEndUtc { get; set; }
        public DateTime? LastSuccessUtc { get; set; }
    }
}

namespace Nop.Core.Domain.Logging
{
    public class Log : BaseEntity
    {
        public int LogLevelId { get; set; }
        public string ShortMessage { get; set; }
        public string FullMessage { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }
}

namespace Nop.Core.Domain.Messages { public class EmailAccountSettings : ISettings { } }
namespace Nop.Core.Domain.Security { public class SecuritySettings : ISettings { } }
namespace Nop.Core.Domain.Seo { public class SeoSettings : ISettings { } }
