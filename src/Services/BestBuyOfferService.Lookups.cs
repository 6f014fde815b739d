using MelveVo.Plugin.Marketplace.BestBuy.Domain;
using Nop.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Marketplace.BestBuy.Services
{
    /// <summary>
    /// Best Buy offer service
    /// </summary>
    public partial class BestBuyOfferService
    {
        #region Methods

        /// <summary>
        /// Gets an offer by product SKU
        /// </summary>
        /// <param name="accountId">Account identifier</param>
        /// <param name="productSku">Product SKU</param>
        /// <returns>Offer or null</returns>
        public async Task<BestBuyOffer> GetOfferByProductSkuAsync(int accountId, string productSku)
        {
            if (string.IsNullOrWhiteSpace(productSku))
                return null;

            productSku = productSku.Trim();
            return await _offerRepository.Table
                .Where(o => o.AccountId == accountId && o.ProductSku == productSku)
                .OrderBy(o => o.Id)
                .FirstOrDefaultAsync();
        }

        /// <summary>
        /// Gets an offer by reference
        /// </summary>
        /// <param name="accountId">Account identifier</param>
        /// <param name="reference">Reference</param>
        /// <returns>Offer or null</returns>
        public async Task<BestBuyOffer> GetOfferByReferenceAsync(int accountId, string reference)
        {
            if (string.IsNullOrWhiteSpace(reference))
                return null;

            reference = reference.Trim();
            return await _offerRepository.Table
                .FirstOrDefaultAsync(o => o.AccountId == accountId && o.Reference == reference);
        }

        /// <summary>
        /// Gets the offers of a product for an account
        /// </summary>
        /// <param name="productId">Product identifier</param>
        /// <param name="accountId">Account identifier</param>
        /// <returns>Offers of the product</returns>
        public async Task<IList<BestBuyOffer>> GetOffersByProductIdAsync(int productId, int accountId = 0)
        {
            var query = _offerRepository.Table
                .Where(o => o.ProductId == productId);

            if (accountId > 0)
                query = query.Where(o => o.AccountId == accountId);

            return await query
                .OrderBy(o => o.AccountId)
                .ThenBy(o => o.CombinationId)
                .ToListAsync();
        }

        #endregion
    }
}
