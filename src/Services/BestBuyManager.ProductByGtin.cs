/*
 * Finds the catalog item that a barcode identifies, trying simple products first and then
 * attribute combinations, and returns the product with the matched combination, or null for the
 * combination on a product match. Both tables are queried for a set of candidate barcode forms,
 * and each row is then rechecked against the normalized input before it counts. Among the rows
 * that pass, the first, by ascending Id, that is available on the storefront for the given store
 * wins.
 */
using System.Linq.Expressions;
using System.Net.Http.Headers;
using MelveVo.Plugin.Marketplace.BestBuy.Domain;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;

namespace MelveVo.Plugin.Marketplace.BestBuy.Services;

public partial class BestBuyManager
{
    public async Task<(Product Product, ProductAttributeCombination Combination)> FindProductByGtinAsync(
        string gtin,
        int? storeId = null)
    {
        // If normalization yields nothing, the trimmed raw input is used, so a blank or null input
        // returns (null, null) before any query runs.
        var normalizedGtin = BestBuyOfferBuilder.NormalizeGtin(gtin) ?? gtin?.Trim();
        if (string.IsNullOrEmpty(normalizedGtin))
            return (null, null);

        // The trimmed raw value is added to the normalized candidates so that a stored value kept
        // in its original form still matches in the database query.
        var candidates = BestBuyOfferBuilder.GetGtinCandidates(normalizedGtin)
            .Append(gtin.Trim())
            .Distinct()
            .ToArray();

        var exactCandidates = await _productRepository.Table
            .Where(p => !p.Deleted && candidates.Contains(p.Gtin))
            .OrderBy(p => p.Id)
            .ToListAsync();

        foreach (var product in exactCandidates)
        {
            // A stored value found through a candidate form still has to normalize to the same
            // identifier as the input, so a loose candidate hit is dropped here.
            if (!BestBuyOfferBuilder.IsSameIdentifier(BestBuyOfferBuilder.NormalizeGtin(product.Gtin), normalizedGtin))
                continue;

            if (await IsStorefrontAvailableAsync(product, storeId))
                return (product, null);
        }

        // This query runs only when no simple product passed both checks, and it has no deleted
        // filter of its own.
        var combinations = await _productAttributeCombinationRepository.Table
            .Where(c => candidates.Contains(c.Gtin))
            .OrderBy(c => c.Id)
            .ToListAsync();

        foreach (var combination in combinations)
        {
            if (!BestBuyOfferBuilder.IsSameIdentifier(BestBuyOfferBuilder.NormalizeGtin(combination.Gtin), normalizedGtin))
                continue;

            // The combination only counts when its parent product is available on the storefront,
            // and the parent is returned with it.
            var product = await _productService.GetProductByIdAsync(combination.ProductId);
            if (await IsStorefrontAvailableAsync(product, storeId))
                return (product, combination);
        }

        return (null, null);
    }
}
