/*
 * Checks locally stored marketplace offers against the shop-offer listing Best Buy returns and
 * records what it finds. Each offer in the batch is looked up by its Reference. A match is applied
 * to the offer and saved. A missing offer leads to one of three outcomes depending on its status
 * and whether an import is pending: it is failed, marked as not found, or only time-stamped. Each
 * offer runs inside its own try/catch, so one bad offer does not stop the loop. The optional run
 * result's Processed, Succeeded, Failed and Skipped counters are updated as it goes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Marketplace.BestBuy.Api;
using MelveVo.Plugin.Marketplace.BestBuy.Domain;
using MelveVo.Plugin.Marketplace.BestBuy.Domain.Localization;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Orders;
using Nop.Services.Common;
using Nop.Services.Media;
using Nop.Services.Orders;
using Nop.Services.Security;
using Nop.Services.Shipping;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Marketplace.BestBuy.Services;

/// <summary>
/// Represents the facade that composes of all the BestBuy services.
/// </summary>
public partial class BestBuyManager
{
    /// <summary>
    /// Runs the offer status updater.
    /// </summary>
    /// <param name="account">BestBuy account.</param>
    /// <param name="offers">Offers to process, or <c>null</c> to process per run limit.</param>
    /// <param name="result">Optional result tracking object.</param>
    public virtual async Task VerifyOffersAsync(BestBuyAccount account, IList<BestBuyOffer> offers = null, BestBuyRunResult result = null)
    {
        // When no offers are passed in, a batch of up to StatusRefreshPerRun offers is loaded
        // using a cutoff of now minus StatusRefreshInterval. For example, with a one-hour interval
        // at 12:00 UTC the cutoff passed is 11:00 UTC.
        offers ??= await _offerService.GetOffersToVerifyAsync(account.Id, DateTime.UtcNow.Add(-BestBuyDefaults.StatusRefreshInterval),
            BestBuyDefaults.StatusRefreshPerRun);

        foreach (var offer in offers)
        {
            try
            {
                // The result object is optional, so every counter update is guarded by a null
                // check; Processed is counted before the call so that failures and exceptions are
                // included in it.
                if (result != null)
                    result.Processed++;

                // The marketplace is queried with the offer's Reference, and the reply may hold
                // several offers, so the exact match is picked out below.
                var response = await _bestBuyHttpClient.GetOffersAsync(account, offer.Reference, 10, 0);
                if (!response.IsSuccess)
                {
                    if (result != null)
                        result.Failed++;

                    // A failed API call is only logged and counted; the offer itself is not saved,
                    // so its stored state stays as it was.
                    await _logService.LogAsync(account, BestBuyLogType.Offer, BestBuyLogLevel.Error,
                        await _localizationService.GetResourceAsync(BestBuyLocalizationDefaults.OfferStateRefreshFailed) +
                        GetOfferText(offer) +
                        await _localizationService.GetResourceAsync(BestBuyLocalizationDefaults.OfferStateRefreshFailedGot) +
                        response.Error,
                            response.FormatDetails(),
                            0, offer.ProductId, offer.Gtin);

                    continue;
                }

                // Matching uses exact, case-sensitive string equality between the shop SKU and the
                // local Reference; a null Data or Offers collection counts as no match.
                var shopOffer = response.Data?.Offers?.FirstOrDefault(x => x.ShopSku == offer.Reference);
                if (shopOffer != null)
                {
                    // ApplyShopOffer copies the marketplace data onto the offer; its return value
                    // is compared with the offer's status after the call to decide whether a
                    // change is logged.
                    var status = ApplyShopOffer(offer, shopOffer);

                    await _offerService.UpdateOfferAsync(offer);
                    if (result != null)
                        result.Succeeded++;

                    // A status change is logged as a warning when the offer is now Inactive, with
                    // LastError appended, and as information otherwise. A found offer counts as
                    // succeeded whether or not its status changed.
                    if (status != offer.Status)
                    {
                        await _logService.LogAsync(account, BestBuyLogType.Offer,
                            offer.Status == BestBuyOfferStatus.Inactive
                                ? BestBuyLogLevel.Warning
                                : BestBuyLogLevel.Info,
                            offer.Status != BestBuyOfferStatus.Inactive
                                ? await _localizationService.GetResourceAsync(BestBuyLocalizationDefaults.OfferStateWasChanged) +
                                  $"{GetOfferText(offer)}" +
                                  await _localizationService.GetResourceAsync(BestBuyLocalizationDefaults.OfferStateWasChangedOfferId) +
                                  offer.BestBuyOfferId +
                                  await _localizationService.GetResourceAsync(BestBuyLocalizationDefaults.OfferStateWasChangedProductSku) +
                                  offer.ProductSku +
                                  await _localizationService.GetResourceAsync(BestBuyLocalizationDefaults.OfferStateWasChangedActive)
                                : await _localizationService.GetResourceAsync(BestBuyLocalizationDefaults.OfferStateWasChanged) +
                                  GetOfferText(offer) +
                                  await _localizationService.GetResourceAsync(BestBuyLocalizationDefaults.OfferStateWasChangedInactive) +
                                  offer.LastError,
                            null,
                            0, offer.ProductId, offer.Gtin);
                    }

                    continue;
                }

                // A Submitted offer with no pending import should already exist on the
                // marketplace, so its absence is treated as a failed creation and passed to
                // FailOfferAsync.
                if (offer.Status == BestBuyOfferStatus.Submitted && !offer.ImportId.HasValue)
                {
                    if (result != null)
                        result.Failed++;

                    await FailOfferAsync(account, offer,
                        await _localizationService.GetResourceAsync(BestBuyLocalizationDefaults.OfferNotCreated),
                        response.FormatDetails(), true);
                    continue;
                }

                // An Active or Inactive offer that has vanished from the marketplace, with no
                // import in progress that could explain it, is marked as not found and logged as
                // an unexpected change; the run still counts it as succeeded.
                if ((offer.Status == BestBuyOfferStatus.Active ||
                     offer.Status == BestBuyOfferStatus.Inactive) &&
                    !offer.ImportId.HasValue)
                {
                    await MarkOfferNotFoundAsync(offer);

                    if (result != null)
                        result.Succeeded++;

                    await _logService.LogAsync(account, BestBuyLogType.Offer, BestBuyLogLevel.Warning,
                        await _localizationService.GetResourceAsync(BestBuyLocalizationDefaults.OfferStateWasChanged) +
                        GetOfferText(offer) +
                        await _localizationService.GetResourceAsync(BestBuyLocalizationDefaults.OfferStateUnexpectedlyChanged),
                        response.FormatDetails(),
                        0, offer.ProductId, offer.Gtin);
                    continue;
                }

                // In every other case, such as an offer whose import is still pending, only the
                // check time is stamped and saved, and the offer counts as skipped.
                offer.LastStatusCheckUtc = DateTime.UtcNow;
                await _offerService.UpdateOfferAsync(offer);

                if (result != null)
                    result.Skipped++;
            }
            catch (Exception ex)
            {
                // An exception adds to Failed after Processed was already counted. Counters
                // incremented earlier in the same iteration are not rolled back.
                if (result != null)
                    result.Failed++;
                
                await _logService.LogAsync(account, BestBuyLogType.Offer, BestBuyLogLevel.Error,
                    await _localizationService.GetResourceAsync(BestBuyLocalizationDefaults.OfferStateRefreshFailed) +
                     GetOfferText(offer) +
                     await _localizationService.GetResourceAsync(BestBuyLocalizationDefaults.OfferStateRefreshFailedException) +
                     ex.Message,
                     ex.ToString(),
                     0, offer.ProductId, offer.Gtin);
            }
        }
    }
}
