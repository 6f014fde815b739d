/*
 * Resolves a marketplace key to a product or attribute combination, and preloads the products and
 * combinations that a batch of offers points to. The account's ProductKey setting picks the
 * matching rule: barcode, manufacturer part number, numeric product Id, or SKU. For part number
 * and SKU, a product match is tried first, and a combination is returned with its parent product
 * only when no product matches. The batch loader turns offer references into two Id-keyed
 * dictionaries, so callers can resolve each offer without a query per offer.
 */
using System.Globalization;
using MelveVo.Plugin.Marketplace.BestBuy.Domain;
using Nop.Core.Domain.Catalog;
using Nop.Data;
using Nop.Services.Catalog;

namespace MelveVo.Plugin.Marketplace.BestBuy.Services;
public partial class BestBuyManager
{
    private async Task<(Product? product,ProductAttributeCombination? combination)> FindProductByKeyAsync(BestBuyAccount account, string key) 
    {
        switch(account.ProductKey)
        {
            case ProductKey.Gtin:
                // The barcode path is the one with normalization and storefront-availability
                // checks; it passes no store, so availability is judged with a null store Id.
                return await FindProductByGtinAsync(key);
            case ProductKey.ManufacturerPartNumber:
                // Takes the lowest-Id undeleted product whose part number equals the key exactly,
                // with no trimming or case folding.
                var productByManufacturerNumber = await _productRepository.Table.Where(product => !product.Deleted && product.ManufacturerPartNumber == key).OrderBy(product => product.Id).FirstOrDefaultAsync();

                if (productByManufacturerNumber != null)
                    return (productByManufacturerNumber, null);

                // Combinations are only searched when no product matched, and the first by Id is
                // used even if several share the part number.
                var combinationByManufacturerNumber = await _productAttributeCombinationRepository.Table.Where(combination => combination.ManufacturerPartNumber == key).OrderBy(combination => combination.Id).FirstOrDefaultAsync();

                if (combinationByManufacturerNumber == null)
                    return (null, null);

                var combinationByManufacturerNumberProduct = await _productService.GetProductByIdAsync(combinationByManufacturerNumber.ProductId);

                return (combinationByManufacturerNumberProduct, combinationByManufacturerNumber);
            case ProductKey.Id:
                // The key must parse as an invariant-culture integer: "42" looks up product 42,
                // while "42a" or an empty key returns (null, null) without a query.
                if(int.TryParse(key, NumberStyles.Integer, CultureInfo.InvariantCulture, out var productId))
                {
                    var productById = await _productService.GetProductByIdAsync(productId);

                    return (productById, null);
                }

                return (null, null);
            case ProductKey.Sku:
            // Sku also serves as the fallback for any ProductKey value that has no case of its
            // own.
            default:
                var productBySku = await _productService.GetProductBySkuAsync(key);

                if (productBySku != null)
                    return (productBySku, null);

                // A combination SKU lookup runs only after no product SKU matched.
                var combinationBySku = await _productAttributeService.GetProductAttributeCombinationBySkuAsync(key);

                if (combinationBySku == null)
                    return (null, null);

                var combinationBySkuProduct = await _productService.GetProductByIdAsync(combinationBySku.ProductId);

                return (combinationBySkuProduct, combinationBySku);
        }
    }

    /// <summary>
    /// Product Ids are deduplicated before one batch fetch, so several offers for one product share
    /// a single dictionary entry.
    /// </summary>
    private async Task<(Dictionary<int, Product> products, Dictionary<int, ProductAttributeCombination> combinations)> LoadOfferProductsAsync(IList<BestBuyOffer> offers)
    {
        var products = await _productService.GetProductsByIdsAsync(offers.Select(offer => offer.ProductId).Distinct().ToArray());
        var productsById = products.ToDictionary(product => product.Id);
        // A CombinationId of zero or less marks an offer tied to the product itself, so such
        // offers add nothing to the combination lookup.
        var combinationIds = offers.Where(offer => offer.CombinationId > 0).Select(offer => offer.CombinationId).Distinct().ToArray();

        // When no offer references a combination, the database query is skipped and an empty
        // dictionary is returned.
        var combinationsById = combinationIds.Any()
            ? (await _productAttributeCombinationRepository.Table
                .Where(combination => combinationIds.Contains(combination.Id))
                .ToListAsync())
                .ToDictionary(combination => combination.Id)
            : new Dictionary<int, ProductAttributeCombination>();

        return (productsById, combinationsById);
    }
}
