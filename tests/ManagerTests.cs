/*
 * Exercises BestBuyManager and its offer builder. Every sync run must stop at the licence gate
 * without writing data. Reference lookup must resolve a combination id suffix, and the error
 * report parser must read semicolon CSV. The offer line and its hash must follow the account's
 * settings. Private members are reached by name through the store's CallAsync, so renaming them
 * breaks these tests.
 */
using System.Text;
using MelveVo.Plugin.Marketplace.BestBuy.Domain;
using MelveVo.Plugin.Marketplace.BestBuy.Services;
using Nop.Core.Domain.Catalog;
using Nop.Data;
using Xunit;

namespace MelveVo.Plugin.Marketplace.BestBuy.Tests;

public class ManagerTests
{
    [Fact]
    public async Task A_run_reports_the_licence_message_and_changes_nothing()
    {
        using var store = new TestStore();
        var account = await store.CreateAccountAsync(a => a.OfferMode = OfferMode.Automatic);
        await store.InsertAsync(new Product { Name = "P", Gtin = "0012345678905", Published = true, VisibleIndividually = true, ProductType = ProductType.SimpleProduct });
        var manager = store.Get<BestBuyManager>();

        // All four runs pass the same licence gate, and each result must carry an error mentioning
        // the licence.
        var results = new[] { await manager.UploadOffersAsync(), await manager.ImportOrdersAsync(), await manager.SendShipmentsAsync(), await manager.SyncPriceStockAsync() };

        Assert.All(results, result => Assert.Contains(result.Errors, error => error.Contains("licence")));
        // No offer row and a null LastOrdersSyncUtc show that the refused runs neither created an
        // offer for the product nor moved the order sync mark.
        Assert.Empty(store.Get<IRepository<BestBuyOffer>>().Table.ToList());
        Assert.Null((await store.Get<BestBuyAccountService>().GetAccountByIdAsync(account.Id)).LastOrdersSyncUtc);
    }

    [Fact]
    public async Task FindProductByReferenceAsync_finds_a_combination_by_its_id_suffix()
    {
        using var store = new TestStore();
        var account = await store.CreateAccountAsync(a => { a.ProductKey = ProductKey.Sku; a.ReferencePrefix = "NOP-"; });
        var product = await store.InsertAsync(new Product { Name = "Shirt", Sku = "SHIRT" });
        var combination = await store.InsertAsync(new ProductAttributeCombination { ProductId = product.Id });

        // With ProductKey.Sku and prefix NOP-, the reference NOP-SHIRT-{id} is prefix, SKU and
        // combination id; the bare SKU without the prefix must find no product.
        var (found, foundCombination) = await store.CallAsync<(Product, ProductAttributeCombination)>("FindProductByReferenceAsync", account, $"NOP-SHIRT-{combination.Id}");
        var (other, _) = await store.CallAsync<(Product, ProductAttributeCombination)>("FindProductByReferenceAsync", account, "SHIRT");

        Assert.Equal(product.Id, found.Id);
        Assert.Equal(combination.Id, foundCombination.Id);
        Assert.Null(other);
    }

    [Fact]
    public async Task ParseErrorReport_reads_quoted_semicolon_csv_by_sku()
    {
        using var store = new TestStore();
        // The report has a byte order mark, CRLF line ends, a quoted field with doubled quotes and
        // a repeated SKU; messages for one SKU are joined with " | " in file order, so A-1 reads
        // Price "0" refused | Second.
        var csv = "\uFEFFsku;error-message\r\n\"A-1\";\"Price \"\"0\"\" refused\"\r\nA-2;Unknown product\r\nA-1;Second\r\n";

        var errors = await store.CallAsync<IDictionary<string, string>>("ParseErrorReport", Encoding.UTF8.GetBytes(csv), "text/csv");

        Assert.Equal("Price \"0\" refused | Second", errors["A-1"]);
        Assert.Equal("Unknown product", errors["A-2"]);
    }

    [Fact]
    public void BuildOffer_and_ComputeDataHash_make_the_offer_line()
    {
        var account = new BestBuyAccount { ProductIdType = "EAN", OfferStateCode = "11", LeadTimeToShip = 2, LogisticClass = " S " };
        var offer = new BestBuyOffer { Reference = "NOP-1", Gtin = "0012345678905" };

        // A stock of -3 is sent as quantity 0, the logistic class " S " is trimmed to S, and the
        // line's action is UPDATE.
        var line = BestBuyOfferBuilder.BuildOffer(account, offer, 12.5m, -3);
        var hash = BestBuyOfferBuilder.ComputeDataHash(account, offer);

        Assert.Equal(("NOP-1", "0012345678905", "EAN", "11", 12.5m, 0, "S", "UPDATE"),
            (line.ShopSku, line.ProductId, line.ProductIdType, line.StateCode, line.Price.Value, line.Quantity.Value, line.LogisticClass, line.UpdateDelete));
        // The hash repeats for equal inputs and also covers account fields such as the logistic
        // class, not only the offer's own values.
        Assert.Equal(hash, BestBuyOfferBuilder.ComputeDataHash(account, offer));
        account.LogisticClass = "L";
        Assert.NotEqual(hash, BestBuyOfferBuilder.ComputeDataHash(account, offer));
    }
}
