/*
 * Resolves Best Buy product SKUs for offers that have none yet by looking their GTINs up on the
 * marketplace in batches. An offer without a SKU either carries the skipped-product marker and is
 * skipped, or is queried. A match fills the SKU and title and returns the offer to Pending, no
 * match skips it, and a failed request fails the whole batch. Counts go into the optional run
 * result, and unmatched offers are summarised in one warning log at the end.
 */
using MelveVo.Plugin.Marketplace.BestBuy.Api;
using MelveVo.Plugin.Marketplace.BestBuy.Data;
using MelveVo.Plugin.Marketplace.BestBuy.Domain;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Helpers;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Marketplace.BestBuy.Services
{
    public partial class BestBuyManager
    {

        /// <summary>
        /// result may be null, in which case no counts are kept; offers may be null, in which case
        /// the due offers are loaded.
        /// </summary>
        public async Task CheckCatalogAsync(BestBuyAccount account, IList<BestBuyOffer> offers = null, BestBuyRunResult result = null)
        {
            var settings = await LoadSettingsAsync();
            // Math.Max keeps the load limit at one or more, so an OffersPerRun of 0 or below still
            // checks one offer.
            offers ??= await _offerService.GetOffersForCatalogCheckAsync(account.Id, DateTime.UtcNow, Math.Max(1, settings.OffersPerRun));

            var offersToCheck = new List<BestBuyOffer>();
            // Offers that already have a SKU are ignored, so passing them in does nothing.
            foreach (var offer in offers.Where(offer => string.IsNullOrEmpty(offer.ProductSku)))
            {
                // Offers already carrying the skipped-product marker are skipped again without a
                // log entry, keeping their last error when they have one.
                if (IsSkippedProductMarker(offer))
                    await SkipOfferAsync(account, offer, offer.LastError ?? "No related product.", log: false);
                else
                    offersToCheck.Add(offer);
            }

            // Nothing left to query: returns before any request or log.
            if (!offersToCheck.Any())
                return;

            var productIdType = BestBuyOfferBuilder.GetProductIdType(account);
            var notFoundOffers = new List<string>();

            // One marketplace request per chunk of CatalogCheckBatchSize offers, each identified
            // by its GTIN with the account's product ID type.
            foreach (var offerBatch in offersToCheck.Chunk(BestBuyDefaults.CatalogCheckBatchSize))
            {
                var response = await _bestBuyHttpClient.GetProductsAsync(account,
                    offerBatch.Select(offer => (Type: productIdType, Value: offer.Gtin)).ToList());

                // A failed request marks every offer in the batch failed and logs once for the
                // batch; the loop then moves on, so one bad batch does not stop the later ones.
                if (!response.IsSuccess)
                {
                    foreach (var offer in offerBatch)
                    {
                        await FailOfferAsync(account, offer, $"BestBuy product request failed. {response.Error}", log: false);
                    }

                    if (result != null)
                        result.Failed += offerBatch.Length;
                    await _logService.LogAsync(account, BestBuyLogType.CatalogCheck, BestBuyLogLevel.Error,
                        $"BestBuy product request failed for {offerBatch.Length} offer(s). {response.Error}",
                        response.FormatDetails());
                    continue;
                }

                // Products with a blank ProductId are dropped before matching; a missing product
                // list counts as empty, so every offer in the batch then goes unmatched.
                var products = (response.Data?.Products ?? new())
                    .Where(product => !string.IsNullOrWhiteSpace(product?.ProductId))
                    .ToList();

                foreach (var offer in offerBatch)
                {
                    // A match on the local product ID, compared as text, wins over a GTIN match.
                    var bestBuyProduct = products
                        .FirstOrDefault(product => product.ProductId == offer.ProductId.ToString())
                        ?? products.FirstOrDefault(product => product.Gtin == offer.Gtin);

                    // Unmatched offers are skipped without their own log and listed for the
                    // closing warning.
                    if (bestBuyProduct == null)
                    {
                        notFoundOffers.Add($"{GetOfferText(offer)}; ProductId: {offer.ProductId}");
                        await SkipOfferAsync(account, offer, $"BestBuy product not found by GTIN {offer.Gtin}.", log: false);
                        if (result != null)
                            result.Skipped++;
                        continue;
                    }

                    // SKU and title are trimmed and cut to 50 and 400 characters, and the offer
                    // goes back to Pending with no retry time and no last error.
                    offer.ProductSku = CommonHelper.EnsureMaximumLength(bestBuyProduct.ProductSku?.Trim(), 50);
                    offer.ProductTitle = CommonHelper.EnsureMaximumLength(bestBuyProduct.ProductTitle?.Trim(), 400);
                    offer.Status = BestBuyOfferStatus.Pending;
                    offer.NextAttemptOnUtc = null;
                    offer.LastError = null;
                    await _offerService.UpdateOfferAsync(offer);
                }
            }

            if (notFoundOffers.Any())
            {
                await _logService.LogAsync(account, BestBuyLogType.CatalogCheck, BestBuyLogLevel.Warning,
                    $"{notFoundOffers.Count} offer(s) were skipped because BestBuy product was not found.",
                    string.Join(Environment.NewLine, notFoundOffers));
            }
        }

    }
}
