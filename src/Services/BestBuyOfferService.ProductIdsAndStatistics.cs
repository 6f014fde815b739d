/*
 * Picks products that an account has no offer for yet and counts existing offers per account and
 * status. Both methods build LINQ queries over the repositories and run them asynchronously.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Marketplace.BestBuy.Domain;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Data;

namespace MelveVo.Plugin.Marketplace.BestBuy.Services
{
    public partial class BestBuyOfferService
    {
        public async Task<IList<int>> GetAssociatedProductIdsForAccountAsync(BestBuyAccount account, int maxCount)
        {
            // Nothing runs here; the combination filter is nested into the product query below and
            // evaluated there.
            var combinations = _productAttributeCombinationRepository.Table
                .Where(pac => pac.Gtin != null && pac.Gtin != string.Empty);

            // A product qualifies through its own GTIN or through any combination that has one.
            var query = _productRepository.Table
                .Where(p => !p.Deleted && p.Published && p.VisibleIndividually &&
                    p.ProductTypeId == (int)ProductType.SimpleProduct &&
                    (
                        (p.Gtin != null && p.Gtin != string.Empty) ||
                        (combinations.Any(pac => pac.ProductId == p.Id))
                    )
                );

            // apply store mapping
            query = await _storeMappingService.ApplyStoreMapping(query, account.StoreId);

            // get offers
            var offers = _offerRepository.Table
                .Where(o => o.AccountId == account.Id);

            // get products without offers
            query = query.Where(p => !offers.Any(o => o.ProductId == p.Id));

            // Ordering by Id before Take means the same products come back in the same order
            // across calls; a maxCount of 0 returns an empty list.
            return await query
                .OrderBy(p => p.Id)
                .Select(p => p.Id)
                .Take(maxCount)
                .ToListAsync();
        }

        public async Task<IList<(int accountId, BestBuyOfferStatus status, int count)>> GetOfferStatisticsAsync()
        {
            // The grouping and counting are done in the query, so only one row per account and
            // status pair is loaded.
            var query = await _offerRepository.Table
                .GroupBy(o => new { o.AccountId, o.StatusId })
                .Select(g => new { g.Key.AccountId, g.Key.StatusId, Count = g.Count() })
                .ToListAsync();

            // Status ids are cast to the enum unchecked, so an id with no enum member still comes
            // through as a raw value.
            return query.Select(item => (
                item.AccountId,
                (BestBuyOfferStatus)item.StatusId,
                item.Count
            )).ToList();
        }
    }
}
