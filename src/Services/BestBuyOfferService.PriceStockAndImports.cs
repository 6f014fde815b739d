/*
 * Two per-account offer queries. One walks, page by page, through Active or Inactive offers that
 * have no import yet. The other lists import ids in order of when each import was first sent.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Marketplace.BestBuy.Domain;
using Nop.Core;
using Nop.Data;

namespace MelveVo.Plugin.Marketplace.BestBuy.Services
{
    /// <summary>
    /// Service to perform operations on BestBuyOffer
    /// </summary>
    public partial class BestBuyOfferService
    {
        /// <summary>
        /// Keyset paging: pass the last Id of the previous page as afterId, starting at 0; an empty
        /// page ends the walk. For ids 3, 7 and 9 with count 2, the first call gives 3 and 7, and
        /// afterId 7 then gives 9.
        /// </summary>
        public async Task<IList<BestBuyOffer>> GetNonInitializedOffersAsync(int accountId, int afterId, int count)
        {
            return await _offerRepository.Table.Where(offer => offer.AccountId == accountId && offer.Id > afterId && offer.ImportId == null && (offer.StatusId == (int)BestBuyOfferStatus.Active || offer.StatusId == (int)BestBuyOfferStatus.Inactive))
                .OrderBy(offer => offer.Id)
                .Take(count)
                .ToListAsync();
        }

        public async Task<IList<long>> GetLastImportIdsAsync(int accountId, int maxCount)
        {
            // The grouping runs in the query and gives one row per import with its earliest
            // ImportSentOnUtc. The ordering, the null filter and Take below run in memory, so
            // every import of the account is loaded first.
            var imports = await _offerRepository.Table
                .Where(offer => offer.AccountId == accountId && offer.ImportId != null)
                .GroupBy(offer => offer.ImportId)
                .Select(grp => new
                {
                    ImportId = grp.Key,
                    SentOnUtc = grp.Min(offer => offer.ImportSentOnUtc)
                })
                .ToListAsync();

            // The order is ascending, so maxCount keeps the earliest sent imports. Imports whose
            // sent time is null sort ahead of all dated ones.
            return imports
                .Where(import => import.ImportId != null)
                .OrderBy(import => import.SentOnUtc)
                .Select(import => import.ImportId!.Value)
                .Take(maxCount)
                .ToList();
        }

    }
}
