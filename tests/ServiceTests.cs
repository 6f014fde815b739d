/*
 * Exercises the plug-in's services directly against the test database. Rows are inserted in chosen
 * states, and each selection query must return exactly the matching ids in the asserted order. It
 * also checks that the log mode setting decides which entries are stored. Finally, it checks that
 * BestBuyHttpClient.ParseError splits an error body into a code and a readable message.
 */
using MelveVo.Plugin.Marketplace.BestBuy.Domain;
using MelveVo.Plugin.Marketplace.BestBuy.Services;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Orders;
using Nop.Data;
using Nop.Services.Configuration;
using Xunit;

namespace MelveVo.Plugin.Marketplace.BestBuy.Tests;

public class ServiceTests
{
    /// <summary>
    /// Static counter that gives each built offer its own Reference and Gtin. It keeps counting
    /// across tests in the class.
    /// </summary>
    private static int _next;

    /// <summary>
    /// AccountId is fixed at 1 to match the account id each query is given; no account row is
    /// needed for that. Passing sku: null builds an offer without a product SKU.
    /// </summary>
    private static BestBuyOffer Offer(int productId, BestBuyOfferStatus status, string sku = "SKU", long? importId = null) => new()
    {
        AccountId = 1, ProductId = productId, Reference = "R" + ++_next, Gtin = "0000000000" + _next, ProductSku = sku,
        Status = status, ImportId = importId, CreatedOnUtc = DateTime.UtcNow, UpdatedOnUtc = DateTime.UtcNow
    };

    [Fact]
    public async Task Offer_queries_pick_upload_retry_change_status_check_and_price_stock_offers()
    {
        using var store = new TestStore();
        var product = await store.InsertAsync(new Product { Name = "P", UpdatedOnUtc = DateTime.UtcNow });
        var pending = await store.InsertAsync(Offer(product.Id, BestBuyOfferStatus.Pending));
        var noSku = await store.InsertAsync(Offer(product.Id, BestBuyOfferStatus.Pending, sku: null));
        var retryDue = Offer(product.Id, BestBuyOfferStatus.Error);
        retryDue.NextAttemptOnUtc = DateTime.UtcNow.AddMinutes(-1);
        await store.InsertAsync(retryDue);
        var retryLater = Offer(product.Id, BestBuyOfferStatus.Error);
        retryLater.NextAttemptOnUtc = DateTime.UtcNow.AddHours(1);
        await store.InsertAsync(retryLater);
        var active = Offer(product.Id, BestBuyOfferStatus.Active);
        active.SubmittedOnUtc = DateTime.UtcNow.AddDays(-1);
        active.LastStatusCheckUtc = DateTime.UtcNow.AddDays(-2);
        await store.InsertAsync(active);
        var submitted = await store.InsertAsync(Offer(product.Id, BestBuyOfferStatus.Submitted));
        var importing = await store.InsertAsync(Offer(product.Id, BestBuyOfferStatus.Inactive, importId: 7));
        var offers = store.Get<BestBuyOfferService>();

        // Upload selects the Pending offer with a SKU and the Error offer whose NextAttemptOnUtc
        // is already past. It skips retryLater, due in an hour, and the Pending offer without a
        // SKU.
        Assert.Equal([pending.Id, retryDue.Id], (await offers.GetOffersToUploadAsync(1, DateTime.UtcNow, 10)).Select(o => o.Id));
        // The Pending offer without a SKU is returned by the catalog check instead.
        Assert.Equal([noSku.Id], (await offers.GetOffersForCatalogCheckAsync(1, DateTime.UtcNow, 10)).Select(o => o.Id));
        // active is the only row with a SubmittedOnUtc, set a day before the product's
        // UpdatedOnUtc, and it alone is expected back as changed.
        Assert.Equal([active.Id], (await offers.GetChangedOffersAsync(1, 10)).Select(o => o.Id));
        // With the cutoff at one day ago, submitted (never checked) and active (checked two days
        // ago) are both due. submitted comes first even though active was inserted earlier, so
        // this result is not in id order.
        Assert.Equal([submitted.Id, active.Id], (await offers.GetOffersToVerifyAsync(1, DateTime.UtcNow.AddDays(-1), 10)).Select(o => o.Id));
        Assert.Equal([active.Id], (await offers.GetPriceStockOffersAsync(1, 0, 10)).Select(o => o.Id));
        // The Inactive offer carries the only ImportId, which is 7.
        Assert.Equal([7L], await offers.GetPendingImportIdsAsync(1, 10));
        // The Active offer and the Inactive offer holding an import are expected as present on the
        // marketplace. The Pending, Error and Submitted offers are not.
        Assert.Equal([active.Id, importing.Id], (await offers.GetOffersOnBestBuyAsync(1)).Select(o => o.Id));
    }

    [Fact]
    public async Task Order_service_picks_orders_for_shipment_reconciliation_and_pii_cleanup()
    {
        using var store = new TestStore();
        var complete = await store.InsertAsync(new Order { OrderStatus = OrderStatus.Complete, CreatedOnUtc = DateTime.UtcNow });
        var open = await store.InsertAsync(new Order { OrderStatus = OrderStatus.Processing, CreatedOnUtc = DateTime.UtcNow });
        var old = DateTime.UtcNow.AddDays(-40);
        // Every record was last seen, created and updated 40 days ago, which is older than the
        // 30-day cutoff used for the cleanup query below.
        BestBuyOrder Record(string id, int orderId, BestBuyOrderImportStatus import, BestBuyShipmentStatus shipment) => new()
        {
            AccountId = 1, BestBuyOrderId = id, OrderId = orderId, ImportStatus = import, ShipmentStatus = shipment,
            LastSeenOnUtc = old, CreatedOnUtc = old, UpdatedOnUtc = old
        };
        var queued = await store.InsertAsync(Record("A", open.Id, BestBuyOrderImportStatus.Imported, BestBuyShipmentStatus.Pending));
        var sent = await store.InsertAsync(Record("B", complete.Id, BestBuyOrderImportStatus.Imported, BestBuyShipmentStatus.Sent));
        // An OrderId of 0 means this record has no host order.
        var accepted = await store.InsertAsync(Record("C", 0, BestBuyOrderImportStatus.Accepted, BestBuyShipmentStatus.None));
        var orders = store.Get<BestBuyOrderService>();

        // Only the imported record whose shipment is still Pending and whose host order is
        // Processing is picked for shipment.
        Assert.Equal([queued.Id], (await orders.GetOrdersForShipmentAsync(1, DateTime.UtcNow, 10)).Select(o => o.Id));
        // The ids are sorted before comparing because this query's result order is not what is
        // being checked. The Sent record is left out.
        Assert.Equal([queued.Id, accepted.Id], (await orders.GetOrdersToReconcileAsync(1, DateTime.UtcNow, 10)).Select(o => o.Id).Order());
        // Of the three records older than the cutoff, only the one with a Sent shipment and a
        // Complete host order is picked for personal-data cleanup.
        Assert.Equal([sent.Id], (await orders.GetOrdersForPiiCleanupAsync(DateTime.UtcNow.AddDays(-30), 10)).Select(o => o.Id));
    }

    [Fact]
    public async Task Log_mode_decides_which_entries_are_stored()
    {
        using var store = new TestStore();
        // The setting is saved before the first LogAsync call, so the log service applies
        // WarningsAndErrors from the first entry.
        await store.Get<ISettingService>().SaveSettingAsync(new BestBuyMarketplaceSettings { LogMode = IntegrationLogMode.WarningsAndErrors });
        var logs = store.Get<BestBuyLogService>();

        await logs.LogAsync(null, BestBuyLogType.Offer, BestBuyLogLevel.Information, "info");
        await logs.LogAsync(null, BestBuyLogType.Offer, BestBuyLogLevel.Warning, "warning");
        await logs.LogAsync(null, BestBuyLogType.Offer, BestBuyLogLevel.Error, "error");

        // The Information entry is dropped. Ordering by Id shows the two kept entries in the order
        // they were written.
        Assert.Equal(["warning", "error"], store.Get<IRepository<BestBuyLog>>().Table.OrderBy(l => l.Id).Select(l => l.Message).ToList());
    }

    [Fact]
    public void ParseError_takes_the_marketplace_code_out_of_an_error_body()
    {
        // ParseError is static and is called without a host. The body's top-level message becomes
        // the code, and each field error is rendered as "field: message".
        var (message, code) = BestBuyHttpClient.ParseError(400,
            "{\"message\":\"PARTIAL_ACCEPTANCE_NOT_ENABLED\",\"errors\":[{\"field\":\"order_lines\",\"message\":\"all lines must be accepted\"}]}");

        Assert.Equal("PARTIAL_ACCEPTANCE_NOT_ENABLED", code);
        Assert.Contains("order_lines: all lines must be accepted", message);
    }
}
