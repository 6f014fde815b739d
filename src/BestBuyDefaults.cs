/*
 * Holds the plugin's fixed settings as static values: system and route names, scheduled task
 * definitions, HTTP client limits, marketplace API paths and state codes, order and shipment
 * import limits, and admin UI keys. Most members are expression-bodied properties that rebuild
 * their value on every read, while the collections are built once when the type is first used.
 * GetApiHost resolves a host through GetMarketplace, which looks up the Marketplaces table, so a
 * new marketplace needs a row there before its host can be picked.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MelveVo.Plugin.Marketplace.BestBuy.Domain;

namespace MelveVo.Plugin.Marketplace.BestBuy;

public class BestBuyDefaults
{
    public static string SystemName => "MelveVo.Marketplace.BestBuy";

    public static string ResourcePrefix => "plugin.marketplace.bestbuy";

    public static string ConfigurationRouteName => "Plugin.Marketplace.BestBuy.Configuration";

    public static string ConfigurationRoutePath => "Admin/BestBuyMarketplace/Configure";

    public static string AccountAdminRoutePath => "Admin/BestBuyAccount/List";

    public static string OfferAdminRoutePath => "Admin/BestBuyOffer/List";

    public static string LogsAdminRoutePath => "Admin/BestBuyLog/List";

    public static string ControllerName => "BestBuyMarketplace";

    public static string OptionAction => "Configure";

    public static string ImportOrdersRunButton => "run-import";

    public static string SendShipmentsRunButton => "run-shipments";

    public static string UploadOffersRunButton => "run-offers";

    public static string SyncPriceStockRunButton => "run-pricestock";

    public static string AccountDisplayNameSeparator => " - ";

    public static string AccountDisplayNameSuffix => string.Empty;

    public static class AdminPermissionProvider
    {
        /// <summary>
        /// Both permissions return the same nopCommerce plugin-management permission, so any role
        /// that may manage plugins passes either check.
        /// </summary>
        public static string ManageBestBuyAccounts => Nop.Services.Security.StandardPermission.Configuration.MANAGE_PLUGINS;

        public static string ManageBestBuyOrders => Nop.Services.Security.StandardPermission.Configuration.MANAGE_PLUGINS;
    }

    /// <summary>
    /// Each task tuple gives a scheduler name built from SystemName, the full type name of the task
    /// class, and its run interval in seconds; for example, 600 seconds is 10 minutes, and
    /// UploadOffers runs every 30 minutes.
    /// </summary>
    public static (string Name, string Type, int Seconds) ImportOrdersTask =>
        ($"{SystemName}.ImportOrders", "MelveVo.Plugin.Marketplace.BestBuy.Services.ImportOrdersTask", 600);

    public static (string Name, string Type, int Seconds) SendShipmentsTask =>
        ($"{SystemName}.SendShipments", "MelveVo.Plugin.Marketplace.BestBuy.Services.SendShipmentsTask", 600);

    public static (string Name, string Type, int Seconds) UploadOffersTask =>
        ($"{SystemName}.UploadOffers", "MelveVo.Plugin.Marketplace.BestBuy.Services.UploadOffersTask", 1800);

    public static (string Name, string Type, int Seconds) SyncPriceStockTask =>
        ($"{SystemName}.SyncPriceStock", "MelveVo.Plugin.Marketplace.BestBuy.Services.SyncPriceStockTask", 900);

    /// <summary>
    /// Both system names reuse SystemName, so code that compares an order's payment or shipping
    /// method with this plugin matches the same string.
    /// </summary>
    public static string PaymentMethodSystemName => SystemName;

    public static string ShippingRateComputationMethodSystemName => SystemName;

    /// <summary>
    /// The decimal 1m is formatted with the invariant culture, so the header always reads
    /// "MelveVo.Marketplace.BestBuy/1 (nopCommerce)", whatever the server locale.
    /// </summary>
    public static string UserAgent =>
        string.Format(CultureInfo.InvariantCulture, "{0}/{1} ({2})", SystemName, 1m, "nopCommerce");

    public static string AuthorizationHeader => "Authorization";

    public static int RequestTimeoutSeconds => 60;

    public static int MaxAttemptsPerRequest => 3;

    /// <summary>
    /// This caps the wait between HTTP retries; MaxAttemptsPerRequest limits the same request to
    /// three tries in total.
    /// </summary>
    public static TimeSpan MaxRetryDelay => TimeSpan.FromSeconds(20);

    public static TimeSpan OfferImportInterval => TimeSpan.FromSeconds(60);

    /// <summary>
    /// Logged request and response bodies longer than this many characters are expected to be cut
    /// to this length.
    /// </summary>
    public static int MaxLoggedBodyLength => 100000;

    public static int PageSize => 100;

    public static string JsonContentType => "application/json";

    /// <summary>
    /// The Z is quoted, so it is literal text and no time-zone conversion takes place; values must
    /// already be UTC for the suffix to be true.
    /// </summary>
    public static string DateFormat => "yyyy-MM-dd'T'HH:mm:ss'Z'";

    public static int MaxOffersPerBatch => 100;

    public static string AccountStateActive => "OPEN";

    public static string UnifiedOrderFlow => "UNIFIED";

    public static string MarketplaceName => "Best Buy Marketplace";

    public static string VersionPath => "/version";

    public static string AccountPath => "/v1/account";

    public static string PlatformConfigurationPath => "/v1/platform_configuration";

    public static string CarriersPath => "/v1/shipping/carriers";

    public static string LogisticClassesPath => "/v1/platform_configuration/logistic_classes";

    public static string ShippingTypesPath => "/v1/platform_configuration/shipping_types";

    public static string OfferStatesPath => "/v1/offer_states";

    public static string ProductsPath => "/v1/products";

    public static string OffersPath => "/v1/offers";

    public static string OfferImportsPath => "/v1/offers/imports";

    public static string OrdersPath => "/v1/orders";

    /// <summary>
    /// This is a composite format string that takes the order id as argument 0; for example,
    /// "123-A" gives "/v1/orders/123-A/cancel_order_lines".
    /// </summary>
    public static string CancelOrderLinesPathFormat => "/v1/orders/{0}/cancel_order_lines";

    /// <summary>
    /// There is one row per marketplace, giving its enum value, country code, display name,
    /// currency, production host, test host and public domain; the Canada row comes first and is
    /// used as the fallback.
    /// </summary>
    public static IReadOnlyList<BestBuyMarketplaceInfo> Marketplaces { get; } =
    [
        new BestBuyMarketplaceInfo(
            BestBuyMarketplace.Canada,
            "CA",
            "Canada (English)",
            "CAD",
            "https://marketplace.bestbuy.ca",
            "https://marketplace-dev.bestbuy.ca",
            "bestbuy.ca"),
        new BestBuyMarketplaceInfo(
            BestBuyMarketplace.UnitedStates,
            "US",
            "United States (English)",
            "USD",
            "https://marketplace.bestbuy.com",
            "https://marketplace-dev.bestbuy.com",
            "bestbuy.com"),
    ];

    /// <summary>
    /// Returns the matching row. Any enum value that has no row falls back to Marketplaces[0], the
    /// Canada entry, so the result is never null while the table is non-empty.
    /// </summary>
    public static BestBuyMarketplaceInfo GetMarketplace(BestBuyMarketplace marketplace)
    {
        return Marketplaces.FirstOrDefault(item => item.Marketplace == marketplace) ?? Marketplaces[0];
    }

    public static string GetApiHost(BestBuyMarketplace marketplace, bool test)
    {
        var info = GetMarketplace(marketplace);
        return test ? info.TestHost : info.ProductionHost;
    }

    public static string DefaultProductIdType => "SHOP_SKU";

    public static string DefaultOfferStateCode => "11";

    public static string UpdateDeleteUpdate => "UPDATE";

    public static string UpdateDeleteDelete => "DELETE";

    public static int MaxLeadTimeToShip => 2;

    public static int MaxDescriptionLength => 2000;

    public static int MaxReferenceLength => 100;

    public static string ImportStatusWaiting => "WAITING";

    public static string ImportStatusWaitingProduct => "WAITING_PRODUCT";

    public static string ImportStatusRunning => "RUNNING";

    public static string ImportStatusComplete => "COMPLETE";

    public static string ImportStatusFailed => "FAILED";

    /// <summary>
    /// Offer imports still pending after 24 hours are treated as timed out instead of being polled
    /// forever.
    /// </summary>
    public static TimeSpan PendingImportTimeout => TimeSpan.FromHours(24);

    public static int MaxImportChecksPerRun => 20;

    public static int CatalogCheckBatchSize => 100;

    /// <summary>
    /// Nine escalating back-off steps, from 5 minutes up to 24 hours; each entry is longer than the
    /// one before it.
    /// </summary>
    public static TimeSpan[] RetryDelays { get; } = new[]
    {
        TimeSpan.FromMinutes(5),
        TimeSpan.FromMinutes(15),
        TimeSpan.FromMinutes(30),
        TimeSpan.FromHours(1),
        TimeSpan.FromHours(2),
        TimeSpan.FromHours(4),
        TimeSpan.FromHours(8),
        TimeSpan.FromHours(12),
        TimeSpan.FromHours(24)
    };

    /// <summary>
    /// These characters split text on both CR and LF, so Windows and Unix line endings both produce
    /// separate lines.
    /// </summary>
    public static char[] LineSeparators { get; } = ['\r', '\n'];

    // offer browser import job
    public static int OffersPageSize => 100;
    public static int MaxOfferPagesPerPass => 100;
    public static TimeSpan CataloguePassInterval => TimeSpan.FromHours(24);
    public static TimeSpan StatusRefreshInterval => TimeSpan.FromHours(24);
    public static int AutoEnqueuePerRun => 1000;
    public static string SkippedProductMarkerPrefix => "Skipped product ";
    public static int StatusRefreshPerRun => 200;
    public static int MaxRowsPerAdminRequest => 50;
    /// <summary>
    /// Open and shipped line states do not overlap, and ClosedOrderStates holds the four shipped
    /// states plus REFUSED and CANCELED.
    /// </summary>
    public static string[] OpenLineStates { get; } = ["WAITING_ACCEPTANCE", "WAITING_DEBIT", "WAITING_DEBIT_PAYMENT", "SHIPPING"];
    public static string[] ShippedLineStates { get; } = ["SHIPPED", "TO_COLLECT", "RECEIVED", "CLOSED"];
    public static string[] ClosedOrderStates { get; } = ["SHIPPED", "TO_COLLECT", "RECEIVED", "CLOSED", "REFUSED", "CANCELED"];

    // order import
    public static string OrderStateStaging => "STAGING";
    public static string OrderStateWaitingAcceptance => "WAITING_ACCEPTANCE";
    public static string OrderStateWaitingDebit => "WAITING_DEBIT";
    public static string OrderStateWaitingDebitPayment => "WAITING_DEBIT_PAYMENT";
    public static string OrderStateShipping => "SHIPPING";
    public static string OrderStateShipped => "SHIPPED";
    public static string OrderStateToCollect => "TO_COLLECT";
    public static string OrderStateReceived => "RECEIVED";
    public static string OrderStateClosed => "CLOSED";
    public static string OrderStateRefused => "REFUSED";
    public static string OrderStateCanceled => "CANCELED";
    public static string LineStateIncidentOpen => "INCIDENT_OPEN";
    public static string LineStateRefunded => "REFUNDED";
    public static string OrderTaxModeExcluded => "TAX_EXCLUDED";
    public static string OrderTaxModeIncluded => "TAX_INCLUDED";
    public static string OrdersSort => "ASC";
    public static string ErrorPartialAcceptanceDisabled => "PARTIAL_ACCEPTANCE_NOT_ENABLED";
    public static string ErrorOrderInvalidState => "ORDER_INVALID_STATE";
    public static string ErrorOrderNotFound => "ORDER_NOT_FOUND";
    public static int OrdersPageSize => 100;
    /// <summary>
    /// Combined with OrdersPageSize, one run reads at most 25 pages of 100 orders, which is 2,500
    /// orders.
    /// </summary>
    public static int MaxOrderPagesPerRun => 25;
    /// <summary>
    /// The two-day overlap lets each fetch window start earlier than the last run, so orders
    /// changed near the boundary are read again instead of missed.
    /// </summary>
    public static TimeSpan OrdersOverlap => TimeSpan.FromDays(2);
    public static TimeSpan MaxOrdersAge => TimeSpan.FromDays(90);
    public static int MaxOrderIdsPerQuery => 100;
    public static int MaxReconciliationsPerRun => 100;
    public static TimeSpan ReconciliationAge => TimeSpan.FromDays(1);
    public static string DefaultVirtualCustomerEmail => "bestbuy-orders@zendatra-invalid.test";
    public static string CustomerRoleSystemName => "Guests";
    public static string CustomerRoleName => "Guests";
    /// <summary>
    /// Order lines that cannot be matched to a catalogue product are tied to this placeholder
    /// product; UnknownProductSkuPrefix marks SKUs that were not recognised.
    /// </summary>
    public static string VirtualProductSku => "ZENDATRA-BBMP-IMPORTED-ORDERS";
    public static string VirtualProductName => "Best Buy imported order";
    public static string UnknownProductSkuPrefix => "UNKNOWN-ZENDATRA-";
    /// <summary>
    /// Personal data fields are overwritten with this text, in batches of PiiCleanupBatchSize rows.
    /// </summary>
    public static string PiiRemovedText => "REMOVED";
    public static int PiiCleanupBatchSize => 500;

    // shipments
    public static string DefaultCarrierCode => "OTHER";
    public static int ShipmentBatchSize => 100;
    public static TimeSpan ManualRunWait => TimeSpan.FromSeconds(60);
    public static string GenericAttributePrefix => "MelveVo.BestBuyMarketplace.";
    /// <summary>
    /// The result is "MelveVo.BestBuyMarketplace.ShipmentSent", the generic attribute key that
    /// flags a shipment already reported.
    /// </summary>
    public static string ShipmentSentAttribute => GenericAttributePrefix + "ShipmentSent";

    /// <summary>
    /// These admin panel toggle keys write the same prefix text as GenericAttributePrefix out in
    /// full, so changing that prefix leaves them unchanged.
    /// </summary>
    public static string HideGeneralBlock => "MelveVo.BestBuyMarketplace.HideGeneralBlock";
    public static string HideTasksBlock => "MelveVo.BestBuyMarketplace.HideTasksBlock";
    public static string HideLicenseBlock => "MelveVo.BestBuyMarketplace.HideLicenseBlock";
    public static string HideOfferSearchBlock => "MelveVo.BestBuyMarketplace.HideOfferSearchBlock";
    public static string HideOrderSearchBlock => "MelveVo.BestBuyMarketplace.HideOrderSearchBlock";
    public static string HideLogSearchBlock => "MelveVo.BestBuyMarketplace.HideLogSearchBlock";
    public static string HideProductBlock => "MelveVo.BestBuyMarketplace.HideProductBlock";
    public static string HideOrderBlock => "MelveVo.BestBuyMarketplace.HideOrderBlock";
}

public static class BestBuyPermissionDefaults
{
    /// <summary>
    /// Managing offers also needs only the plugin-management permission, the same one used by
    /// AdminPermissionProvider.
    /// </summary>
    public static string ManageOffers => Nop.Services.Security.StandardPermission.Configuration.MANAGE_PLUGINS;
}
