/*
 * Queries stored marketplace offers: a bounded batch of offers that need to be sent, and a single
 * offer looked up by account and exact barcode.
 */
using MelveVo.Plugin.Marketplace.BestBuy.Domain;
using Nop.Core.Domain.Catalog;
using Nop.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Marketplace.BestBuy.Services;

public partial class BestBuyOfferService
{
    /// <summary>
    /// An offer qualifies when it is in no pending import, is Active or Inactive, and was never
    /// submitted or its product changed after submission; the inner join drops offers whose product
    /// row is gone, and the lowest Ids come first, up to maxCount.
    /// </summary>
    public async Task<IList<BestBuyOffer>> GetEligibleOffersAsync(int accountId, int maxCount)
    {
        var query = from offer in _offerRepository.Table
                    join product in _productRepository.Table
                        on offer.ProductId equals product.Id
                    where offer.AccountId == accountId &&
                          offer.ImportId == null &&
                          (offer.StatusId == (int)BestBuyOfferStatus.Active || offer.StatusId == (int)BestBuyOfferStatus.Inactive)  &&
                          (offer.SubmittedOnUtc == null || product.UpdatedOnUtc > offer.SubmittedOnUtc)
                    orderby offer.Id
                    select offer;

        return await query.Take(maxCount).ToListAsync();
    }


    /// <summary>
    /// The barcode is trimmed but not normalized, so only exact stored values match; a blank value
    /// returns null, and with several matches no order is set.
    /// </summary>
    public async Task<BestBuyOffer?> GetOfferAsync(int accountId, string gtin)
    {
        if (string.IsNullOrWhiteSpace(gtin))
            return null;  
        gtin = gtin.Trim();
        return await _offerRepository.Table.FirstOrDefaultAsync(x =>
            x.AccountId == accountId &&
            x.Gtin == gtin);
    }
}
