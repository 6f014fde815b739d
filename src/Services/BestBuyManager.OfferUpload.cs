using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Marketplace.BestBuy.Api;
using MelveVo.Plugin.Marketplace.BestBuy.Domain;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Directory;
using Nop.Core.Events;
using Nop.Services.Catalog;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Stores;
using Nop.Web.Framework.Controllers;

namespace MelveVo.Plugin.Marketplace.BestBuy.Services
{
    /// <summary>
    /// Main manager for Best Buy
    /// </summary>
    public partial class BestBuyManager
    {
        #region Methods

        /// <summary>
        /// Uploads a 100-offer chunk to the Best Buy Marketplace and records the resulting import identifiers
        /// </summary>
        /// <param name="account">Account</param>
        /// <param name="offers">Offer candidates together with a flag indicating whether the offer should be retried immediately (created by this run)</param>
        /// <param name="result">Run result to update with the upload outcome</param>
        protected virtual async Task UploadOfferRowsAsync(BestBuyAccount account, IList<(BestBuyOffer Offer, bool IsNew)> offers, BestBuyRunResult result)
        {
            if (!offers.Any())
                return;

            var (products, combinations) = await LoadOfferProductsAsync(offers.Select(item => item.Offer).ToList());
            var currency = await _offerBuilder.GetCurrencyAsync(account);
            var import = new List<(BestBuyOffer Offer, OfferImportLine Line, string Hash)>();

            foreach (var (offer, isNew) in offers.OrderBy(item => item.Offer.Id))
            {
                result.Processed++;

                try
                {
                    var prepared = await PrepareOfferUploadAsync(account, offer, products.GetValueOrDefault(offer.ProductId), combinations.GetValueOrDefault(offer.CombinationId), currency, isNew);
                    if (prepared.HasValue)
                    {
                        if (prepared.Value.Line == null)
                        {
                            if (prepared.Value.Failed)
                                result.Failed++;
                            else
                                result.Skipped++;
                        }
                        else
                            import.Add((offer, prepared.Value.Line, prepared.Value.Hash));
                    }
                    else
                        result.Skipped++;
                }
                catch (Exception exc)
                {
                    result.Failed++;
                    await FailOfferAsync(account, offer, exc.Message, exc.ToString(), true);
                }
            }

            if (!import.Any())
                return;

            var request = new OfferImportRequest { Offers = import.Select(item => item.Line).ToList() };
            var response = await _bestBuyHttpClient.PostOffersAsync(account, request);
            if (!response.IsSuccess)
            {
                result.Failed += import.Count;

                foreach (var item in import)
                {
                    var offer = item.Offer;
                    if (offer.Status == BestBuyOfferStatus.Active || offer.Status == BestBuyOfferStatus.Inactive)
                    {
                        offer.LastError = CommonHelper.EnsureMaximumLength($"Marketplace offer upload failed: {response.Error}", 4000);
                        //the upload payload never reached the marketplace, so force the next run to rebuild and resubmit it
                        offer.DataHash = null;

                        await _offerService.UpdateOfferAsync(offer);
                    }
                    else
                        await FailOfferAsync(account, offer, response.Error, null, false);
                }

                await _logService.LogAsync(account, BestBuyLogType.Upload, BestBuyLogLevel.Error, $"{import.Count} offers could not be uploaded to Best Buy: {response.Error}", response.FormatDetails());
                return;
            }

            var importId = response.Data.ImportId!.Value;
            var utcNow = DateTime.UtcNow;
            foreach (var (offer, line, hash) in import)
            {
                //active and inactive offers keep their current status while the new state is being processed
                switch (offer.Status)
                {
                    case BestBuyOfferStatus.Active:
                    case BestBuyOfferStatus.Inactive:
                        break;
                    default:
                        offer.Status = BestBuyOfferStatus.Submitted;
                        break;
                }

                offer.ImportId = importId;
                offer.ImportSentOnUtc = utcNow;
                offer.DataHash = hash;
                offer.LastPrice = line.Price;
                offer.LastStock = line.Quantity;
                offer.Attempts = 0;
                offer.NextAttemptOnUtc = null;
                offer.LastError = null;
                offer.SubmittedOnUtc = utcNow;

                await _offerService.UpdateOfferAsync(offer);
            }

            result.Succeeded += import.Count;
            await _logService.LogAsync(account, BestBuyLogType.Upload, BestBuyLogLevel.Information, $"{import.Count} offers submitted to Best Buy, import {importId}", response.FormatDetails(), sku: importId.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Evaluates a single offer candidate and builds the row to upload when all conditions are met
        /// </summary>
        /// <param name="account">Account</param>
        /// <param name="offer">Offer</param>
        /// <param name="product">Product</param>
        /// <param name="combination">Combination</param>
        /// <param name="currency">Currency</param>
        /// <param name="force">A value indicating whether the offer is uploaded regardless of its stored hash (offer created by this run)</param>
        /// <returns>Offer import line, payload hash and a flag indicating whether the offer should be counted as failed; <c>null</c> when the offer is not eligible for upload</returns>
        protected virtual async Task<(OfferImportLine Line, string Hash, bool Failed)?> PrepareOfferUploadAsync(BestBuyAccount account, BestBuyOffer offer, Product product, ProductAttributeCombination combination, Currency currency, bool force)
        {
            if (IsSkippedProductMarker(offer))
            {
                await SkipOfferAsync(account, offer, offer.LastError ?? "The product is skipped for Best Buy", true);
                return null;
            }

            var reason = await GetIneligibilityReasonAsync(account, product);
            if (String.IsNullOrEmpty(reason) && offer.CombinationId > 0 && combination == null)
                reason = "Product attribute combination not found";

            if (!String.IsNullOrEmpty(reason))
            {
                //the offer is already on the marketplace: keep it and record the reason
                if (IsOfferedOnBestBuy(offer))
                {
                    offer.NextAttemptOnUtc = null;
                    offer.SubmittedOnUtc = DateTime.UtcNow;
                    offer.LastError = CommonHelper.EnsureMaximumLength(reason, 4000);
                    await _offerService.UpdateOfferAsync(offer);

                    if (force)
                        await _logService.LogAsync(account, BestBuyLogType.Upload, BestBuyLogLevel.Warning, $"Offer {GetOfferText(offer)} is not eligible for Best Buy ({reason}); it stays on the marketplace", productId: offer.ProductId, sku: offer.Gtin);
                }
                else
                    await SkipOfferAsync(account, offer, reason, true);

                return null;
            }

            var hash = BestBuyOfferBuilder.ComputeDataHash(account, offer);

            //offer documents are incremental: resubmit the existing key only when its content changed
            if (!force && (offer.Status == BestBuyOfferStatus.Active || offer.Status == BestBuyOfferStatus.Inactive))
            {
                if (String.Equals(offer.DataHash, hash, StringComparison.InvariantCultureIgnoreCase))
                {
                    offer.SubmittedOnUtc = DateTime.UtcNow;
                    await _offerService.UpdateOfferAsync(offer);
                    return null;
                }
            }

            var (price, priceError) = await _offerBuilder.GetPriceAsync(account, currency, product, combination);
            int? stock = await _offerBuilder.GetStockAsync(account, product, combination, offer.CombinationId > 0);

            //keep the price on the marketplace unchanged when price uploads are disabled for the account
            if ((offer.Status == BestBuyOfferStatus.Active || offer.Status == BestBuyOfferStatus.Inactive) && !account.UploadPrices)
            {
                if (offer.LastPrice.HasValue)
                    price = offer.LastPrice;
            }

            //keep the stock on the marketplace unchanged when stock uploads are disabled for the account
            if ((offer.Status == BestBuyOfferStatus.Active || offer.Status == BestBuyOfferStatus.Inactive) && !account.UploadStock)
            {
                if (offer.LastStock.HasValue)
                    stock = offer.LastStock;
            }

            if (!price.HasValue)
            {
                await FailOfferAsync(account, offer, "The offer was not sent to Best Buy: " + priceError, null, true);
                return (null, null, true);
            }

            return (BestBuyOfferBuilder.BuildOffer(account, offer, price.Value, stock, null), hash, false);
        }

        /// <summary>
        /// Checks the status of the processed Marketplace offer import requests
        /// </summary>
        /// <param name="account">Account</param>
        /// <param name="importIds">Already loaded import identifiers; <c>null</c> to load the pending ones from the database</param>
        protected virtual async Task ProcessImportResultsAsync(BestBuyAccount account, IList<long> importIds = null)
        {
            await _importResultsLock.WaitAsync();

            try
            {
                importIds ??= await _offerService.GetPendingImportIdsAsync(account.Id, BestBuyDefaults.MaxImportChecksPerRun);
                foreach (var importId in importIds.Distinct().Take(BestBuyDefaults.MaxImportChecksPerRun))
                {
                    try
                    {
                        await ProcessImportResultAsync(account, importId);
                    }
                    catch (Exception exc)
                    {
                        await _logService.LogAsync(account, BestBuyLogType.Upload, BestBuyLogLevel.Error, $"Error while processing Marketplace offer import {importId}: {exc.Message}", exc.ToString(), sku: importId.ToString(CultureInfo.InvariantCulture));
                    }
                }
            }
            finally
            {
                _importResultsLock.Release();
            }
        }

        #endregion
    }
}
