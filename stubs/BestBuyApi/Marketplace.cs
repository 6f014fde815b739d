// Stand-in for the Best Buy marketplace seller API: the marketplace's state (shops, reference data, catalogue,
// offers, offer imports and orders) and the rules that move it. Reference data and the starting shops and
// catalogue come from marketplace-data.json.
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BestBuyApi;

public class Shop
{
    public string ApiKey { get; set; }
    public long ShopId { get; set; }
    public string ShopName { get; set; }
    public string ShopState { get; set; }
    public string CurrencyIsoCode { get; set; }
    public bool PartialAcceptanceEnabled { get; set; }
}

public record Reference(string Type, string Value);

public class CatalogProduct
{
    public string ProductSku { get; set; }
    public string ProductTitle { get; set; }
    public List<Reference> References { get; set; } = [];
}

public class Offer
{
    public long OfferId { get; set; }
    public long ShopId { get; set; }
    public string ShopSku { get; set; }
    public CatalogProduct Product { get; set; }
    public decimal? Price { get; set; }
    public int Quantity { get; set; }
    public string StateCode { get; set; }
    public int? LeadtimeToShip { get; set; }
    public string LogisticClass { get; set; }
    public string Description { get; set; }
    public string ProductTaxCode { get; set; }
}

public class OfferImport
{
    public long ImportId { get; set; }
    public long ShopId { get; set; }
    public DateTime DateCreated { get; set; }
    public string Status { get; set; } = "WAITING";
    public JsonArray Lines { get; set; }
    public Dictionary<string, int> Counts { get; } = new();
    public List<(string Sku, string Error)> Errors { get; } = [];
}

public class OrderLine
{
    public string OrderLineId { get; set; }
    public int OrderLineIndex { get; set; }
    public string OrderLineState { get; set; }
    public string StateBeforeIncident { get; set; }
    public Offer Offer { get; set; }
    public int Quantity { get; set; }
    public decimal PriceUnit { get; set; }
    public decimal ShippingPrice { get; set; }
    public decimal TaxRate { get; set; }
    public int QuantityCanceled { get; set; }
    public int QuantityRefunded { get; set; }
}

public class Order
{
    public string OrderId { get; set; }
    public long ShopId { get; set; }
    public DateTime CreatedDate { get; set; }
    public DateTime LastUpdatedDate { get; set; }
    public DateTime? AcceptanceDecisionDate { get; set; }
    public DateTime? CustomerDebitedDate { get; set; }
    public string ShippingTypeCode { get; set; }
    public JsonObject Customer { get; set; }
    public string CustomerNotificationEmail { get; set; }
    public List<OrderLine> Lines { get; } = [];
    public string CarrierCode { get; set; }
    public string Company { get; set; }
    public string Tracking { get; set; }
    public string TrackingUrl { get; set; }
    public bool Shipped { get; set; }
}

/// <summary>An API error: the HTTP status and a message that starts with its code.</summary>
public class MarketplaceException(int status, string message) : Exception(message)
{
    public int Status { get; } = status;
}

public class Marketplace
{
    private static readonly string[] StateOrder = ["STAGING", "WAITING_ACCEPTANCE", "WAITING_DEBIT", "WAITING_DEBIT_PAYMENT", "SHIPPING", "SHIPPED", "TO_COLLECT", "RECEIVED", "CLOSED"];
    private static readonly string[] GtinTypes = ["EAN", "UPC", "GTIN", "ISBN"];
    private readonly object _lock = new();
    private long _nextId = 1000;
    private DateTime _lastChange;

    public Marketplace(JsonObject data, TimeSpan importProcessingTime)
    {
        Data = data;
        ImportProcessingTime = importProcessingTime;
        var options = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
        Shops = data["shops"].Deserialize<List<Shop>>(options);
        Catalog = data["products"].Deserialize<List<CatalogProduct>>(options);
    }

    public JsonObject Data { get; }
    public TimeSpan ImportProcessingTime { get; }
    public List<Shop> Shops { get; }
    public List<CatalogProduct> Catalog { get; }
    public List<Offer> Offers { get; } = [];
    public List<OfferImport> Imports { get; } = [];
    public List<Order> Orders { get; } = [];

    public T Locked<T>(Func<T> action)
    {
        lock (_lock)
            return action();
    }

    private long NextId() => ++_nextId;

    /// <summary>Every change moves the order's last update, strictly forward.</summary>
    private void Touch(Order order)
    {
        var now = DateTime.UtcNow;
        _lastChange = now > _lastChange ? now : _lastChange.AddMilliseconds(1);
        order.LastUpdatedDate = _lastChange;
    }

    private bool Exists(string list, string code) => Data[list].AsArray().Any(item => (string)item["code"] == code);

    public CatalogProduct FindProduct(string type, string value) =>
        Catalog.FirstOrDefault(p => p.References.Any(r => string.Equals(r.Type, type, StringComparison.OrdinalIgnoreCase) && r.Value == value));

    // ---- offers

    public OfferImport CreateImport(Shop shop, JsonArray lines)
    {
        var import = new OfferImport { ImportId = NextId(), ShopId = shop.ShopId, DateCreated = DateTime.UtcNow, Lines = lines };
        Imports.Add(import);
        return import;
    }

    /// <summary>WAITING until its processing time has passed, then RUNNING while each line is applied, then COMPLETE.</summary>
    public OfferImport GetImport(Shop shop, long importId)
    {
        var import = Imports.FirstOrDefault(i => i.ImportId == importId && i.ShopId == shop.ShopId)
            ?? throw new MarketplaceException(404, $"IMPORT_NOT_FOUND: import {importId} does not exist");
        // Lines are applied only when the import is read through this method after
        // ImportProcessingTime has passed, all at once within one call, so an import nobody polls
        // stays WAITING here; the real marketplace processes imports on its own without being
        // polled.
        if (import.Status == "WAITING" && DateTime.UtcNow - import.DateCreated >= ImportProcessingTime)
        {
            import.Status = "RUNNING";
            foreach (var line in import.Lines)
                ApplyOfferLine(shop, import, line.AsObject());
            import.Status = "COMPLETE";
        }

        return import;
    }

    private void Count(OfferImport import, string counter) => import.Counts[counter] = import.Counts.GetValueOrDefault(counter) + 1;

    private void ApplyOfferLine(Shop shop, OfferImport import, JsonObject line)
    {
        Count(import, "lines_read");
        var sku = (string)line["shop_sku"];
        try
        {
            var offer = Offers.FirstOrDefault(o => o.ShopSku == sku && o.ShopId == shop.ShopId);
            if (string.IsNullOrWhiteSpace(sku))
                throw new MarketplaceException(400, "The shop_sku is missing");
            if ((string)line["update_delete"] == "DELETE")
            {
                if (offer == null)
                    throw new MarketplaceException(400, $"The offer {sku} does not exist");
                Offers.Remove(offer);
                Count(import, "offer_deleted");
            }
            else
            {
                var price = (decimal?)line["price"];
                var quantity = (int?)line["quantity"];
                var state = (string)line["state_code"];
                var logisticClass = (string)line["logistic_class"];
                if (offer == null && (price is not > 0))
                    throw new MarketplaceException(400, "The price is required and must be greater than 0");
                if (price is <= 0 || quantity is < 0)
                    throw new MarketplaceException(400, "The price must be greater than 0 and the quantity not negative");
                if (state != null && !Exists("offer_states", state))
                    throw new MarketplaceException(400, $"The offer state {state} does not exist");
                if (logisticClass != null && !Exists("logistic_classes", logisticClass))
                    throw new MarketplaceException(400, $"The logistic class {logisticClass} does not exist");
                if (offer == null)
                {
                    var product = FindProduct((string)line["product_id_type"], (string)line["product_id"])
                        ?? throw new MarketplaceException(400, $"The product {line["product_id_type"]}|{line["product_id"]} is not in the catalogue");
                    offer = new Offer { OfferId = NextId(), ShopId = shop.ShopId, ShopSku = sku, Product = product, StateCode = "11" };
                    Offers.Add(offer);
                    Count(import, "offer_inserted");
                }
                else
                    Count(import, "offer_updated");

                offer.Price = price ?? offer.Price;
                offer.Quantity = quantity ?? offer.Quantity;
                offer.StateCode = state ?? offer.StateCode;
                offer.LeadtimeToShip = (int?)line["leadtime_to_ship"] ?? offer.LeadtimeToShip;
                offer.LogisticClass = logisticClass ?? offer.LogisticClass;
                offer.Description = (string)line["description"] ?? offer.Description;
                offer.ProductTaxCode = (string)line["product_tax_code"] ?? offer.ProductTaxCode;
            }

            Count(import, "lines_in_success");
        }
        catch (Exception exception) when (exception is MarketplaceException or FormatException or InvalidOperationException)
        {
            import.Errors.Add((sku, exception.Message));
            Count(import, "lines_in_error");
        }
    }

    public string ErrorReport(OfferImport import)
    {
        var csv = new StringBuilder("sku;error-message\n");
        foreach (var (sku, error) in import.Errors)
            csv.Append('"').Append(sku?.Replace("\"", "\"\"")).Append("\";\"").Append(error.Replace("\"", "\"\"")).Append("\"\n");
        return csv.ToString();
    }

    public IEnumerable<Offer> ShopOffers(Shop shop) => Offers.Where(o => o.ShopId == shop.ShopId).OrderBy(o => o.OfferId);

    public static object OfferJson(Offer offer)
    {
        var reasons = new List<string>();
        if (offer.Quantity <= 0)
            reasons.Add("ZERO_QUANTITY");
        if (offer.Price is not > 0)
            reasons.Add("NO_PRICE");
        return new
        {
            offer_id = offer.OfferId, shop_sku = offer.ShopSku, product_sku = offer.Product.ProductSku, product_title = offer.Product.ProductTitle,
            product_references = offer.Product.References.Select(r => new { reference = r.Value, reference_type = r.Type }),
            price = offer.Price, quantity = offer.Quantity, state_code = offer.StateCode, active = reasons.Count == 0, inactivity_reasons = reasons,
            leadtime_to_ship = offer.LeadtimeToShip, logistic_class = offer.LogisticClass == null ? null : new { code = offer.LogisticClass },
            description = offer.Description
        };
    }

    // ---- orders

    public Order PlaceOrder(Shop shop, JsonObject request)
    {
        var order = new Order
        {
            OrderId = $"{shop.ShopId}-{NextId()}-A", ShopId = shop.ShopId, CreatedDate = DateTime.UtcNow,
            ShippingTypeCode = (string)request["shipping_type_code"] ?? "STD",
            CustomerNotificationEmail = (string)request["customer_notification_email"] ?? $"customer{_nextId}@customers.example",
            Customer = request["customer"]?.DeepClone().AsObject() ?? new JsonObject
            {
                ["customer_id"] = $"C{_nextId}", ["firstname"] = "Jane", ["lastname"] = "Buyer", ["locale"] = "en_CA",
                ["shipping_address"] = new JsonObject { ["firstname"] = "Jane", ["lastname"] = "Buyer", ["street1"] = "1 Main Street", ["city"] = "Toronto",
                    ["zip_code"] = "M5V 2T6", ["state"] = "ON", ["country"] = "Canada", ["country_iso_code"] = "CAN", ["phone"] = "4165550100" }
            }
        };
        foreach (var line in (request["lines"] ?? new JsonArray()).AsArray())
        {
            var offer = ShopOffers(shop).FirstOrDefault(o => o.ShopSku == (string)line["offer_sku"])
                ?? throw new MarketplaceException(400, $"OFFER_NOT_FOUND: the offer {line["offer_sku"]} does not exist");
            order.Lines.Add(new OrderLine
            {
                OrderLineId = $"{order.OrderId}-{order.Lines.Count + 1}", OrderLineIndex = order.Lines.Count + 1, OrderLineState = "WAITING_ACCEPTANCE",
                Offer = offer, Quantity = (int?)line["quantity"] ?? 1, PriceUnit = (decimal?)line["price_unit"] ?? offer.Price ?? 0,
                ShippingPrice = (decimal?)line["shipping_price"] ?? 0, TaxRate = (decimal?)request["tax_rate"] ?? 13m
            });
        }

        if (order.Lines.Count == 0)
            throw new MarketplaceException(400, "ORDER_LINES_MISSING: an order needs at least one line");
        Orders.Add(order);
        Touch(order);
        return order;
    }

    public Order FindOrder(Shop shop, string orderId) =>
        Orders.FirstOrDefault(o => o.OrderId == orderId && o.ShopId == shop.ShopId)
        ?? throw new MarketplaceException(404, $"ORDER_NOT_FOUND: the order {orderId} does not exist");

    private static string Effective(OrderLine line) => line.OrderLineState == "INCIDENT_OPEN" ? line.StateBeforeIncident : line.OrderLineState;

    /// <summary>All lines refused: REFUSED; all refused or cancelled: CANCELED; else the least advanced remaining line state.</summary>
    public static string OrderState(Order order)
    {
        var states = order.Lines.Select(Effective).ToList();
        if (states.All(s => s == "REFUSED"))
            return "REFUSED";
        if (states.All(s => s is "REFUSED" or "CANCELED"))
            return "CANCELED";
        var open = states.Where(s => StateOrder.Contains(s)).ToList();
        return open.Count == 0 ? "CLOSED" : open.OrderBy(s => Array.IndexOf(StateOrder, s)).First();
    }

    private static void Require(bool condition, string message)
    {
        if (!condition)
            throw new MarketplaceException(400, message);
    }

    public void Accept(Order order, JsonArray lines)
    {
        Require(OrderState(order) == "WAITING_ACCEPTANCE", $"ORDER_INVALID_STATE: the order {order.OrderId} is {OrderState(order)}");
        var decisions = lines.Select(l => (Line: order.Lines.FirstOrDefault(x => x.OrderLineId == (string)l["id"]), Accepted: (bool?)l["accepted"] ?? false)).ToList();
        Require(decisions.All(d => d.Line?.OrderLineState == "WAITING_ACCEPTANCE"), "ORDER_LINE_INVALID: a line is unknown or not waiting for acceptance");
        var shop = Shops.First(s => s.ShopId == order.ShopId);
        Require(shop.PartialAcceptanceEnabled || decisions.All(d => d.Accepted) || decisions.All(d => !d.Accepted),
            "PARTIAL_ACCEPTANCE_NOT_ENABLED: accept or refuse every line of the order");
        foreach (var (line, accepted) in decisions)
            line.OrderLineState = accepted ? "WAITING_DEBIT_PAYMENT" : "REFUSED";
        order.AcceptanceDecisionDate = DateTime.UtcNow;
        Touch(order);
    }

    public void Debit(Order order)
    {
        Require(OrderState(order) is "WAITING_DEBIT" or "WAITING_DEBIT_PAYMENT", $"ORDER_INVALID_STATE: the order {order.OrderId} is {OrderState(order)}");
        foreach (var line in order.Lines.Where(l => l.OrderLineState is "WAITING_DEBIT" or "WAITING_DEBIT_PAYMENT"))
            line.OrderLineState = "SHIPPING";
        order.CustomerDebitedDate = DateTime.UtcNow;
        Touch(order);
    }

    public void Tracking(Order order, JsonObject request)
    {
        Require(OrderState(order) is "SHIPPING" or "SHIPPED" or "TO_COLLECT" or "RECEIVED", $"ORDER_INVALID_STATE: the order {order.OrderId} is {OrderState(order)}");
        var code = (string)request["carrier_code"];
        var carrier = Data["carriers"].AsArray().FirstOrDefault(c => (string)c["code"] == code);
        Require(code == null || carrier != null, $"CARRIER_NOT_FOUND: the carrier {code} does not exist");
        order.CarrierCode = code;
        order.Company = (string)carrier?["label"] ?? (string)request["carrier_name"];
        order.Tracking = (string)request["tracking_number"];
        order.TrackingUrl = ((string)carrier?["tracking_url"])?.Replace("{trackingId}", order.Tracking);
        Touch(order);
    }

    public void Ship(Order order)
    {
        Require(OrderState(order) == "SHIPPING", $"ORDER_INVALID_STATE: the order {order.OrderId} is {OrderState(order)}");
        var mandatory = (bool?)Data["shipping_types"].AsArray().FirstOrDefault(t => (string)t["code"] == order.ShippingTypeCode)?["mandatory_tracking"] ?? false;
        Require(!mandatory || !string.IsNullOrEmpty(order.Tracking), "TRACKING_REQUIRED: this shipping type needs a tracking number");
        foreach (var line in order.Lines.Where(l => Effective(l) == "SHIPPING"))
            line.OrderLineState = "SHIPPED";
        order.Shipped = true;
        Touch(order);
    }

    public static bool CanCancel(Order order) => OrderState(order) == "SHIPPING" && !order.Shipped;

    /// <summary>The seller's cancellation (while it can cancel) or the customer's (before shipping): every open line is cancelled.</summary>
    public void Cancel(Order order, bool bySeller)
    {
        Require(bySeller ? CanCancel(order) : Array.IndexOf(StateOrder, OrderState(order)) <= Array.IndexOf(StateOrder, "SHIPPING") && !order.Shipped,
            $"ORDER_INVALID_STATE: the order {order.OrderId} cannot be cancelled");
        foreach (var line in order.Lines.Where(l => l.OrderLineState is not ("REFUSED" or "CANCELED")))
        {
            line.QuantityCanceled = line.Quantity;
            line.OrderLineState = "CANCELED";
        }

        Touch(order);
    }

    public void Incident(Order order, bool open)
    {
        foreach (var line in order.Lines.Where(l => open ? Effective(l) is "SHIPPING" or "SHIPPED" && l.OrderLineState != "INCIDENT_OPEN" : l.OrderLineState == "INCIDENT_OPEN"))
        {
            if (open)
                line.StateBeforeIncident = line.OrderLineState;
            line.OrderLineState = open ? "INCIDENT_OPEN" : line.StateBeforeIncident;
        }

        Touch(order);
    }

    public void Refund(Order order)
    {
        Require(order.Shipped, $"ORDER_INVALID_STATE: the order {order.OrderId} has not shipped");
        foreach (var line in order.Lines.Where(l => Effective(l) is "SHIPPED" or "TO_COLLECT" or "RECEIVED" or "CLOSED"))
        {
            line.QuantityRefunded = line.Quantity;
            line.OrderLineState = "REFUNDED";
        }

        Touch(order);
    }

    public void Receive(Order order)
    {
        Require(OrderState(order) is "SHIPPED" or "TO_COLLECT", $"ORDER_INVALID_STATE: the order {order.OrderId} is {OrderState(order)}");
        foreach (var line in order.Lines.Where(l => Effective(l) is "SHIPPED" or "TO_COLLECT"))
            line.OrderLineState = "RECEIVED";
        Touch(order);
    }

    private static string Date(DateTime? date) => date?.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    public object OrderJson(Order order)
    {
        var shop = Shops.First(s => s.ShopId == order.ShopId);
        var shippingType = Data["shipping_types"].AsArray().FirstOrDefault(t => (string)t["code"] == order.ShippingTypeCode);
        // Every tax in this stub is one HST entry at the line's rate, 13 by default from
        // PlaceOrder, and commission is a fixed 10 percent of the line price, whatever the address
        // or product; real Canadian sales tax depends on the province, and the real marketplace
        // sets commission by its own configuration.
        object Tax(decimal amount, decimal rate) => new[] { new { amount = Math.Round(amount * rate / 100m, 2), rate, code = "HST" } };
        var lines = order.Lines.Select(line => new
        {
            order_line_id = line.OrderLineId, order_line_index = line.OrderLineIndex, order_line_state = line.OrderLineState,
            offer_id = line.Offer.OfferId, offer_sku = line.Offer.ShopSku, product_sku = line.Offer.Product.ProductSku,
            product_title = line.Offer.Product.ProductTitle, quantity = line.Quantity, price_unit = line.PriceUnit,
            price = line.PriceUnit * line.Quantity, taxes = Tax(line.PriceUnit * line.Quantity, line.TaxRate),
            shipping_price = line.ShippingPrice, shipping_taxes = Tax(line.ShippingPrice, line.TaxRate),
            total_commission = Math.Round(line.PriceUnit * line.Quantity * 0.1m, 2),
            cancelations = line.QuantityCanceled > 0 ? new[] { new { quantity = line.QuantityCanceled, reason_code = "CUSTOMER" } } : [],
            refunds = line.QuantityRefunded > 0 ? new[] { new { quantity = line.QuantityRefunded, reason_code = "RETURN" } } : []
        }).ToList();
        var counted = order.Lines.Where(l => l.OrderLineState is not ("REFUSED" or "CANCELED")).ToList();
        // The shipping deadline and delivery window are fixed offsets of 2, 3 and 7 days from the
        // creation date, and shipping_zone_code is always CA, whatever the shop or customer
        // address.
        return new
        {
            order_id = order.OrderId, commercial_id = order.OrderId[..^2], shop_id = order.ShopId, order_state = OrderState(order),
            created_date = Date(order.CreatedDate), last_updated_date = Date(order.LastUpdatedDate),
            acceptance_decision_date = Date(order.AcceptanceDecisionDate), customer_debited_date = Date(order.CustomerDebitedDate),
            shipping_deadline = Date(order.CreatedDate.AddDays(2)), delivery_date = new { earliest = Date(order.CreatedDate.AddDays(3)), latest = Date(order.CreatedDate.AddDays(7)) },
            shipping_type_code = order.ShippingTypeCode, shipping_type_label = (string)shippingType?["label"], shipping_zone_code = "CA",
            currency_iso_code = shop.CurrencyIsoCode, order_tax_mode = "TAX_EXCLUDED",
            total_price = counted.Sum(l => l.PriceUnit * l.Quantity + l.ShippingPrice),
            total_commission = counted.Sum(l => Math.Round(l.PriceUnit * l.Quantity * 0.1m, 2)),
            can_cancel = CanCancel(order), has_incident = order.Lines.Any(l => l.OrderLineState == "INCIDENT_OPEN"),
            customer_notification_email = order.CustomerNotificationEmail, customer = order.Customer,
            references = new { order_reference_for_customer = order.OrderId[..^2] },
            shipping_carrier_code = order.CarrierCode, shipping_company = order.Company, shipping_tracking = order.Tracking,
            shipping_tracking_url = order.TrackingUrl, order_lines = lines
        };
    }
}
