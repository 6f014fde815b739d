/*
 * Gives three lists of one account's offers. The first looks offers up by reference, querying in
 * batches of 500. The second takes offers with no product SKU that are pending, or in error with
 * their retry time reached, oldest id first up to a limit. The third takes every offer that is
 * Active or Inactive.
 */
using MelveVo.Plugin.Marketplace.BestBuy.Domain;
using Nop.Core;
using Nop.Data;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Marketplace.BestBuy.Services
{
    /// <summary>
    /// Represents BestBuy offer service
    /// </summary>
    public partial class BestBuyOfferService
    {
        #region Methods

        /// <summary>
        /// Gets offers by accountId and reference list
        /// </summary>
        public virtual async Task<IList<BestBuyOffer>> GetOfferListByReferenceAsync(int accountId, IList<string> references)
        {
            // Blank entries are dropped and the rest trimmed before Distinct, so " a" and "a"
            // count once. A null or all-blank list ends with an empty array, so no query runs and
            // the result is empty.
            var distinctReferences = (references ?? Array.Empty<string>())
                .Where(reference => !string.IsNullOrWhiteSpace(reference))
                .Select(reference => reference.Trim())
                .Distinct()
                .ToArray() ?? Array.Empty<string>();

            var offers = new List<BestBuyOffer>();
            // Each chunk of up to 500 references is one query, so 1,200 references make queries of
            // 500, 500 and 200. The references are distinct, so an offer can match in only one
            // chunk and none is added twice.
            foreach (var chunk in distinctReferences.Chunk(500))
            {
                var chunkOffers = await _offerRepository.Table
                    .Where(offer => offer.AccountId == accountId && chunk.Contains(offer.Reference))
                    .ToListAsync();

                offers.AddRange(chunkOffers);
            }

            return offers;
        }

        /// <summary>
        /// Gets offers pending for create
        /// </summary>
        public virtual async Task<IList<BestBuyOffer>> GetOfferListPendingForCreateAsync(int accountId, DateTime utcNow, int maxCount)
        {
            // This is the counterpart of the export query: only offers with a null or empty
            // ProductSku qualify. An Error offer comes back once NextAttemptOnUtc is null or not
            // later than the utcNow the caller passes. Ordering by Id before Take makes each batch
            // the oldest eligible offers.
            var offers = await _offerRepository.Table
                .Where(offer => offer.AccountId == accountId
                    && offer.ImportId == null
                    && (offer.ProductSku == null || offer.ProductSku == string.Empty)
                    && (offer.StatusId == (int)BestBuyOfferStatus.Pending
                        || (offer.StatusId == (int)BestBuyOfferStatus.Error
                            && (offer.NextAttemptOnUtc == null
                                || offer.NextAttemptOnUtc <= utcNow))))
                .OrderBy(offer => offer.Id)
                .Take(maxCount)
                .ToListAsync();

            return offers;
        }

        /// <summary>
        /// Gets offers pending for update
        /// </summary>
        public virtual async Task<IList<BestBuyOffer>> GetOfferListPendingForUpdateAsync(int accountId)
        {
            // There is no ordering or limit, so every Active or Inactive offer of the account is
            // loaded in one query.
            var offers = await _offerRepository.Table
                .Where(offer => offer.AccountId == accountId
                    && (offer.StatusId == (int)BestBuyOfferStatus.Active
                        || offer.StatusId == (int)BestBuyOfferStatus.Inactive))
                .ToListAsync();

            return offers;
        }

        #endregion
    }
}
