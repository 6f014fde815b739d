using MelveVo.Plugin.Marketplace.BestBuy.Domain;
using Nop.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Marketplace.BestBuy.Services
{
    /// <summary>
    /// Servicio para gestion de ofertas de Best Buy
    /// </summary>
    public partial class BestBuyOfferService
    {
        #region Metodos

        /// <summary>
        /// Obtener oferta por SKU de producto
        /// </summary>
        /// <param name="accountId">ID del account</param>
        /// <param name="productSku">Product SKU</param>
        /// <returns>Oferta o null</returns>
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
        /// Obtener oferta por referencia
        /// </summary>
        /// <param name="accountId">ID del account</param>
        /// <param name="reference">Referencia</param>
        /// <returns>Oferta o null</returns>
        public async Task<BestBuyOffer> GetOfferByReferenceAsync(int accountId, string reference)
        {
            if (string.IsNullOrWhiteSpace(reference))
                return null;

            reference = reference.Trim();
            return await _offerRepository.Table
                .FirstOrDefaultAsync(o => o.AccountId == accountId && o.Reference == reference);
        }

        /// <summary>
        /// Obtener ofertas de un producto para un account
        /// </summary>
        /// <param name="productId">ID del producto</param>
        /// <param name="accountId">ID del account</param>
        /// <returns>Ofertas del producto</returns>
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
