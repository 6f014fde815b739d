/*
 * Turns shop products into queued marketplace offer rows and moves existing rows into failed,
 * abandoned or skipped states. EnqueueProductAsync validates a product and saves one row for a
 * product without attribute combinations (combination id 0) or one row per usable combination,
 * returning validation problems as text instead of throwing. EnqueueAutomaticAsync feeds it a
 * batch of product ids chosen by the offer service and leaves a skipped-product marker for each
 * product that produced no row. FailOfferAsync and SkipOfferAsync persist a status change through
 * the offer service and optionally write an Offer log line.
 */
using MelveVo.Plugin.Marketplace.BestBuy.Domain;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Services.Catalog;
using Nop.Services.Logging;

namespace MelveVo.Plugin.Marketplace.BestBuy.Services;

public partial class BestBuyManager
{
    #region Utilities

    /// <summary>
    /// Returns the rows it saved together with one message per rejected product or combination;
    /// requeue is passed unchanged to SaveOfferRowAsync for every row.
    /// </summary>
    protected virtual async Task<(IList<BestBuyOffer> Offers, IList<string> Errors)> EnqueueProductAsync(BestBuyAccount account, Product product, bool requeue)
    {
        var offers = new List<BestBuyOffer>();
        var errors = new List<string>();
        // Uses null-conditional access because the name is formatted before the eligibility reason
        // has been checked.
        var productName = $"'{product?.Name}' (ID {product?.Id})";
        var ineligibilityReason = await GetIneligibilityReasonAsync(account,product);

        // A non-empty reason ends the call with that single error and no rows, before combinations
        // are loaded.
        if (!string.IsNullOrEmpty(ineligibilityReason))
        {
            errors.Add($"{productName}: {ineligibilityReason}");
            return (offers, errors);
        }

        var productText = $"'{product.Name}' (ID {product.Id})";
        var combinations = await _productAttributeService.GetAllProductAttributeCombinationsAsync(product.Id);
        // A product without attribute combinations gets exactly one offer row, keyed by
        // combination id 0.
        if (!combinations.Any())
        {
            var offerGtin = _offerBuilder.GetGtin(product);

            if (string.IsNullOrEmpty(offerGtin))
            {
                // A blank product GTIN is reported as missing; a non-blank one that GetGtin did
                // not return is reported as an unaccepted format.
                errors.Add(string.IsNullOrWhiteSpace(product.Gtin)
                    ? $"{productText}: GTIN is missing."
                    : $"{productText}: Best Buy only accepts numeric 8/12/13/14 digit GTINs, but the configured EAN/GTIN is '{product.Gtin}'.");

                return (offers, errors);
            }

            var offerReference = _offerBuilder.GetReference(account, product);

            if (string.IsNullOrEmpty(offerReference))
            {
                errors.Add($"{productText}: Best Buy SKU reference is missing. Enter it in {account.ProductKey} or use a source value that can fit Best Buy's 1-50 character SKU limit.");

                return (offers, errors);
            }

            // The skipped-product marker is removed only once a GTIN and reference exist, just
            // before the row is saved.
            await DeleteSkippedProductMarkerAsync(account, product.Id);
            // A null offer means the row was not saved, and the returned reason is reported for
            // the product.
            var (offer, reason) = await SaveOfferRowAsync(account, product.Id, 0, offerGtin, offerReference, requeue);

            if (offer == null)
                errors.Add($"{productText}: {reason}");
            else
                offers.Add(offer);

            return (offers, errors);
        }

        // The product is rejected as a whole only when no combination yields a GTIN. With three
        // combinations and one GTIN it continues: two errors are recorded and at most one row is
        // saved.
        if (!combinations.Any(combination => !string.IsNullOrEmpty(_offerBuilder.GetGtin(product, combination))))
        {
            errors.Add($"{productText}: combinations exist, but none have an attribute/product GTIN configured.");
            return (offers, errors);
        }

        // Deleted once for the product, before the loop, so the marker goes even if every
        // combination later fails its reference check.
        await DeleteSkippedProductMarkerAsync(account, product.Id);

        // Each combination is validated on its own; a failing one adds an error and the loop
        // continues with the next.
        foreach (var combination in combinations)
        {
            var gtin = _offerBuilder.GetGtin(product, combination);
            if (string.IsNullOrEmpty(gtin))
            {
                errors.Add($"{productText} / combination {combination.Id}: GTIN is missing or has an invalid Best Buy format.");
                continue;
            }

            var reference = _offerBuilder.GetReference(account, product, combination);

            if (string.IsNullOrEmpty(reference))
            {
                errors.Add($"{productText} / combination {combination.Id}: Best Buy SKU reference is missing. Enter it in {account.ProductKey} or use a source value that can fit Best Buy's 1-50 character SKU limit.");

                continue;
            }

            var (offer, reason) = await SaveOfferRowAsync(account, product.Id, combination.Id, gtin, reference, requeue);

            if (offer == null)
                errors.Add($"{productText} / combination {combination.Id}: {reason}");
            else
                offers.Add(offer);
        }

        return (offers, errors);
    }

    protected virtual async Task EnqueueAutomaticAsync(BestBuyAccount account)
    {
        // Asks the offer service for at most AutoEnqueuePerRun product ids for this account.
        var productIds = await _offerService.GetProductIdsToListAsync(account, BestBuyDefaults.AutoEnqueuePerRun);
        if (!productIds.Any())
            return;

        var queued = 0;
        var errors = new List<string>();

        foreach (var product in await _productService.GetProductsByIdsAsync(productIds.ToArray()))
        {
            // Automatic queuing passes requeue as false, unlike the manual EnqueueProductsAsync.
            var (offers, productErrors) = await EnqueueProductAsync(account, product, false);
            // Counts products, not rows: a product that yields three combination offers adds one.
            queued += offers.Any() ? 1 : 0;
            errors.AddRange(productErrors);

            // A product with no saved row gets a skipped marker carrying its error messages.
            if (!offers.Any())
                await SaveSkippedProductMarkerAsync(account, product, productErrors);
        }

        // One log line per run, raised to Warning when any error was collected, with all messages
        // joined by newlines as details.
        await _logService.LogAsync(account, BestBuyLogType.Offer, errors.Any() ? BestBuyLogLevel.Warning : BestBuyLogLevel.Information,
            $"Queued {queued} Best Buy products/combinations" +
            (errors.Any() ? $" with {errors.Count} validation warning(s)" : string.Empty),
            errors.Any() ? string.Join(Environment.NewLine, errors) : null);
    }

    /// <summary>
    /// Counts a failed attempt and clears ImportId and ImportSentOnUtc, so the offer is no longer
    /// treated as awaiting an import result.
    /// </summary>
    protected virtual async Task FailOfferAsync(BestBuyAccount account, BestBuyOffer offer, string error, string? details = null, bool log = true)
    {
        var settings = await LoadSettingsAsync();
        // A MaxAttempts of zero or below is treated as 1, so the first failure abandons the offer.
        var maxAttempts = Math.Max(1, settings.MaxAttempts);

        offer.Attempts++;
        // The error is truncated to 4000 characters before it is stored.
        offer.LastError = CommonHelper.EnsureMaximumLength(error, 4000);
        offer.ImportId = null;
        offer.ImportSentOnUtc = null;

        // With maxAttempts 3, attempts 1 and 2 set Error with a retry time of GetRetryDelay(1) and
        // GetRetryDelay(2) from now; attempt 3 sets Abandoned with no retry time.
        if (offer.Attempts >= maxAttempts)
        {
            offer.Status = BestBuyOfferStatus.Abandoned;
            offer.NextAttemptOnUtc = null;
        }
        else
        {
            offer.Status = BestBuyOfferStatus.Error;
            offer.NextAttemptOnUtc = DateTime.UtcNow.Add(GetRetryDelay(offer.Attempts));
        }

        await _offerService.UpdateOfferAsync(offer);

        if (log)
        {
            await _logService.LogAsync(account, BestBuyLogType.Offer, BestBuyLogLevel.Error,
                $"Offer {GetOfferText(offer)}, attempt {offer.Attempts} of {maxAttempts}: {error}",
                details, 0, offer.ProductId, offer.Gtin);
        }
    }

    /// <summary>
    /// Unlike FailOfferAsync, leaves Attempts and the import fields untouched and schedules no
    /// retry.
    /// </summary>
    protected virtual async Task SkipOfferAsync(BestBuyAccount account, BestBuyOffer offer, string reason, bool log = true)
    {
        offer.Status = BestBuyOfferStatus.Skipped;
        offer.LastError = CommonHelper.EnsureMaximumLength(reason, 4000);
        offer.NextAttemptOnUtc = null;

        await _offerService.UpdateOfferAsync(offer);

        if (log)
        {
            await _logService.LogAsync(account, BestBuyLogType.Offer, BestBuyLogLevel.Warning,
                $"Offer {GetOfferText(offer)} was skipped: {reason}", null, 0, offer.ProductId, offer.Gtin);
        }
    }

    #endregion
}
