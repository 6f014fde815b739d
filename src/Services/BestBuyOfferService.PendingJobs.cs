/*
 * Two account-wide offer operations. One tells whether any offer is Active or Inactive. The other
 * resets every Error or Abandoned offer to Pending, clearing its attempts and retry time.
 */
using MelveVo.Plugin.Marketplace.BestBuy.Domain;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Marketplace.BestBuy.Services;

public partial class BestBuyOfferService
{
    public async Task<bool> AnyPendingJobForAccountAsync(int accountId)
    {
        return await _offerRepository.Table.AnyAsync(x => x.AccountId == accountId && (x.StatusId == (int)BestBuyOfferStatus.Active || x.StatusId == (int)BestBuyOfferStatus.Inactive));
    }

    public async Task<int> RequeueAllInProgressAsync(int accountId)
    {
        var offers = await _offerRepository.Table
            .Where(x => x.AccountId == accountId && (x.StatusId == (int)BestBuyOfferStatus.Error || x.StatusId == (int)BestBuyOfferStatus.Abandoned))
            .ToListAsync();

        // Pending is picked up by the export and create queries without looking at
        // NextAttemptOnUtc, so reset offers are eligible at once.
        foreach (var o in offers)
        {
            o.Status = BestBuyOfferStatus.Pending;
            o.Attempts = 0;
            o.NextAttemptOnUtc = null;
            o.UpdatedOnUtc = DateTime.UtcNow;
        }

        // The batch update is skipped when nothing matched, and the count then returned is 0.
        if (offers.Any())
            await _offerRepository.UpdateAsync(offers, false);

        return offers.Count;
    }
}
