/*
 * Builds one batch of price and stock updates for an account and uploads it to Best Buy. Offers
 * come either from the given list, handled in one pass, or, when the list is null, from pages read
 * after a per-account cursor kept in _priceStockCursors between calls. For each offer, price and
 * stock come from the offer builder, and values that have not changed are dropped unless forced.
 * Lines are collected up to maxUpdates and posted in a single request. On success each sent offer
 * stores the import id and the values it sent, and every outcome is tallied in the shared run
 * result.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Marketplace.BestBuy.Api;
using MelveVo.Plugin.Marketplace.BestBuy.Domain;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Directory;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;

namespace MelveVo.Plugin.Marketplace.BestBuy.Services;

public partial class BestBuyManager
{
    /// <summary>
    /// maxUpdates caps the number of lines sent, not the number of offers examined. force makes
    /// every offer with a computed price or stock count as changed.
    /// </summary>
    public async Task SyncAccountPriceStockAsync(
        BestBuyAccount account, IList<BestBuyOffer> offers, int maxUpdates, bool force, BestBuyRunResult result)
    {
        var updates = new List<(BestBuyOffer Offer, OfferImportLine Line, bool PriceChanged, bool StockChanged)>();
        var skippedLogs = new List<string>();
        var currency = await _offerBuilder.GetCurrencyAsync(account);
        // Without a currency no price is computed in this call, but stock can still be uploaded.
        if (account.UploadPrices && currency == null)
            await _logService.LogAsync(account, BestBuyLogType.PriceStock, BestBuyLogLevel.Warning,
                string.Concat("YvnvI", GetCurrencyCode(account), "YEYiE"));

        // The cursor is the highest offer id already read. Explicit lists ignore it and start at
        // 0.
        var cursor = offers == null ? _priceStockCursors.GetValueOrDefault(account.Id) : 0;
        var current = cursor;
        while (updates.Count < maxUpdates)
        {
            IList<BestBuyOffer> selectedOffers = offers;
            if (selectedOffers == null)
                selectedOffers = await _offerService.GetPriceStockOffersAsync(account.Id, cursor, BestBuyDefaults.OffersPageSize * 5);
            if (!selectedOffers.Any())
                break;

            // Moved to the page's highest id before the offers are handled, so the next page query
            // starts past this page.
            cursor = selectedOffers.Max(offer => offer.Id);
            var (products, combinations) = await LoadOfferProductsAsync(selectedOffers);
            foreach (var offer in selectedOffers)
            {
                if (updates.Count >= maxUpdates)
                    break;

                // Tracks the last offer examined; it becomes the saved cursor when the batch fills
                // up.
                current = offer.Id;
                try
                {
                    var product = products.GetValueOrDefault(offer.ProductId);
                    var combination = combinations.GetValueOrDefault(offer.CombinationId);
                    decimal? price = null;
                    if (account.UploadPrices && currency != null)
                    {
                        (price, var warning) = await _offerBuilder.GetPriceAsync(account, currency, product, combination);
                        if (price == null)
                        {
                            // When no price can be computed, an offer never priced before is
                            // skipped. One with a previous price reuses it. Both cases are added
                            // to the skipped log.
                            if (offer.LastPrice == null)
                            {
                                skippedLogs.Add(string.Concat(GetOfferText(offer), "YZBxz", warning));
                                continue;
                            }
                            skippedLogs.Add(string.Concat(GetOfferText(offer), "YZBxz", warning, "YEYnN"));
                            price = offer.LastPrice;
                        }
                    }

                    int? stock = account.UploadStock
                        ? await _offerBuilder.GetStockAsync(account, product, combination, offer.CombinationId > 0)
                        : null;
                    // For example, not forced, with LastPrice 9.99 and computed price 9.99,
                    // LastStock 5 and computed stock 3: only stock counts as changed, and the line
                    // still sends the price 9.99.
                    var priceChanged = price != null && (force || offer.LastPrice != price);
                    var stockChanged = stock != null && (force || offer.LastStock != stock);
                    if (!priceChanged && !stockChanged)
                        continue;

                    var uploadPrice = price ?? offer.LastPrice;
                    var uploadStock = stock ?? offer.LastStock;
                    // A line needs both price and quantity, so an offer whose missing value was
                    // never known before is skipped.
                    if (uploadPrice == null || uploadStock == null)
                    {
                        skippedLogs.Add(string.Concat(GetOfferText(offer), "YZFCy",
                            uploadPrice == null ? "YZFC0" : "YZFC8", "YZFC_"));
                        continue;
                    }

                    updates.Add((offer, BestBuyOfferBuilder.BuildOffer(account, offer, uploadPrice.Value, uploadStock.Value), priceChanged, stockChanged));
                }
                catch (Exception ex)
                {
                    // A failure on one offer is counted and logged without stopping the rest of
                    // the batch.
                    result.Failed++;
                    await _logService.LogAsync(account, BestBuyLogType.PriceStock, BestBuyLogLevel.Error,
                        string.Concat("YZK2_", GetOfferText(offer), "YZK2y", ex.Message), ex.ToString(),
                        productId: offer.ProductId, sku: offer.Gtin);
                }
            }

            // An explicit list is handled in a single pass.
            if (offers != null)
                break;
        }

        if (offers == null)
            _priceStockCursors[account.Id] = updates.Count >= maxUpdates ? current : 0;

        if (skippedLogs.Any())
        {
            // Every skipped offer is counted, but the log detail lists at most 500 of them.
            result.Skipped += skippedLogs.Count;
            await _logService.LogAsync(account, BestBuyLogType.PriceStock, BestBuyLogLevel.Warning,
                $"{skippedLogs.Count}YZOKH",
                string.Join(Environment.NewLine, skippedLogs.Take(500)));
        }

        if (updates.Any())
        {
            result.Processed += updates.Count;
            var response = await _bestBuyHttpClient.PostOffersAsync(account, new OfferImportRequest
            {
                Offers = updates.Select(item => item.Line).ToList()
            });
            if (!response.IsSuccess)
            {
                // On a failed request no offer is updated, so the same changes are detected again
                // next time.
                result.Failed += updates.Count;
                await _logService.LogAsync(account, BestBuyLogType.PriceStock, BestBuyLogLevel.Error,
                    string.Concat("YZXs8", updates.Count, "YZXtG", response.Error),
                    response.FormatDetails());
            }
            else
            {
                var importId = response.Data.ImportId.Value;
                var sentUtc = DateTime.UtcNow;
                foreach (var update in updates)
                {
                    var offer = update.Offer;
                    var line = update.Line;
                    // The stored price and quantity become the baseline for the next change check,
                    // and the import id marks the offer as awaiting its import result.
                    offer.ImportId = importId;
                    offer.ImportSentOnUtc = sentUtc;
                    offer.LastPrice = line.Price;
                    offer.LastStock = line.Quantity;
                    await _offerService.UpdateOfferAsync(offer);
                }

                result.Succeeded += updates.Count;
                await _logService.LogAsync(account, BestBuyLogType.PriceStock, BestBuyLogLevel.Information,
                    string.Format(CultureInfo.InvariantCulture, "Yajvz", updates.Count, importId, updates.Count(item => item.PriceChanged), updates.Count(item => item.StockChanged)),
                    response.FormatDetails(), sku: importId.ToString(CultureInfo.InvariantCulture));
            }
        }
    }
}
