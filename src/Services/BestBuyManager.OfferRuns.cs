/*
 * Drives offer uploads: the scheduled run in UploadOffersAsync and the manual
 * EnqueueProductsAsync, UploadOffersNowAsync and UploadProductNowAsync, plus lookups used by them
 * and the other partial files. The scheduled run and UploadOffersNowAsync hold the shared
 * _offerRunLock for their whole body and release it in finally blocks. For each active account the
 * scheduled run reads import results, queues products automatically, checks the catalogue, selects
 * due offers then changed ones up to OffersPerRun, uploads and verifies them, and runs a catalogue
 * pass when the interval recorded in _lastCataloguePassUtc has elapsed. UploadProductNowAsync
 * chains enqueueing with an immediate upload of the product's offers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Marketplace.BestBuy.Domain;
using Nop.Core.Domain.Catalog;
using Nop.Services.Catalog;

namespace MelveVo.Plugin.Marketplace.BestBuy.Services
{
    public partial class BestBuyManager
    {
        #region Utilities

        /// <summary>
        /// Finds the product carrying the given store sku or reference.
        /// </summary>
        protected virtual async Task<(Product product, ProductAttributeCombination combination)> FindProductByReferenceAsync(BestBuyAccount account, string reference)
        {
            // A blank reference matches nothing.
            if (string.IsNullOrWhiteSpace(reference))
                return (null, null);

            var key = reference.Trim();

            // The account prefix must start the reference, compared case-insensitively, and is cut
            // off: prefix "AB-" and reference "ab-1234" give key "1234".
            var prefix = account.ReferencePrefix?.Trim() ?? string.Empty;
            if (!string.IsNullOrEmpty(prefix))
            {
                if (!key.StartsWith(prefix, StringComparison.InvariantCultureIgnoreCase))
                    return (null, null);

                key = key[prefix.Length..];
            }

            // A reference that consists only of the prefix leaves an empty key and matches
            // nothing.
            if (string.IsNullOrEmpty(key))
                return (null, null);

            var (product, combination) = await FindProductByKeyAsync(account, key);
            // A direct key match wins; a deleted product is treated as not found and falls through
            // to the suffix lookup.
            if (product is { Deleted: false })
                return (product, combination);

            //a combination's reference is the product key followed by the combination id, so
            //split it to find the product and its combination again
            var suffix = ReferenceSuffixRegex().Match(key);
            // The suffix lookup needs both a regex match and a combination id that parses as an
            // integer with invariant culture.
            if (suffix.Success &&
                int.TryParse(suffix.Groups["combinationId"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var combinationId))
            {
                var (keyProduct, _) = await FindProductByKeyAsync(account, suffix.Groups["baseKey"].Value);
                if (keyProduct is { Deleted: false })
                {
                    var keyCombination = await _productAttributeService.GetProductAttributeCombinationByIdAsync(combinationId);
                    // The combination is accepted only if it belongs to the product found for the
                    // base key; otherwise nothing matches.
                    if (keyCombination?.ProductId == keyProduct.Id)
                        return (keyProduct, keyCombination);
                }
            }

            return (null, null);
        }

        /// <summary>
        /// Groups offers by the account they belong to, resolving each account once.
        /// </summary>
        protected virtual async Task<IList<(BestBuyAccount account, IList<BestBuyOffer> offers)>> GroupByAccountAsync(IList<BestBuyOffer> offers)
        {
            var groups = new List<(BestBuyAccount, IList<BestBuyOffer>)>();
            // Accounts come from GetActiveAccountsAsync, so offers of any other account are
            // silently left out of the groups.
            var accounts = (await GetActiveAccountsAsync()).ToDictionary(account => account.Id);

            foreach (var byAccount in offers.GroupBy(offer => offer.AccountId))
            {
                if (!accounts.TryGetValue(byAccount.Key, out var account))
                    continue;

                groups.Add((account, byAccount.ToList()));
            }

            return groups;
        }

        #endregion

        #region Run

        /// <summary>
        /// Uploads the offers of the active accounts, reconciling earlier imports first, and
        /// refreshes each account's catalogue once its pass interval has elapsed.
        /// </summary>
        public virtual async Task<BestBuyRunResult> UploadOffersAsync(int? accountId = null, bool waitForRun = false)
        {
            var result = new BestBuyRunResult();

            //a run triggered from a page is given a chance to start once the current one finishes
            if (!await _offerRunLock.WaitAsync(waitForRun ? BestBuyDefaults.ManualRunWait : TimeSpan.Zero))
            {
                result.IsBusy = true;
                return result;
            }

            try
            {
                // The license is checked inside the lock here, and the finally block still
                // releases it on this early return.
                var licenseError = await CheckLicenseAsync();
                if (!string.IsNullOrEmpty(licenseError))
                {
                    result.Errors.Add(licenseError);
                    return result;
                }

                var settings = await LoadSettingsAsync();
                var accounts = await GetActiveAccountsAsync(accountId);

                foreach (var account in accounts)
                {
                    // Each account has its own try, so an exception is added to result and logged
                    // while the remaining accounts still run.
                    try
                    {
                        //offers imported since the last run are reconciled before new work is
                        //queued and uploaded
                        await ProcessImportResultsAsync(account);

                        if (account.OfferMode == OfferMode.Automatic)
                            await EnqueueAutomaticAsync(account);

                        await CheckCatalogAsync(account);

                        //bounds the rows in any one upload
                        var limit = Math.Max(1, settings.OffersPerRun);

                        // Offers due for upload are taken first and flagged as announced.
                        var offers = (await _offerService.GetOffersToUploadAsync(account.Id, DateTime.UtcNow, limit))
                            .Select(offer => (offer, announced: true))
                            .ToList();

                        //changed offers fill the remaining slots
                        if (offers.Count < limit)
                        {
                            offers.AddRange((await _offerService.GetChangedOffersAsync(account.Id, limit - offers.Count))
                                .Where(offer => offers.All(item => item.offer.Id != offer.Id))
                                .Select(offer => (offer, announced: false)));
                        }

                        await UploadOfferRowsAsync(account, offers, result);

                        await VerifyOffersAsync(account);

                        var now = DateTime.UtcNow;
                        // A pass is due when this instance has no stamp for the account or the
                        // stamp is older than CataloguePassInterval.
                        var passDue = !_lastCataloguePassUtc.TryGetValue(account.Id, out var lastCataloguePass) ||
                            lastCataloguePass < now.Add(-BestBuyDefaults.CataloguePassInterval);

                        // The pass runs only when the account has offers listed on the
                        // marketplace, and the stamp is set before it starts.
                        if (passDue && await _offerService.HasOffersOnBestBuyAsync(account.Id))
                        {
                            _lastCataloguePassUtc[account.Id] = now;
                            await RunCataloguePassAsync(account);
                        }
                    }
                    catch (Exception exception)
                    {
                        result.Errors.Add($"{account.Name}: {exception.Message}");
                        await _logService.LogAsync(account, BestBuyLogType.Offer, BestBuyLogLevel.Error,
                            $"An error occurred while uploading offers for account '{account.Name}'. {exception.Message}", exception.ToString());
                    }
                }
            }
            finally
            {
                _offerRunLock.Release();
            }

            return result;
        }

        #endregion

        #region Upload

        /// <summary>
        /// Queues the products for upload to the account.
        /// </summary>
        public virtual async Task<(int queued, IList<string> errors)> EnqueueProductsAsync(int accountId, IList<int> productIds)
        {
            var account = await _accountService.GetAccountByIdAsync(accountId);
            if (account is null)
                return (0, new List<string> { "The selected account could not be found." });

            var queued = 0;
            var errors = new List<string>();

            // Duplicate product ids are removed, and manual queuing passes requeue as true.
            foreach (var product in await _productService.GetProductsByIdsAsync(productIds.Distinct().ToArray()))
            {
                var (offers, productErrors) = await EnqueueProductAsync(account, product, true);
                queued += offers.Any() ? 1 : 0;
                errors.AddRange(productErrors);
            }

            // One warning line is written with every error message as its details; nothing is
            // logged when all products queued.
            if (errors.Any())
                await _logService.LogAsync(account, BestBuyLogType.Offer, BestBuyLogLevel.Warning,
                    $"{errors.Count} products could not be queued.", string.Join(Environment.NewLine, errors));

            return (queued, errors);
        }

        /// <summary>
        /// Uploads the specified offers immediately, regardless of their schedule.
        /// </summary>
        public virtual async Task<BestBuyRunResult> UploadOffersNowAsync(IList<int> offerIds)
        {
            var result = new BestBuyRunResult();
            // Offers are loaded before the license check, and an empty selection returns an empty
            // result without touching the lock.
            var offers = await _offerService.GetOffersByIdsAsync(offerIds);
            if (!offers.Any())
                return result;

            var licenseError = await CheckLicenseAsync();
            if (!string.IsNullOrEmpty(licenseError))
            {
                result.Errors.Add(licenseError);
                return result;
            }

            //the same upload lock the scheduled run holds, so two triggers serialise rather than race
            if (!await _offerRunLock.WaitAsync(BestBuyDefaults.ManualRunWait))
            {
                result.IsBusy = true;
                return result;
            }

            try
            {
                foreach (var (account, accountOffers) in await GroupByAccountAsync(offers))
                {
                    // Import results are read only for the import ids these offers carry.
                    await ProcessImportResultsAsync(account, accountOffers
                        .Where(offer => offer.ImportId.HasValue)
                        .Select(offer => offer.ImportId.Value)
                        .ToList());

                    //reloaded, so the offers carry any import the reconciliation just found
                    var toSend = new List<BestBuyOffer>();
                    // Reloaded after the import results, so the ImportId test below sees their
                    // effect.
                    foreach (var offer in await _offerService.GetOffersByIdsAsync(accountOffers.Select(offer => offer.Id).ToList()))
                    {
                        // An offer that still has an import id is counted as skipped and left
                        // unchanged.
                        if (offer.ImportId.HasValue)
                        {
                            result.Skipped++;
                            continue;
                        }

                        switch (offer.Status)
                        {
                            // Active and inactive offers keep their status; clearing DataHash and
                            // SubmittedOnUtc makes them count as unsent.
                            case BestBuyOfferStatus.Active:
                            case BestBuyOfferStatus.Inactive:
                                offer.DataHash = null;
                                offer.SubmittedOnUtc = null;

                                break;
                            //a skipped offer has its sku and title cleared so they are looked up again
                            default:
                                // Any other status is reset to Pending with zero attempts and no
                                // retry time; a skipped offer also loses its product sku and
                                // title.
                                if (offer.Status == BestBuyOfferStatus.Skipped)
                                {
                                    offer.ProductSku = null;
                                    offer.ProductTitle = null;
                                }

                                offer.Status = BestBuyOfferStatus.Pending;
                                offer.Attempts = 0;
                                offer.NextAttemptOnUtc = null;

                                break;
                        }

                        await _offerService.UpdateOfferAsync(offer);
                        toSend.Add(offer);
                    }

                    // A group above MaxRowsPerAdminRequest is counted as skipped and not uploaded,
                    // although the resets above are already saved.
                    if (toSend.Count > BestBuyDefaults.MaxRowsPerAdminRequest)
                    {
                        result.Skipped += toSend.Count;
                        continue;
                    }

                    // Only offers without a product sku go through the catalogue check.
                    await CheckCatalogAsync(account, toSend.Where(offer => string.IsNullOrEmpty(offer.ProductSku)).ToList(), result);

                    // Only offers that have a sku and are pending, active or inactive are
                    // uploaded, all flagged as announced.
                    var toUpload = toSend
                        .Where(offer => !string.IsNullOrEmpty(offer.ProductSku) &&
                            offer.Status is BestBuyOfferStatus.Pending or BestBuyOfferStatus.Active or BestBuyOfferStatus.Inactive)
                        .Select(offer => (offer, announced: true))
                        .ToList();

                    await UploadOfferRowsAsync(account, toUpload, result);
                }
            }
            finally
            {
                _offerRunLock.Release();
            }

            return result;
        }

        /// <summary>
        /// Uploads every offer for the product immediately, regardless of their schedule.
        /// </summary>
        public virtual async Task<BestBuyRunResult> UploadProductNowAsync(int accountId, int productId)
        {
            // Queued with requeue as true; any enqueue errors are appended to the upload result
            // afterwards.
            var (_, errors) = await EnqueueProductsAsync(accountId, new List<int> { productId });

            // Removed offers and skipped-product markers of the product are left out of the
            // upload.
            var offerIds = (await _offerService.GetOffersByProductAsync(productId, accountId))
                .Where(offer => offer.Status != BestBuyOfferStatus.Removed && !IsSkippedProductMarker(offer))
                .Select(offer => offer.Id)
                .ToList();

            var result = await UploadOffersNowAsync(offerIds);

            foreach (var error in errors)
                result.Errors.Add(error);

            return result;
        }

        #endregion
    }
}
