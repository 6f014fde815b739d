/*
 * Drives the admin screens over HTTP against the started host. Forms are posted as URL-encoded
 * fields, and grid endpoints are read back as JSON. Results are checked through the services the
 * container builds. Each test creates its own TestStore, so settings, accounts, logs and orders
 * all start from the freshly installed state.
 */
using System.Net;
using System.Text.Json;
using MelveVo.Plugin.Marketplace.BestBuy.Domain;
using MelveVo.Plugin.Marketplace.BestBuy.Services;
using Nop.Services.Configuration;
using Xunit;

namespace MelveVo.Plugin.Marketplace.BestBuy.Tests;

/// <summary>The admin screens' jobs, through the started host's controllers.</summary>
public class ScreenTests
{
    /// <summary>
    /// Builds a URL-encoded body from key/value tuples in the given order, keeping any repeated
    /// keys.
    /// </summary>
    private static FormUrlEncodedContent Form(params (string Key, string Value)[] fields) =>
        new(fields.Select(f => new KeyValuePair<string, string>(f.Key, f.Value)));

    private static async Task<JsonElement[]> GridAsync(HttpClient client, string url, params (string, string)[] filters)
    {
        // Paging fields are appended after the filters, asking for the first page of 50 rows. The
        // status code is not checked, so a non-JSON reply fails at parsing instead. Each element
        // of the Data array is one grid row.
        var response = await client.PostAsync(url, Form(filters.Append(("Page", "1")).Append(("PageSize", "50")).ToArray()));
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetProperty("Data").EnumerateArray().ToArray();
    }

    [Fact]
    public async Task Configure_saves_valid_settings_and_shows_the_validator_message()
    {
        using var store = new TestStore();
        var client = await store.StartAsync();
        (string, string)[] fields = [("save", ""), ("SerialNumber", "SN-1"), ("LogModeId", "10"), ("LogRetentionDays", "7"), ("PiiRetentionDays", "60"),
            ("MaxAttempts", "3"), ("OffersPerRun", "50"), ("PriceStockPerRun", "100")];

        await client.PostAsync("/Admin/BestBuyMarketplace/Configure", Form(fields));
        // Reposts every field except the last, with PriceStockPerRun set to 0, which is outside 1
        // to 10000. The page is rendered again with the validator message, and the settings stored
        // by the first post stay in place, as the PriceStockPerRun of 100 asserted below shows.
        var invalid = await (await client.PostAsync("/Admin/BestBuyMarketplace/Configure", Form([.. fields[..^1], ("PriceStockPerRun", "0")]))).Content.ReadAsStringAsync();

        var settings = await store.Get<ISettingService>().LoadSettingAsync<BestBuyMarketplaceSettings>();
        // LogModeId 10 from the form is expected to bind to IntegrationLogMode.WarningsAndErrors.
        Assert.Equal(("SN-1", IntegrationLogMode.WarningsAndErrors, 7, 60, 100), (settings.SerialNumber, settings.LogMode, settings.LogRetentionDays, settings.PiiRetentionDays, settings.PriceStockPerRun));
        Assert.Contains("Price and stock updates per run must be between 1 and 10000.", invalid);
    }

    [Fact]
    public async Task Account_create_with_save_test_stores_the_shop_data()
    {
        using var store = new TestStore();
        var url = store.StartMarketplace();
        var client = await store.StartAsync();

        // The save-test button makes the controller contact the local marketplace server at url
        // before storing. This is why ShopId, ShopName and CurrencyCode, none of which were
        // posted, are filled in on the saved account.
        var response = await client.PostAsync("/Admin/BestBuyAccount/Create", Form(("save-test", ""), ("Name", "Canada"), ("Active", "true"),
            ("StoreId", "1"), ("MarketplaceId", "0"), ("ApiKey", "stand-in-key"), ("CustomApiUrl", url), ("ProductIdType", "EAN"),
            ("VirtualCustomerEmail", "orders@example.test"), ("DefaultCarrierCode", "CPCL")));
        // A post without Name must fail validation and render the form again, storing nothing. The
        // Assert.Single below depends on this.
        var empty = await (await client.PostAsync("/Admin/BestBuyAccount/Create", Form(("save", ""), ("StoreId", "1"), ("ApiKey", "k")))).Content.ReadAsStringAsync();

        // The client built by StartAsync does not follow redirects, so the redirect status and its
        // Location header can be checked directly.
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        var account = Assert.Single(await store.Get<BestBuyAccountService>().GetAllAccountsAsync());
        Assert.Equal($"/Admin/BestBuyAccount/Edit/{account.Id}", response.Headers.Location.OriginalString);
        Assert.Equal(("2001", "Example store", "CAD"), (account.ShopId, account.ShopName, account.CurrencyCode));
        Assert.Contains("Enter the account name.", empty);
    }

    [Fact]
    public async Task Log_list_filters_by_level_and_text()
    {
        using var store = new TestStore();
        var logs = store.Get<BestBuyLogService>();
        // Only this entry carries a SKU, and its message does not contain SKU-1. A match on the
        // SearchText filter therefore shows that the text search covers the SKU field as well as
        // the message.
        await logs.LogAsync(null, BestBuyLogType.Offer, BestBuyLogLevel.Warning, "offer warning", sku: "SKU-1");
        await logs.LogAsync(null, BestBuyLogType.Shipment, BestBuyLogLevel.Error, "shipment error");
        var client = await store.StartAsync();

        // Grid filters take the enum's integer value as a string.
        var errors = await GridAsync(client, "/Admin/BestBuyLog/LogList", ("LogLevelId", ((int)BestBuyLogLevel.Error).ToString()));
        var bySku = await GridAsync(client, "/Admin/BestBuyLog/LogList", ("SearchText", "SKU-1"));

        Assert.Equal("shipment error", Assert.Single(errors).GetProperty("Message").GetString());
        Assert.Equal("offer warning", Assert.Single(bySku).GetProperty("Message").GetString());
    }

    [Fact]
    public async Task Order_list_filters_by_import_status_and_marketplace_order()
    {
        using var store = new TestStore();
        var account = await store.CreateAccountAsync();
        var orders = store.Get<BestBuyOrderService>();
        // Rows are inserted directly in known import states rather than imported, so only the grid
        // filters decide what comes back.
        foreach (var (id, status) in new[] { ("2001-1-A", BestBuyOrderImportStatus.Accepted), ("2001-2-A", BestBuyOrderImportStatus.Skipped) })
            await orders.InsertAsync(new BestBuyOrder { AccountId = account.Id, BestBuyOrderId = id, ImportStatus = status, CreatedOnUtc = DateTime.UtcNow, UpdatedOnUtc = DateTime.UtcNow });
        var client = await store.StartAsync();

        var skipped = await GridAsync(client, "/Admin/BestBuyOrder/OrderList", ("ImportStatusId", ((int)BestBuyOrderImportStatus.Skipped).ToString()));
        // 2001-1 is a prefix of the first id only, so a single match shows the id filter is not an
        // exact comparison.
        var byId = await GridAsync(client, "/Admin/BestBuyOrder/OrderList", ("BestBuyOrderId", "2001-1"));

        Assert.Equal("2001-2-A", Assert.Single(skipped).GetProperty("BestBuyOrderId").GetString());
        Assert.Equal("2001-1-A", Assert.Single(byId).GetProperty("BestBuyOrderId").GetString());
    }
}
