using System.Linq;
using MelveVo.Plugin.Marketplace.BestBuy.Domain;

namespace MelveVo.Plugin.Marketplace.BestBuy.Services;

public partial class BestBuyOfferService
{
    /// <summary>
    /// Получить список ожидащих выгрузки офферов 
    /// </summary>
    /// <param name="accountId">Id аккаунта</param>
    /// <param name="maxCount">Максимальное количество элементов</param>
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
    /// Получить список ожидащих проверки статуса в BestBuy
    /// </summary>
    /// <param name="accountId">Id аккаунта</param>
    /// <param name="checkedBeforeUtc">Последняя проверка статуса до этого времени</param>
    /// <param name="maxCount">Максимальное количество элементов</param>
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
