using System.Linq;
using MelveVo.Plugin.Marketplace.BestBuy.Domain;

namespace MelveVo.Plugin.Marketplace.BestBuy.Services;

public partial class BestBuyOfferService
{
    /// <summary>
    /// Gets the offers waiting to be uploaded
    /// </summary>
    /// <param name="accountId">Account identifier</param>
    /// <param name="maxCount">Maximum number of items</param>
    public async Task<IList<BestBuyOffer>> GetExportOffersAsync(int accountId, int maxCount)
    {
        var utcNow = DateTime.UtcNow;

        return await _offerRepository.Table
            .Where(o => o.AccountId == accountId
                && o.ImportId == null
                && o.ProductSku != null && o.ProductSku != string.Empty
                && (o.StatusId == (int)BestBuyOfferStatus.Pending
                    || (o.StatusId == (int)BestBuyOfferStatus.Error
                        && (o.NextAttemptOnUtc == null || o.NextAttemptOnUtc <= utcNow))))
            .OrderBy(o => o.Id)
            .Take(maxCount)
            .ToListAsync();
    }

    /// <summary>
    /// Gets the offers waiting for a status check on Best Buy
    /// </summary>
    /// <param name="accountId">Account identifier</param>
    /// <param name="checkedBeforeUtc">Last status check before this time</param>
    /// <param name="maxCount">Maximum number of items</param>
    public async Task<IList<BestBuyOffer>> GetOffersForStatusCheckAsync(int accountId, DateTime checkedBeforeUtc, int maxCount)
    {
        return await _offerRepository.Table
            .Where(o => o.AccountId == accountId
                && o.ImportId == null
                && (((o.StatusId == (int)BestBuyOfferStatus.Submitted
                        || o.StatusId == (int)BestBuyOfferStatus.Inactive
                        || o.StatusId == (int)BestBuyOfferStatus.Active)
                    && o.LastStatusCheckUtc == null)
                    || ((o.StatusId == (int)BestBuyOfferStatus.Inactive
                        || o.StatusId == (int)BestBuyOfferStatus.Active)
                    && o.LastStatusCheckUtc < checkedBeforeUtc)))
            .OrderBy(o => o.LastStatusCheckUtc != null)
            .ThenBy(o => o.LastStatusCheckUtc)
            .ThenBy(o => o.Id)
            .Take(maxCount)
            .ToListAsync();
    }
}
