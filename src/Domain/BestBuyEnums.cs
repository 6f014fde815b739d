namespace MelveVo.Plugin.Marketplace.BestBuy.Domain;

/// <summary>
/// Represents the local status of a Best Buy offer
/// </summary>
public enum BestBuyOfferStatus
{
    Pending = 10,
    Submitted = 20,
    Active = 30,
    Inactive = 40,
    Error = 50,
    Abandoned = 60,
    Skipped = 70,
    Removed = 80
}

/// <summary>
/// Represents the import status of a Best Buy order
/// </summary>
public enum BestBuyOrderImportStatus
{
    Accepted = 10,
    Imported = 20,
    Skipped = 30,
    Failed = 40,
    Cancelled = 50
}

/// <summary>
/// Represents the shipment upload status of a Best Buy order
/// </summary>
public enum BestBuyShipmentStatus
{
    None = 0,
    NotRequired = 10,
    NotReady = 15,
    WaitingForShipment = 20,
    Pending = 30,
    Acknowledged = Pending,
    Sent = 40,
    Failed = 50,
    Abandoned = 60
}

/// <summary>
/// Represents the type of a log entry
/// </summary>
public enum BestBuyLogType
{
    Offer = 10,
    Upload = 20,
    Import = 30,
    CatalogCheck = 40,
    PriceStock = 50,
    Sync = 60,
    Connection = 70,
    Order = 80,
    OrderImport = 90,
    OrderCancellation = 100,
    Cancellation = 110,
    Acceptance = 120,
    Shipment = 130,
    MaintenanceScheduler = 140,
    Notification = 150
}

/// <summary>
/// Represents the level of a log entry
/// </summary>
public enum BestBuyLogLevel
{
    Information = 10,
    Info = Information,
    Success = 20,
    Warning = 30,
    Error = 40
}

/// <summary>
/// Represents which log entries are stored
/// </summary>
public enum IntegrationLogMode
{
    All = 0,
    WarningsAndErrors = 10,
    ErrorsOnly = 20
}

/// <summary>
/// Represents how products become offers
/// </summary>
public enum OfferMode
{
    Manual = 0,
    Automatic = 10
}

/// <summary>
/// Represents the product value used as the offer reference
/// </summary>
public enum ProductKey
{
    Sku = 0,
    Gtin = 10,
    ManufacturerPartNumber = 20,
    Id = 30
}

/// <summary>
/// Represents what happens to an order line whose product is unknown
/// </summary>
public enum UnknownProductBehaviour
{
    CreateUnpublishedProduct = 0,
    UseOneVirtualProduct = 10,
    SkipOrder = 20
}

/// <summary>
/// Represents a Best Buy marketplace
/// </summary>
public enum BestBuyMarketplace
{
    Canada = 0,
    UnitedStates = 1
}
