/*
 * Tests the connection test and the HTTP client against the marketplace the test store serves. A
 * good key fills the empty account fields (shop id, currency, carriers, offer states) and logs a
 * successful connection. A wrong key yields the parsed API error and an error log, and the
 * client's shop id is checked along with the key.
 */
using MelveVo.Plugin.Marketplace.BestBuy.Domain;
using MelveVo.Plugin.Marketplace.BestBuy.Services;
using Nop.Data;
using Xunit;

namespace MelveVo.Plugin.Marketplace.BestBuy.Tests;

public class MarketplaceTests
{
    [Fact]
    public async Task Connection_test_fills_the_account_from_the_marketplace()
    {
        using var store = new TestStore();
        // Shop id, currency and carrier codes start null, so the assertions below prove they were
        // filled from the marketplace.
        var account = await store.CreateAccountAsync(a => { a.ShopId = null; a.CurrencyCode = null; a.CarrierCodes = null; });

        var (info, error, _) = await store.Get<BestBuyManager>().TestConnectionAsync(account);

        Assert.Null(error);
        Assert.Equal(("2001", "Example store", "CAD", 3), (info.ShopId, info.ShopName, info.CurrencyCode, info.CarriersCount));
        var saved = await store.Get<BestBuyAccountService>().GetAccountByIdAsync(account.Id);
        Assert.Equal(("2001", "OPEN"), (saved.ShopId, saved.ShopState));
        // Carrier and offer state codes are stored as "code | label" entries.
        Assert.Contains("CPCL | Canada Post", saved.CarrierCodes);
        Assert.Contains("11 | New", saved.OfferStateCodes);
        Assert.Contains(store.Get<IRepository<BestBuyLog>>().Table.ToList(), log => log.LogType == BestBuyLogType.Connection && log.LogLevel == BestBuyLogLevel.Success);
    }

    [Fact]
    public async Task A_wrong_key_gives_the_parsed_error()
    {
        using var store = new TestStore();
        var account = await store.CreateAccountAsync(a => a.ApiKey = "wrong");

        var (_, error, _) = await store.Get<BestBuyManager>().TestConnectionAsync(account);

        Assert.Contains("BestBuy API error 401", error);
        Assert.Contains("UNAUTHORIZED", error);
        Assert.Contains(store.Get<IRepository<BestBuyLog>>().Table.ToList(), log => log.LogLevel == BestBuyLogLevel.Error);
    }

    [Fact]
    public async Task Http_client_sends_the_key_the_shop_and_the_query()
    {
        using var store = new TestStore();
        var account = await store.CreateAccountAsync();
        var client = store.Get<BestBuyHttpClient>();

        var orders = await client.GetOrdersAsync(account, DateTime.UtcNow.AddDays(-1), limit: 10);
        account.ShopId = "9999";
        // Only ShopId changes between the two calls, yet the second gets a 401, so the shop id is
        // sent and checked; the first succeeds with no orders, a TotalCount of 0.
        var otherShop = await client.GetOrdersAsync(account, DateTime.UtcNow.AddDays(-1), limit: 10);

        Assert.True(orders.IsSuccess, orders.Error);
        Assert.Equal(0, orders.Data.TotalCount);
        Assert.False(otherShop.IsSuccess);
        Assert.Contains("401", otherShop.Error);
    }
}
