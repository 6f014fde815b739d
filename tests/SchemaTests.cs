/*
 * Checks the plug-in's SQLite schema once the host has installed it. It applies the migrations a
 * second time, then reads sqlite_master to confirm the tables and named indexes exist and that the
 * order index was created as unique.
 */
using LinqToDB.Data;
using MelveVo.Plugin.Marketplace.BestBuy.Data;
using Xunit;

namespace MelveVo.Plugin.Marketplace.BestBuy.Tests;

public class SchemaTests
{
    [Fact]
    public void Migration_creates_the_plugin_tables_and_indexes_once()
    {
        using var store = new TestStore();
        store.Data.MigrateUp(typeof(SchemaMigration).Assembly); // a second run changes nothing

        using var connection = store.Data.OpenConnection();
        // sqlite_master lists tables and indexes alike, so one LIKE query finds both. Each
        // underscore in the pattern is also a single-character LIKE wildcard.
        var names = connection.Query<string>("SELECT name FROM sqlite_master WHERE name LIKE @pattern",
            new DataParameter("pattern", "%ZENDATRA_BestBuyMarketplace_%")).ToList();
        foreach (var table in new[] { SchemaMigration.AccountTableName, SchemaMigration.OfferTableName, SchemaMigration.OrderTableName,
                     SchemaMigration.OrderLineTableName, SchemaMigration.LogTableName })
            Assert.Contains(table, names);
        Assert.Contains("IX_ZENDATRA_BestBuyMarketplace_Offer_AccountId_Reference", names);
        // The exact total fails the test when a migration adds or drops any matching table or
        // index.
        Assert.Equal(19, names.Count);

        var unique = connection.Query<string>("SELECT sql FROM sqlite_master WHERE name = @name",
            new DataParameter("name", "IX_ZENDATRA_BestBuyMarketplace_Order_AccountId_BestBuyOrderId")).Single();
        // Uniqueness shows only in the stored CREATE statement, so the test reads its sql text.
        Assert.StartsWith("CREATE UNIQUE INDEX", unique);
    }
}
