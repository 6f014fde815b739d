/*
 * Builds one filtered, sorted page of offers for a single account by composing a LINQ query step
 * by step, where each optional filter narrows it only when a value is supplied.
 */
using MelveVo.Plugin.Marketplace.BestBuy.Domain;
using Nop.Core;
using Nop.Data;
using System.Linq.Expressions;

namespace MelveVo.Plugin.Marketplace.BestBuy.Services
{
    /// <summary>
    /// Service for managing BestBuy offers.
    /// </summary>
    public partial class BestBuyOfferService
    {
        public async Task<IPagedList<Domain.BestBuyOffer>> GetOffersByAccountAsync(int accountId, int? statusId = null, int? categoryId = null, string? searchText = null, int pageIndex = 0, int pageSize = int.MaxValue)
        {
            var query = _offerRepository.Table.Where(x => x.AccountId == accountId);

            if (statusId.HasValue)
                query = query.Where(x => x.StatusId == statusId.Value);

            if (categoryId.HasValue)
            {
                var productCategories = _productCategoryRepository.Table.Where(x => x.CategoryId == categoryId.Value);
                // The product-to-category mapping is used as a subquery through Any rather than a
                // join, so a product mapped to the category more than once does not repeat its
                // offers.
                query = query.Where(x => productCategories.Any(pc => pc.ProductId == x.ProductId));
            }

            if (!string.IsNullOrWhiteSpace(searchText))
            {
                // Surrounding whitespace is dropped, so " 12 " searches for "12" as a substring in
                // the GTIN, reference, SKU or product name.
                var text = searchText.Trim();
                var products = _productRepository.Table.Where(x => x.Name.Contains(text));
                query = query.Where(x => x.Gtin.Contains(text) || x.Reference.Contains(text) || x.ProductSku.Contains(text) || products.Any(p => p.Id == x.ProductId));
            }

            // Paging needs a fixed order, so offers are sorted by product, then by combination.
            query = query.OrderBy(x => x.ProductId).ThenBy(x => x.CombinationId);

            // With the default pageSize of int.MaxValue, all matching offers come back in one
            // page.
            return await query.ToPagedListAsync(pageIndex, pageSize);
        }
    }
}
