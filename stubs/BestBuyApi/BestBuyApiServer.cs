// Stand-in for the Best Buy marketplace seller API: the seller calls the plug-in makes (checked API key and shop),
// and stand-in-only calls under /stand-in/ for what a customer or the marketplace does.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BestBuyApi;

public static class BestBuyApiServer
{
    public static WebApplication Create(WebApplicationOptions options, Action<WebApplicationBuilder> configure = null)
    {
        var builder = WebApplication.CreateBuilder(options);
        builder.WebHost.UseUrls(builder.Configuration["Urls"] ?? "http://127.0.0.1:5095");
        configure?.Invoke(builder);
        builder.Services.ConfigureHttpJsonOptions(json => json.SerializerOptions.DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull);
        // The marketplace state comes from marketplace-data.json beside the binary and is kept
        // only in memory, so each restart begins again from that file and loses all offers,
        // imports and orders, while the real marketplace keeps its data.
        var dataFile = Path.Combine(AppContext.BaseDirectory, "marketplace-data.json");
        var marketplace = new Marketplace(JsonNode.Parse(File.ReadAllText(dataFile)).AsObject(),
            TimeSpan.FromSeconds(builder.Configuration.GetValue("ImportProcessingSeconds", 0)));
        builder.Services.AddSingleton(marketplace);
        var app = builder.Build();

        // errors in the shape the seller API answers: {"status", "message": "CODE: text"}
        app.Use(async (context, next) =>
        {
            try
            {
                await next();
            }
            catch (Exception exception) when (exception is MarketplaceException or JsonException or FormatException or InvalidOperationException)
            {
                var status = (exception as MarketplaceException)?.Status ?? 400;
                app.Logger.LogWarning("{Method} {Path}: {Status} {Message}", context.Request.Method, context.Request.Path, status, exception.Message);
                context.Response.StatusCode = status;
                await context.Response.WriteAsJsonAsync(new { status, message = exception.Message });
            }
        });

        // the shop of the API key; the "shop" parameter, when sent, must be that shop
        Shop Shop(HttpContext context)
        {
            var key = context.Request.Headers.Authorization.ToString().Trim();
            var shop = marketplace.Shops.FirstOrDefault(s => s.ApiKey == key)
                ?? throw new MarketplaceException(401, "UNAUTHORIZED: the API key is not valid");
            var shopParameter = context.Request.Query["shop"].ToString();
            if (shopParameter.Length > 0 && shopParameter != shop.ShopId.ToString(CultureInfo.InvariantCulture))
                throw new MarketplaceException(401, "UNAUTHORIZED: the shop does not belong to the API key");
            return shop;
        }

        async Task<JsonObject> Body(HttpContext context) =>
            context.Request.ContentLength is > 0 or null && context.Request.HasJsonContentType()
                ? (await JsonNode.ParseAsync(context.Request.Body))?.AsObject() ?? new JsonObject() : new JsonObject();

        // Every handler runs its work under the one lock in Marketplace, so this stub serves
        // requests one at a time, which the real seller API does not.
        T Run<T>(Func<T> action) => marketplace.Locked(action);

        // The version endpoint always answers the same fixed string in this stub, whatever the
        // real API would report.
        app.MapGet("/version", () => new { version = "3.210.0-stand-in" });
        app.MapGet("/v1/account", (HttpContext c) => Run(() =>
        {
            var shop = Shop(c);
            return Results.Json(new { shop_id = shop.ShopId, shop_name = shop.ShopName, shop_state = shop.ShopState,
                currency_iso_code = shop.CurrencyIsoCode, offers_count = marketplace.ShopOffers(shop).Count() });
        }));
        app.MapGet("/v1/platform_configuration", (HttpContext c) => Run(() => { Shop(c); return Results.Json(marketplace.Data["platform_configuration"]); }));
        app.MapGet("/v1/shipping/carriers", (HttpContext c) => Run(() => { Shop(c); return Results.Json(new { carriers = marketplace.Data["carriers"] }); }));
        app.MapGet("/v1/platform_configuration/logistic_classes", (HttpContext c) => Run(() => { Shop(c); return Results.Json(new { logistic_classes = marketplace.Data["logistic_classes"] }); }));
        app.MapGet("/v1/platform_configuration/shipping_types", (HttpContext c) => Run(() => { Shop(c); return Results.Json(new { shipping_types = marketplace.Data["shipping_types"] }); }));
        app.MapGet("/v1/offer_states", (HttpContext c) => Run(() => { Shop(c); return Results.Json(new { offer_states = marketplace.Data["offer_states"] }); }));

        app.MapGet("/v1/products", (HttpContext c) => Run(() =>
        {
            Shop(c);
            var products = c.Request.Query["id_product"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(token => token.Split('|', 2)).Where(parts => parts.Length == 2)
                .Select(parts => (Type: parts[0], Value: parts[1], Product: marketplace.FindProduct(parts[0], parts[1])))
                .Where(match => match.Product != null)
                .Select(match => new
                {
                    product_id = match.Value, product_id_type = match.Type, product_sku = match.Product.ProductSku, product_title = match.Product.ProductTitle,
                    gtin = new[] { "EAN", "UPC", "GTIN", "ISBN" }.Contains(match.Type.ToUpperInvariant()) ? match.Value
                        : match.Product.References.FirstOrDefault(r => r.Type == "EAN")?.Value
                }).ToList();
            return Results.Json(new { products, total_count = products.Count });
        }));

        app.MapPost("/v1/offers", async (HttpContext c) =>
        {
            var body = await Body(c);
            return Run(() =>
            {
                var shop = Shop(c);
                var lines = body["offers"]?.AsArray();
                if (lines == null || lines.Count == 0)
                    throw new MarketplaceException(400, "OFFERS_MISSING: the import holds no offer");
                return Results.Json(new { import_id = marketplace.CreateImport(shop, lines.DeepClone().AsArray()).ImportId });
            });
        });
        app.MapGet("/v1/offers/imports/{importId:long}", (HttpContext c, long importId) => Run(() =>
        {
            var import = marketplace.GetImport(Shop(c), importId);
            var counts = import.Counts;
            return Results.Json(new
            {
                import_id = import.ImportId, status = import.Status, date_created = import.DateCreated,
                lines_read = counts.GetValueOrDefault("lines_read"), lines_in_success = counts.GetValueOrDefault("lines_in_success"),
                lines_in_error = counts.GetValueOrDefault("lines_in_error"), lines_in_pending = import.Status == "COMPLETE" ? 0 : import.Lines.Count,
                offer_inserted = counts.GetValueOrDefault("offer_inserted"), offer_updated = counts.GetValueOrDefault("offer_updated"),
                offer_deleted = counts.GetValueOrDefault("offer_deleted"), has_error_report = import.Errors.Count > 0
            });
        }));
        app.MapGet("/v1/offers/imports/{importId:long}/error_report", (HttpContext c, long importId) => Run(() =>
        {
            var import = marketplace.GetImport(Shop(c), importId);
            if (import.Errors.Count == 0)
                throw new MarketplaceException(404, "ERROR_REPORT_NOT_FOUND: the import has no error report");
            return Results.Text(marketplace.ErrorReport(import), "text/csv; charset=utf-8");
        }));
        app.MapGet("/v1/offers", (HttpContext c, string offer_sku, int? max, int? offset) => Run(() =>
        {
            var offers = marketplace.ShopOffers(Shop(c)).Where(o => string.IsNullOrEmpty(offer_sku) || o.ShopSku == offer_sku).ToList();
            return Results.Json(new
            {
                offers = offers.Skip(Math.Max(0, offset ?? 0)).Take(Math.Clamp(max ?? 10, 1, 100)).Select(Marketplace.OfferJson),
                total_count = offers.Count
            });
        }));

        app.MapGet("/v1/orders", (HttpContext c, string start_update_date, string order_ids, int? max, int? offset) => Run(() =>
        {
            var shop = Shop(c);
            var start = string.IsNullOrEmpty(start_update_date) ? DateTime.MinValue
                : DateTime.Parse(start_update_date, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
            var ids = order_ids?.Split(',', StringSplitOptions.RemoveEmptyEntries);
            var orders = marketplace.Orders.Where(o => o.ShopId == shop.ShopId && o.LastUpdatedDate >= start && (ids == null || ids.Contains(o.OrderId)))
                .OrderBy(o => o.LastUpdatedDate).ThenBy(o => o.OrderId, StringComparer.Ordinal).ToList();
            return Results.Json(new
            {
                orders = orders.Skip(Math.Max(0, offset ?? 0)).Take(Math.Clamp(max ?? 10, 1, 100)).Select(marketplace.OrderJson).ToList(),
                total_count = orders.Count
            });
        }));
        app.MapPut("/v1/orders/{orderId}/accept", async (HttpContext c, string orderId) =>
        {
            var body = await Body(c);
            return Run(() => { marketplace.Accept(marketplace.FindOrder(Shop(c), orderId), body["order_lines"]?.AsArray() ?? []); return Results.NoContent(); });
        });
        app.MapPut("/v1/orders/{orderId}/tracking", async (HttpContext c, string orderId) =>
        {
            var body = await Body(c);
            return Run(() => { marketplace.Tracking(marketplace.FindOrder(Shop(c), orderId), body); return Results.NoContent(); });
        });
        app.MapPut("/v1/orders/{orderId}/ship", (HttpContext c, string orderId) =>
            Run(() => { marketplace.Ship(marketplace.FindOrder(Shop(c), orderId)); return Results.NoContent(); }));
        app.MapPut("/v1/orders/{orderId}/cancel", (HttpContext c, string orderId) =>
            Run(() => { marketplace.Cancel(marketplace.FindOrder(Shop(c), orderId), true); return Results.NoContent(); }));

        // stand-in-only: what the marketplace's catalogue team and customers do
        app.MapPost("/stand-in/products", async (HttpContext c) =>
        {
            var product = JsonSerializer.Deserialize<CatalogProduct>(await new StreamReader(c.Request.Body).ReadToEndAsync(),
                new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower });
            return Run(() => { marketplace.Catalog.Add(product); return Results.Json(new { product_sku = product.ProductSku }); });
        });
        app.MapPost("/stand-in/orders", async (HttpContext c) =>
        {
            var body = await Body(c);
            return Run(() => Results.Json(marketplace.OrderJson(marketplace.PlaceOrder(Shop(c), body))));
        });
        foreach (var (action, apply) in new (string, Action<Order>)[]
                 {
                     ("debit", marketplace.Debit), ("cancel", order => marketplace.Cancel(order, false)), ("incident", order => marketplace.Incident(order, true)),
                     ("incident-close", order => marketplace.Incident(order, false)), ("refund", marketplace.Refund), ("receive", marketplace.Receive)
                 })
            app.MapPost($"/stand-in/orders/{{orderId}}/{action}", (HttpContext c, string orderId) => Run(() =>
            {
                var order = marketplace.FindOrder(Shop(c), orderId);
                apply(order);
                return Results.Json(marketplace.OrderJson(order));
            }));

        return app;
    }
}
