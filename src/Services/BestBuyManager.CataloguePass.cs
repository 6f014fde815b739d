/*
 * Reconciles local offer rows with the offers the marketplace reports for an account, reading them
 * page by page. Each marketplace offer is matched to a local row by its shop SKU. Failing that, it
 * is linked to a store product found by one of its product references used as a GTIN and inserted
 * as a new row; offers still unmatched are counted as skipped. Only when every page was read are
 * local offers on Best Buy that went unseen marked not found. One summary log closes the pass, and
 * the four counts plus any request error are returned.
 */
using MelveVo.Plugin.Marketplace.BestBuy.Api;
using MelveVo.Plugin.Marketplace.BestBuy.Domain;
using MelveVo.Plugin.Marketplace.BestBuy.Areas.Admin.Factories;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Stores;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Logging;

namespace MelveVo.Plugin.Marketplace.BestBuy.Services;

public partial class BestBuyManager
{
    public async Task<(int ImportedCount, int UpdatedCount, int ErrorCount, int SkippedCount, string Error)> RunCataloguePassAsync(BestBuyAccount account)
    {
        var importedCount = 0;
        var updatedCount = 0;
        var errorCount = 0;
        var skippedCount = 0;
        var fullPassAchieved = false;
        string error = null;
        var errorDetails = new List<string>();
        // Collects the ReferenceType values seen, trimmed, deduplicated case-insensitively and
        // kept sorted, for the first detail line of the log.
        var processedShopSkus = new SortedSet<string>(StringComparer.InvariantCultureIgnoreCase);
        // IDs of local rows matched or created in this pass; the not-found sweep leaves these
        // alone.
        var processedOfferIds = new HashSet<int>();

        for (var pageIndex = 0; pageIndex < BestBuyDefaults.MaxOfferPagesPerPass; pageIndex++)
        {
            // For example, with a page size of 100, page index 2 asks for offers starting at
            // offset 200.
            var offset = pageIndex * BestBuyDefaults.OffersPageSize;
            var response = await _bestBuyHttpClient.GetOffersAsync(account, max: BestBuyDefaults.OffersPageSize, offset: offset);
            // A failed page ends the pass with error set, so fullPassAchieved stays false and
            // neither the not-found sweep nor the page-limit note runs.
            if (!response.IsSuccess)
            {
                error = response.Error;
                await _logService.LogAsync(account, BestBuyLogType.Sync, BestBuyLogLevel.Error,
                    $"Offers request failed (offset {offset}): {response.Error}", response.FormatDetails());

                break;
            }

            // Offers without a shop SKU are dropped, and the remaining trimmed SKUs are looked up
            // as references in one query per page.
            var offers = response.Data?.Offers?.Where(item => !string.IsNullOrWhiteSpace(item?.ShopSku))?.ToList() ?? [];
            var referencesForQuery = offers.Select(item => item.ShopSku.Trim()).ToList();
            var offerRows = await _offerService.GetOffersByReferencesAsync(account.Id, referencesForQuery);
            // References are keyed case-insensitively and only the first row per reference is
            // kept; the dictionary is rebuilt for each page.
            var cachedOffers = offerRows
                .GroupBy(row => row.Reference, StringComparer.InvariantCultureIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.InvariantCultureIgnoreCase);

            foreach (var offer in offers)
            {
                foreach (var productReference in offer.ProductReferences ?? [])
                    if (!string.IsNullOrWhiteSpace(productReference?.ReferenceType))
                        processedShopSkus.Add(productReference.ReferenceType.Trim());

                var reference = offer.ShopSku.Trim();

                if (cachedOffers.TryGetValue(reference, out var cachedOffer))
                {
                    // Imported offers and skipped-product markers keep their local data, but the
                    // row still counts as updated and as processed.
                    if (cachedOffer.ImportId == null && !IsSkippedProductMarker(cachedOffer))
                    {
                        ApplyShopOffer(cachedOffer, offer);
                        await _offerService.UpdateOfferAsync(cachedOffer);
                    }

                    processedOfferIds.Add(cachedOffer.Id);
                    updatedCount++;
                    continue;
                }

                var identifiers = string.Join(", ", (offer.ProductReferences ?? [])
                    .Where(item => !string.IsNullOrWhiteSpace(item?.Reference))
                    .Select(item => $"{item.ReferenceType}: {item.Reference}"));
                Product product = null;
                ProductAttributeCombination combination = null;

                // Each non-blank reference value is tried as a GTIN in the account's store; the
                // first one that finds a product wins, together with its attribute combination if
                // any.
                foreach (var productReference in offer.ProductReferences ?? [])
                {
                    if (string.IsNullOrWhiteSpace(productReference?.Reference))
                        continue;

                    var match = await FindProductByGtinAsync(productReference.Reference.Trim(), account.StoreId);
                    product = match.Product;
                    combination = match.Combination;
                    if (product != null)
                        break;
                }

                if (product == null)
                {
                    skippedCount++;
                    errorDetails.Add($"Offer {reference}, {offer.ProductTitle}, {offer.ProductSku}, {identifiers}, N/A, N/A");
                    continue;
                }

                var found = await _offerService.GetOfferAsync(account.Id, product.Id, combination?.Id ?? 0);
                // A skipped-product marker for the same product and combination is deleted so that
                // the offer can be linked in its place.
                if (IsSkippedProductMarker(found))
                {
                    await _offerService.DeleteOfferAsync(found);
                    found = null;
                }

                if (found != null)
                {
                    skippedCount++;
                    errorDetails.Add($"Offer {reference}, {offer.ProductTitle}, product {product.Id}, is already connected to offer {found.Reference}");
                }

                else
                {
                    var gtin = _offerBuilder.GetGtin(product, combination);
                    // A product without a GTIN is treated like one whose GTIN another offer
                    // already uses; either way it is skipped, and the detail shows the identifiers
                    // when gtin is null.
                    var alreadyConnected = string.IsNullOrEmpty(gtin) || await _offerService.GetOfferByGtinAsync(account.Id, gtin) != null;

                    if (alreadyConnected)
                    {
                        skippedCount++;
                        errorDetails.Add($"Offer {reference}, {offer.ProductTitle}, GTIN \"{gtin ?? identifiers}\", product {product.Id}, is already connected");
                    }
                    else
                    {
                        var now = DateTime.UtcNow;

                        var offerData = new BestBuyOffer
                        {
                            AccountId = account.Id,
                            ProductId = product.Id,
                            CombinationId = combination?.Id ?? 0,
                            Gtin = gtin,
                            Reference = CommonHelper.EnsureMaximumLength(reference, BestBuyDefaults.MaxReferenceLength)!,
                            DataHash = null,
                            SubmittedOnUtc = null,
                            CreatedOnUtc = now,
                            UpdatedOnUtc = now
                        };

                        ApplyShopOffer(offerData, offer);
                        // The marketplace's current price and quantity are recorded in LastPrice
                        // and LastStock on the new row.
                        offerData.LastPrice = offer.Price;
                        offerData.LastStock = offer.Quantity;

                        await _offerService.InsertOfferAsync(offerData);

                        // Adding the new row to the page's dictionary makes a later offer with the
                        // same reference on this page count as updated instead of inserting again;
                        // its ID joins the processed set after the insert.
                        cachedOffers[reference] = offerData;
                        processedOfferIds.Add(offerData.Id);
                        importedCount++;
                    }
                }
            }

            var totalCount = response.Data?.TotalCount ?? 0;

            // The pass is complete on an empty page, or once offset plus the raw page count, blank
            // SKUs included, reaches TotalCount: offset 200 with 37 offers and a total of 237
            // gives 237 >= 237. A missing total counts as 0, so the first non-empty page then ends
            // the pass.
            if (!offers.Any() || (offset + (response.Data?.Offers?.Count ?? 0)) >= totalCount)
            {
                fullPassAchieved = true;
                break;
            }
        }

        if (fullPassAchieved)
        {
            // Only local rows that the service reports as on Best Buy are checked against the
            // processed set.
            var activeRows = await _offerService.GetOffersOnBestBuyAsync(account.Id);

            foreach (var offerData in activeRows)
            {
                if (processedOfferIds.Contains(offerData.Id))
                    continue;

                // Imported offers are never marked not found by this sweep.
                if (offerData.ImportId != null)
                    continue;

                await MarkOfferNotFoundAsync(offerData);
                errorCount++;
                errorDetails.Add($"{GetOfferText(offerData)} not found on marketplace, product ID {offerData.ProductId}, reference removed");
            }
        }
        else if (string.IsNullOrEmpty(error))
        {
            // The loop ran out of pages without finishing or failing, so stale rows are not swept
            // and the cap is noted instead.
            errorDetails.Add($"Page limit reached, processed at most {BestBuyDefaults.MaxOfferPagesPerPass * BestBuyDefaults.OffersPageSize} offers");
        }

        if (processedShopSkus.Any())
            errorDetails.Insert(0, $"Product reference types: {string.Join(", ", processedShopSkus)}");

        // Level is Error on a request failure, otherwise Warning if anything was skipped or not
        // found, otherwise Info; detail lines are capped at 1000.
        await _logService.LogAsync(account, BestBuyLogType.Sync, 
            !string.IsNullOrEmpty(error) ? BestBuyLogLevel.Error : (skippedCount > 0 || errorCount > 0 ? BestBuyLogLevel.Warning : BestBuyLogLevel.Info),
            $"Offers synchronization result: imported: {importedCount}, updated: {updatedCount}, errors: {errorCount}, skipped: {skippedCount}.",
            errorDetails.Any() ? string.Join(Environment.NewLine, errorDetails.Take(1000)) : null);

        return (importedCount, updatedCount, errorCount, skippedCount, error);
    }
}
