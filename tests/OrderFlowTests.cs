/*
 * Drives a marketplace order through import, acceptance, debit, shipment, receipt, cancellation
 * and clean-up. OrderAsync uploads an offer, places a customer order through the marketplace's own
 * test endpoints and imports once, which accepts or refuses lines. StoreOrderAsync then debits the
 * order and imports again, which creates the store order. Setup keeps the store, account, product
 * and marketplace order id each later step needs, and reads back the single order record and store
 * order. Steps behind the licence gate are reached by name through CallAsync.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using MelveVo.Plugin.Marketplace.BestBuy.Domain;
using MelveVo.Plugin.Marketplace.BestBuy.Services;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Events;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Orders;
using Xunit;

namespace MelveVo.Plugin.Marketplace.BestBuy.Tests;

/// <summary>The order flows behind the licence check, against the marketplace stand-in.</summary>
public class OrderFlowTests
{
    /// <summary>
    /// Owns the TestStore: disposing the setup disposes the store, so each test wraps it in using.
    /// </summary>
    private sealed class Setup(TestStore store, BestBuyAccount account, Product product) : IDisposable
    {
        public TestStore Store { get; } = store;
        public BestBuyAccount Account { get; } = account;
        public Product Product { get; } = product;
        /// <summary>
        /// Set from the marketplace's order_id once the customer order is placed;
        /// MarketplaceOrderAsync queries by it.
        /// </summary>
        public string OrderId { get; set; }
        public void Dispose() => Store.Dispose();

        /// <summary>A customer, through a stand-in-only call of the marketplace.</summary>
        public async Task<JsonObject> CustomerAsync(string path, object body = null)
        {
            using var client = new HttpClient { BaseAddress = new Uri(Store.MarketplaceUrl) };
            // The Authorization value is added without header validation, and any non-success
            // status makes this method throw.
            client.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", "stand-in-key");
            // A null body is posted as an empty JSON object.
            var response = await client.PostAsJsonAsync(path, body ?? new { });
            response.EnsureSuccessStatusCode();
            return (await response.Content.ReadFromJsonAsync<JsonNode>()).AsObject();
        }

        public async Task<JsonObject> MarketplaceOrderAsync()
        {
            var orders = await Store.Get<BestBuyHttpClient>().GetOrdersAsync(Account, orderIds: [OrderId]);
            // Reads the raw response body and takes the first entry of its orders array.
            return JsonNode.Parse(orders.Body)["orders"][0].AsObject();
        }

        public Task ImportAsync() => Store.CallAsync<object>("ImportAccountOrdersAsync", Account, new BestBuyRunResult());

        /// <summary>
        /// Holds only while exactly one order record exists.
        /// </summary>
        public BestBuyOrder Record() => Store.Get<IRepository<BestBuyOrder>>().Table.Single();

        public Order StoreOrder() => Store.Get<IRepository<Order>>().Table.Single();
    }

    /// <summary>An active offer on the marketplace and a customer order of it, imported and accepted.</summary>
    private static async Task<Setup> OrderAsync(params int[] quantities)
    {
        var (store, account, product) = await OfferFlowTests.SetUpAsync();
        // RefuseWhenOutOfStock makes the import refuse a line asking for more than the stock of 8,
        // as the first test relies on.
        account.RefuseWhenOutOfStock = true;
        await store.Get<BestBuyAccountService>().UpdateAccountAsync(account);
        await OfferFlowTests.UploadAsync(store, account, product);
        var setup = new Setup(store, account, product);
        // Each quantity becomes one order line for the reference NOP-HP-1 that the upload created.
        var order = await setup.CustomerAsync("/stand-in/orders", new { lines = quantities.Select(q => new { offer_sku = "NOP-HP-1", quantity = q }) });
        setup.OrderId = (string)order["order_id"];
        // This first import only accepts or refuses lines; no store order exists yet.
        await setup.ImportAsync();
        return setup;
    }

    /// <summary>The order debited and imported: the store order exists.</summary>
    private static async Task<Setup> StoreOrderAsync()
    {
        var setup = await OrderAsync(2);
        // Once the marketplace order is debited, the second import creates the store order.
        await setup.CustomerAsync($"/stand-in/orders/{setup.OrderId}/debit");
        await setup.ImportAsync();
        return setup;
    }

    [Fact]
    public async Task Accepts_the_order_and_refuses_a_line_short_of_stock()
    {
        using var setup = await OrderAsync(1, 20);

        var lines = (await setup.MarketplaceOrderAsync())["order_lines"].AsArray();

        // With stock 8 the line for 1 is accepted and waits for debit while the line for 20 is
        // refused; OrderId 0 means no store order was made.
        Assert.Equal(["WAITING_DEBIT_PAYMENT", "REFUSED"], lines.Select(l => (string)l["order_line_state"]));
        Assert.Equal(0, setup.Record().OrderId);
    }

    [Fact]
    public async Task Debit_creates_the_store_order_with_items_totals_and_stock()
    {
        using var setup = await StoreOrderAsync();

        var order = setup.StoreOrder();
        var item = Assert.Single(await setup.Store.Get<IOrderService>().GetOrderItemsAsync(order.Id));
        Assert.Equal((OrderStatus.Processing, ShippingStatus.NotYetShipped, BestBuyOrderImportStatus.Imported), (order.OrderStatus, order.ShippingStatus, setup.Record().ImportStatus));
        // 2 x 30.14 CAD, with 13% tax, in the store's USD at 1.37
        Assert.Equal((2, 44m, 49.72m), (item.Quantity, Math.Round(item.PriceExclTax, 2), Math.Round(order.OrderTotal, 2)));
        // The stock of 8 minus the 2 ordered leaves 6.
        Assert.Equal(6, (await setup.Store.Get<IProductService>().GetProductByIdAsync(setup.Product.Id)).StockQuantity);
        // The imported order has a stored billing address, and the admin order page shows the
        // plugin panel with the marketplace order id.
        Assert.NotNull(await setup.Store.Get<IRepository<Address>>().GetByIdAsync(order.BillingAddressId));
        var page = await (await setup.Store.StartAsync()).GetStringAsync($"/Admin/Order/{order.Id}");
        Assert.Contains("bestbuy-order-panel", page);
        Assert.Contains(setup.OrderId, page);
    }

    /// <summary>
    /// Records a shipment of the single order item and raises ShipmentSentEvent, then sends it
    /// through SendOrderShipmentAsync; the quantity defaults to the whole item, and a smaller one
    /// makes a partial shipment.
    /// </summary>
    private static async Task<Shipment> ShipAsync(Setup setup, string trackingNumber, int? quantity = null)
    {
        var shipment = await setup.Store.InsertAsync(new Shipment { OrderId = setup.StoreOrder().Id, TrackingNumber = trackingNumber, ShippedDateUtc = DateTime.UtcNow });
        var item = (await setup.Store.Get<IOrderService>().GetOrderItemsAsync(shipment.OrderId)).Single();
        await setup.Store.InsertAsync(new ShipmentItem { ShipmentId = shipment.Id, OrderItemId = item.Id, Quantity = quantity ?? item.Quantity });
        await setup.Store.Get<IEventPublisher>().PublishAsync(new ShipmentSentEvent(shipment));
        await setup.Store.CallAsync<object>("SendOrderShipmentAsync", setup.Account, setup.Record());
        return shipment;
    }

    [Fact]
    public async Task A_shipment_is_confirmed_with_its_tracking_and_a_late_number_waits_for_the_licence()
    {
        using var setup = await StoreOrderAsync();

        var shipment = await ShipAsync(setup, "TRACK-1");
        // Read before the tracking number changes, so it shows what the first confirmation sent.
        var shipped = await setup.MarketplaceOrderAsync();
        shipment.TrackingNumber = "TRACK-2";
        await setup.Store.Get<IRepository<Shipment>>().UpdateAsync(shipment);
        // Only the event is raised here; the marketplace is read again below to show TRACK-2 never
        // arrived.
        await setup.Store.Get<IEventPublisher>().PublishAsync(new ShipmentTrackingNumberSetEvent(shipment));

        Assert.Equal(("SHIPPED", "TRACK-1", "CPCL"), ((string)shipped["order_state"], (string)shipped["shipping_tracking"], (string)shipped["shipping_carrier_code"]));
        Assert.Equal(BestBuyShipmentStatus.Sent, setup.Record().ShipmentStatus);
        // the late tracking number is sent only behind its own licence check, which the refusing licence server holds shut
        Assert.Equal("TRACK-1", (string)(await setup.MarketplaceOrderAsync())["shipping_tracking"]);
    }

    [Fact]
    public async Task A_last_shipment_without_tracking_sends_the_number_of_an_earlier_one()
    {
        using var setup = await StoreOrderAsync();

        // Two shipments of one unit cover the 2 ordered; the last has no tracking number, so the
        // shipped order carries TRACK-1 from the first.
        await ShipAsync(setup, "TRACK-1", 1);
        await ShipAsync(setup, null, 1);

        var shipped = await setup.MarketplaceOrderAsync();
        Assert.Equal(("SHIPPED", "TRACK-1"), ((string)shipped["order_state"], (string)shipped["shipping_tracking"]));
    }

    [Fact]
    public async Task A_received_marketplace_order_completes_the_store_order()
    {
        using var setup = await StoreOrderAsync();
        await ShipAsync(setup, "TRACK-1");

        // The customer marks the shipped order received, and the next import must complete the
        // store order and keep it Shipped.
        await setup.CustomerAsync($"/stand-in/orders/{setup.OrderId}/receive");
        await setup.ImportAsync();

        Assert.Equal((OrderStatus.Complete, ShippingStatus.Shipped), (setup.StoreOrder().OrderStatus, setup.StoreOrder().ShippingStatus));
    }

    [Fact]
    public async Task A_marketplace_cancellation_cancels_the_store_order()
    {
        using var setup = await StoreOrderAsync();

        await setup.CustomerAsync($"/stand-in/orders/{setup.OrderId}/cancel");
        // The cancellation import gives back the 2 units taken at import, so stock returns from 6
        // to 8.
        await setup.ImportAsync();

        Assert.Equal(OrderStatus.Cancelled, setup.StoreOrder().OrderStatus);
        Assert.Equal(8, (await setup.Store.Get<IProductService>().GetProductByIdAsync(setup.Product.Id)).StockQuantity);
    }

    [Fact]
    public async Task A_store_cancellation_reaches_the_marketplace_cancellation_which_waits_for_the_licence()
    {
        using var setup = await StoreOrderAsync();
        // CanCancel is checked first so the cancellation below is one the record allows.
        Assert.True(setup.Record().CanCancel);

        await setup.Store.Get<IOrderProcessingService>().CancelOrderAsync(setup.StoreOrder(), true);

        // the cancellation on the marketplace runs behind its own licence check, which the refusing licence server holds shut
        var notes = setup.Store.Get<IRepository<OrderNote>>().Table.Select(n => n.Note).ToList();
        Assert.Contains(notes, note => note.Contains("cancellation was skipped") && note.Contains("licence"));
        Assert.Equal("SHIPPING", (string)(await setup.MarketplaceOrderAsync())["order_state"]);
    }

    [Fact]
    public async Task Personal_data_of_finished_orders_is_removed_and_old_logs_are_deleted()
    {
        using var setup = await StoreOrderAsync();
        var order = setup.StoreOrder();
        order.OrderStatus = OrderStatus.Complete;
        await setup.Store.Get<IOrderService>().UpdateOrderAsync(order);
        var record = setup.Record();
        // A Complete store order whose record was last seen 40 days ago should lose its personal
        // data, and a log 31 days old should be deleted, while newer logs must remain.
        record.LastSeenOnUtc = DateTime.UtcNow.AddDays(-40);
        await setup.Store.Get<BestBuyOrderService>().UpdateAsync(record);
        var logs = setup.Store.Get<IRepository<BestBuyLog>>();
        await logs.InsertAsync(new BestBuyLog { Message = "old", CreatedOnUtc = DateTime.UtcNow.AddDays(-31) });

        await setup.Store.Get<BestBuyManager>().DeletePersonalDataAsync();
        await setup.Store.Get<BestBuyManager>().DeleteOldLogRecordsAsync();

        Assert.NotNull(setup.Record().PiiDeletedOnUtc);
        // The billing address is kept, with its personal fields overwritten by PiiRemovedText.
        Assert.Equal(BestBuyDefaults.PiiRemovedText, (await setup.Store.Get<IRepository<Address>>().GetByIdAsync(order.BillingAddressId)).FirstName);
        Assert.DoesNotContain(logs.Table.ToList(), log => log.Message == "old");
        Assert.NotEmpty(logs.Table.ToList());
    }

    [Fact]
    public async Task Retry_import_forgets_a_skipped_order_so_the_next_import_takes_it_again()
    {
        using var setup = await OrderAsync(1);
        var record = setup.Record();
        // With the record Skipped, RetryImportAsync counts 1 and deletes the record, so the next
        // import takes the order as new and accepts it.
        record.ImportStatus = BestBuyOrderImportStatus.Skipped;
        await setup.Store.Get<BestBuyOrderService>().UpdateAsync(record);

        Assert.Equal(1, await setup.Store.Get<BestBuyManager>().RetryImportAsync([record.Id]));
        Assert.Empty(setup.Store.Get<IRepository<BestBuyOrder>>().Table.ToList());
        await setup.ImportAsync();
        Assert.Equal(BestBuyOrderImportStatus.Accepted, setup.Record().ImportStatus);
    }
}
