/*
 * Drives an offer through its life against the test marketplace: queueing a product, checking the
 * catalogue by GTIN, uploading, reading the import result, verifying the status, syncing price and
 * stock, and relinking in a catalogue pass. SetUpAsync and UploadAsync are shared with the order
 * tests, which build their orders on an uploaded offer. Steps that public runs keep behind the
 * licence gate are called by name through the store's CallAsync, while admin pages and the product
 * delete go through the started host.
 */
using MelveVo.Plugin.Marketplace.BestBuy.Domain;
using MelveVo.Plugin.Marketplace.BestBuy.Services;
using Nop.Core.Domain.Catalog;
using Nop.Data;
using Nop.Services.Catalog;
using Xunit;

namespace MelveVo.Plugin.Marketplace.BestBuy.Tests;

/// <summary>The offer flows behind the licence check, against the marketplace stand-in.</summary>
public class OfferFlowTests
{
    /// <summary>
    /// Builds a fresh store with one account (prefix NOP-, 10% markup) and one published simple
    /// product with managed stock; the caller owns the returned store and must dispose it. The
    /// import throttle is reset first because it is static on TestStore and would otherwise carry
    /// over from other tests.
    /// </summary>
    internal static async Task<(TestStore Store, BestBuyAccount Account, Product Product)> SetUpAsync(string gtin = "0012345678905", int stock = 8)
    {
        var store = new TestStore();
        TestStore.ResetImportThrottle();
        var account = await store.CreateAccountAsync(a => { a.ReferencePrefix = "NOP-"; a.PriceMarkupPercent = 10; });
        var product = await store.InsertAsync(new Product
        {
            Name = "Headphones", Sku = "HP-1", Gtin = gtin, Price = 20m, StockQuantity = stock, Published = true, VisibleIndividually = true,
            ProductType = ProductType.SimpleProduct, ManageInventoryMethod = ManageInventoryMethod.ManageStock, CreatedOnUtc = DateTime.UtcNow, UpdatedOnUtc = DateTime.UtcNow
        });
        return (store, account, product);
    }

    /// <summary>
    /// Holds only while exactly one offer row exists, since Single throws otherwise.
    /// </summary>
    private static BestBuyOffer Offer(TestStore store) => store.Get<IRepository<BestBuyOffer>>().Table.Single();

    /// <summary>Queue, catalogue check, upload and the import's result: the offer then waits for its status check.</summary>
    internal static async Task<BestBuyOffer> UploadAsync(TestStore store, BestBuyAccount account, Product product)
    {
        // The order matters: the catalogue check needs the queued offer, the upload takes that
        // offer row, and ProcessImportResultsAsync then reads the outcome of the upload's import.
        await store.Get<BestBuyManager>().EnqueueProductsAsync(account.Id, [product.Id]);
        await store.Get<BestBuyManager>().CheckCatalogAsync(account);
        await store.CallAsync<object>("UploadOfferRowsAsync", account, new List<(BestBuyOffer, bool)> { (Offer(store), true) }, new BestBuyRunResult());
        await store.CallAsync<object>("ProcessImportResultsAsync", account, null);
        return Offer(store);
    }

    [Fact]
    public async Task Queue_creates_a_pending_offer_with_reference_and_gtin()
    {
        var (store, account, product) = await SetUpAsync();
        using var _ = store;

        // The prefix NOP- before the product SKU HP-1 gives the reference NOP-HP-1, and the GTIN
        // is taken from the product.
        var (queued, errors) = await store.Get<BestBuyManager>().EnqueueProductsAsync(account.Id, [product.Id]);

        Assert.Equal((1, 0), (queued, errors.Count));
        var offer = Offer(store);
        Assert.Equal((BestBuyOfferStatus.Pending, "NOP-HP-1", "0012345678905"), (offer.Status, offer.Reference, offer.Gtin));
    }

    [Fact]
    public async Task Catalogue_check_sets_the_product_sku_or_skips_an_unknown_gtin()
    {
        var (store, account, product) = await SetUpAsync();
        using var _ = store;
        // This second GTIN is one the marketplace catalogue does not list, so its offer is skipped
        // while the first gets the marketplace product SKU.
        var unknown = await store.InsertAsync(new Product { Name = "Unknown", Sku = "UN-1", Gtin = "4006381333948", Published = true, VisibleIndividually = true, ProductType = ProductType.SimpleProduct });
        await store.Get<BestBuyManager>().EnqueueProductsAsync(account.Id, [product.Id, unknown.Id]);

        await store.Get<BestBuyManager>().CheckCatalogAsync(account);

        // Ordering by Id keeps queue order, with the known product first.
        var offers = store.Get<IRepository<BestBuyOffer>>().Table.OrderBy(o => o.Id).ToList();
        Assert.Equal(("BBY-1000001", BestBuyOfferStatus.Pending), (offers[0].ProductSku, offers[0].Status));
        Assert.Equal(BestBuyOfferStatus.Skipped, offers[1].Status);
    }

    [Fact]
    public async Task Upload_then_import_completes_then_the_status_check_makes_it_active()
    {
        var (store, account, product) = await SetUpAsync();
        using var _ = store;

        var offer = await UploadAsync(store, account, product);
        // 20 plus the 10% markup, in the account's CAD at the store's rate of 1.37
        Assert.Equal((BestBuyOfferStatus.Submitted, 30.14m, 8, (long?)null), (offer.Status, offer.LastPrice.Value, offer.LastStock.Value, offer.ImportId));

        // After the upload the offer is Submitted and ImportId is null once the import result is
        // processed; only the verification makes it Active and stores the marketplace offer id.
        await store.Get<BestBuyManager>().VerifyOffersAsync(account);

        offer = Offer(store);
        Assert.Equal(BestBuyOfferStatus.Active, offer.Status);
        Assert.NotNull(offer.BestBuyOfferId);
        // The admin product page must show the reference, the status and a heading with the
        // account's display name.
        var page = await (await store.StartAsync()).GetStringAsync($"/Admin/Product/{product.Id}");
        Assert.Contains("NOP-HP-1", page);
        Assert.Contains("Active", page);
        Assert.Contains($"<h3>{Areas.Admin.Factories.BestBuyModelFactory.GetAccountDisplayName(account)}</h3>", page);
    }

    [Fact]
    public async Task An_import_line_error_fails_the_offer_with_the_line_message()
    {
        var (store, account, product) = await SetUpAsync();
        using var _ = store;
        // The marketplace rejects state code 99, so the import reports a line error that the offer
        // keeps in LastError with the status Error.
        account.OfferStateCode = "99";
        await store.Get<BestBuyAccountService>().UpdateAccountAsync(account);

        var offer = await UploadAsync(store, account, product);

        Assert.Equal(BestBuyOfferStatus.Error, offer.Status);
        Assert.Contains("offer state 99 does not exist", offer.LastError);
    }

    [Fact]
    public async Task Inactive_on_the_marketplace_makes_the_offer_inactive()
    {
        // With stock 0 the upload sends quantity 0, and the verification stores the marketplace's
        // inactive reason ZERO_QUANTITY in LastError.
        var (store, account, product) = await SetUpAsync(stock: 0);
        using var _ = store;

        await UploadAsync(store, account, product);
        await store.Get<BestBuyManager>().VerifyOffersAsync(account);

        var offer = Offer(store);
        Assert.Equal((BestBuyOfferStatus.Inactive, "ZERO_QUANTITY"), (offer.Status, offer.LastError));
    }

    [Fact]
    public async Task A_stock_change_is_synced_and_an_unchanged_offer_is_not()
    {
        var (store, account, product) = await SetUpAsync();
        using var _ = store;
        await UploadAsync(store, account, product);
        await store.Get<BestBuyManager>().VerifyOffersAsync(account);

        var unchanged = new BestBuyRunResult();
        // This first sync follows the verification with nothing changed and must send nothing; the
        // second comes after the stock drops to 3.
        await store.Get<BestBuyManager>().SyncAccountPriceStockAsync(account, null, 10, false, unchanged);
        product.StockQuantity = 3;
        await store.Get<IProductService>().UpdateProductAsync(product);
        TestStore.ResetImportThrottle();
        var changed = new BestBuyRunResult();
        await store.Get<BestBuyManager>().SyncAccountPriceStockAsync(account, null, 10, false, changed);
        await store.CallAsync<object>("ProcessImportResultsAsync", account, null);
        // The offers are passed in explicitly, and after the import is processed the offer must be
        // Active again with LastStock 3.
        await store.Get<BestBuyManager>().VerifyOffersAsync(account, store.Get<IRepository<BestBuyOffer>>().Table.ToList());

        Assert.Equal(0, unchanged.Succeeded);
        Assert.Equal(1, changed.Succeeded);
        var offer = Offer(store);
        Assert.Equal((BestBuyOfferStatus.Active, 3), (offer.Status, offer.LastStock));
    }

    [Fact]
    public async Task Catalogue_pass_links_marketplace_offers_and_marks_missing_ones_removed()
    {
        var (store, account, product) = await SetUpAsync();
        using var _ = store;
        await UploadAsync(store, account, product);
        await store.Get<BestBuyManager>().VerifyOffersAsync(account);
        var local = Offer(store);
        // With the local row deleted only the marketplace offer is left, so the first catalogue
        // pass must recreate the row and link it to the product.
        await store.Get<IRepository<BestBuyOffer>>().DeleteAsync(local);

        var (linked, _, _, _, error) = await store.Get<BestBuyManager>().RunCataloguePassAsync(account);
        var relinked = Offer(store);
        // A reference the marketplace does not list makes the second pass mark the row Removed
        // while keeping it.
        relinked.Reference = "NOP-GONE";
        await store.Get<BestBuyOfferService>().UpdateOfferAsync(relinked);
        await store.Get<BestBuyManager>().RunCataloguePassAsync(account);

        Assert.Null(error);
        Assert.Equal(1, linked);
        // relinked was read after the first pass, so its ProductId and Gtin show what that pass
        // filled in.
        Assert.Equal((product.Id, "0012345678905"), (relinked.ProductId, relinked.Gtin));
        Assert.Contains(store.Get<IRepository<BestBuyOffer>>().Table.ToList(), o => o.Reference == "NOP-GONE" && o.Status == BestBuyOfferStatus.Removed);
    }

    [Fact]
    public async Task Deleting_an_offered_product_in_the_host_writes_the_log_line()
    {
        var (store, account, product) = await SetUpAsync();
        using var _ = store;
        await UploadAsync(store, account, product);
        var client = await store.StartAsync();

        // Deleting through the host must leave one Notification log naming the product and remove
        // its offer rows.
        await client.PostAsync($"/Admin/DeleteProduct/{product.Id}", null);

        var log = Assert.Single(store.Get<IRepository<BestBuyLog>>().Table.Where(l => l.LogTypeId == (int)BestBuyLogType.Notification).ToList());
        Assert.Equal(product.Id, log.ProductId);
        Assert.Contains("Headphones", log.Message);
        Assert.Empty(store.Get<IRepository<BestBuyOffer>>().Table.ToList());
    }

    [Fact]
    public async Task The_offer_page_actions_show_the_licence_message()
    {
        var (store, account, product) = await SetUpAsync();
        using var _ = store;
        await store.Get<BestBuyManager>().EnqueueProductsAsync(account.Id, [product.Id]);
        var client = await store.StartAsync();

        // Removing the queued offer must answer with the licence message and leave it Pending, so
        // nothing got past the gate.
        var response = await client.PostAsync("/Admin/BestBuyOffer/RemoveSelected",
            new FormUrlEncodedContent([new KeyValuePair<string, string>("selectedIds", Offer(store).Id.ToString())]));

        Assert.Contains("licence", await response.Content.ReadAsStringAsync());
        Assert.Equal(BestBuyOfferStatus.Pending, Offer(store).Status);
    }
}
