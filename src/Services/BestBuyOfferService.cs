/*
 * Reads and writes BestBuy offer rows, each tied to one seller account and usually to a shop
 * product (and combination), and picks out the batches that background sync work needs. Most
 * queries filter on the account first, then on the offer status; the batch queries hand on to the
 * pieces of this class that are written against the offer's own columns. Candidate queries cap
 * their size with maxCount, and GetPriceStockOffersAsync walks the whole set by identifier. No state is held beyond the injected
 * repositories, so the methods can be called in any order.
 */
using MelveVo.Plugin.Marketplace.BestBuy.Domain;

using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Stores;
using Nop.Data;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Marketplace.BestBuy.Services
{
    /// <summary>
    /// BestBuy offer service
    /// </summary>
    public partial class BestBuyOfferService
    {
        #region Fields

        /// <summary>
        /// Offers are the only table written here; the product, combination and category tables are
        /// read only, to build filter subqueries.
        /// </summary>
        protected readonly IRepository<BestBuyOffer> _offerRepository;
        protected readonly IRepository<Product> _productRepository;
        protected readonly IRepository<ProductAttributeCombination> _productAttributeCombinationRepository;
        protected readonly IRepository<ProductCategory> _productCategoryRepository;
        protected readonly IStoreMappingService _storeMappingService;

        #endregion

        #region Ctor

        /// <summary>
        /// All dependencies come from the container; the constructor only stores them.
        /// </summary>
        public BestBuyOfferService(IRepository<BestBuyOffer> offerRepository,
            IRepository<Product> productRepository,
            IRepository<ProductAttributeCombination> productAttributeCombinationRepository,
            IRepository<ProductCategory> productCategoryRepository,
            IStoreMappingService storeMappingService)
        {
            _offerRepository = offerRepository;
            _productRepository = productRepository;
            _productAttributeCombinationRepository = productAttributeCombinationRepository;
            _productCategoryRepository = productCategoryRepository;
            _storeMappingService = storeMappingService;
        }

        #endregion

        #region Read: Single

        /// <summary>
        /// Gets an offer by identifier
        /// </summary>
        /// <param name="id">Identifier</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        public virtual async Task<BestBuyOffer> GetOfferByIdAsync(int id)
        {
            // Zero or negative identifiers return null without touching the database.
            return id > 0
                ? await _offerRepository.GetByIdAsync(id)
                : null;
        }

        /// <summary>
        /// Gets the offers corresponding to the passed identifiers, in the same order
        /// </summary>
        /// <param name="ids">Identifiers</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        public virtual async Task<IList<BestBuyOffer>> GetOffersByIdsAsync(IList<int> ids)
        {
            return await _offerRepository.GetByIdsAsync(ids);
        }

        /// <summary>
        /// Gets the offer a BestBuy account holds for a specific product and combination
        /// </summary>
        /// <param name="accountId">Seller-account identifier</param>
        /// <param name="productId">Product identifier</param>
        /// <param name="combinationId">Combination identifier</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        public virtual async Task<BestBuyOffer> GetOfferAsync(int accountId, int productId, int combinationId)
        {
            // Returns null when no offer matches all three keys; the whole triple must match, so a
            // lookup by product alone belongs to GetOffersByProductAsync.
            return await _offerRepository.Table
                .FirstOrDefaultAsync(item => item.AccountId == accountId
                    && item.ProductId == productId
                    && item.CombinationId == combinationId);
        }

        /// <summary>
        /// Gets the offer a BestBuy account holds for a specific GTIN (EAN)
        /// </summary>
        /// <param name="accountId">Seller-account identifier</param>
        /// <param name="gtin">GTIN (EAN)</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        public virtual async Task<BestBuyOffer> GetOfferByGtinAsync(int accountId, string gtin)
        {
            return await GetOfferAsync(accountId, gtin);
        }

        /// <summary>
        /// Gets the offers (listings) corresponding to the passed references
        /// </summary>
        /// <param name="accountId">Seller-account identifier</param>
        /// <param name="references">Offer (listing) references</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        public virtual async Task<IList<BestBuyOffer>> GetOffersByReferencesAsync(int accountId, IList<string> references)
        {
            // Drops blank entries, trims the rest, then removes duplicates, so " A1" and "A1"
            // become one lookup; the trimmed values are what get compared to stored references.
            references = references?
                .Where(reference => !string.IsNullOrWhiteSpace(reference))
                .Select(reference => reference.Trim())
                .Distinct()
                .ToList();

            // Null input, or input made only of blanks, gives an empty list and no query.
            if (references is null || references.Count == 0)
                return [];

            var result = new List<BestBuyOffer>();
            // Each query's IN list is bounded at five times the batch maximum. For example, if
            // that maximum were 100, 1,200 references would run as three queries of 500, 500 and
            // 200.
            foreach (var chunk in references.Chunk(BestBuyDefaults.MaxOffersPerBatch * 5))
            {
                // Results are appended chunk by chunk in database order, so they do not follow the
                // order of the passed references; references with no offer are simply absent.
                result.AddRange(await _offerRepository.Table
                    .Where(item => item.AccountId == accountId && chunk.Contains(item.Reference))
                    .ToListAsync());
            }

            return result;
        }

        #endregion

        #region Read: List

        /// <summary>
        /// Gets the offers belonging to a product
        /// </summary>
        /// <param name="productId">Product identifier</param>
        /// <param name="accountId">Seller-account identifier (0 for any account)</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        public virtual async Task<IList<BestBuyOffer>> GetOffersByProductAsync(int productId, int accountId = 0)
        {
            // An accountId of 0 disables the account filter; the newest offers (highest
            // identifier) come first.
            return await _offerRepository.Table
                .Where(item => item.ProductId == productId && (accountId == 0 || item.AccountId == accountId))
                .OrderByDescending(item => item.Id)
                .ToListAsync();
        }

        /// <summary>
        /// Gets a page of offers
        /// </summary>
        /// <param name="accountId">Seller-account identifier</param>
        /// <param name="statusId">Offer status identifier (null for any status)</param>
        /// <param name="searchText">Search text (product name)</param>
        /// <param name="categoryId">Category identifier (null or 0 for any category)</param>
        /// <param name="pageIndex">Page index</param>
        /// <param name="pageSize">Page size</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        public virtual async Task<IPagedList<BestBuyOffer>> SearchOffersAsync(int accountId,
            int? statusId = null,
            string searchText = null,
            int? categoryId = null,
            int pageIndex = 0,
            int pageSize = int.MaxValue)
        {
            // The query is only composed here; each filter below adds a subquery, and the database
            // is hit once, in ToPagedListAsync.
            var query = _offerRepository.Table.Where(item => item.AccountId == accountId);

            //filter by product name
            if (!string.IsNullOrWhiteSpace(searchText))
            {
                var text = searchText;
                // Matches offers whose product name contains the text; case sensitivity follows
                // the database collation.
                var products = _productRepository.Table.Where(item => item.Name.Contains(text));
                // Keeps an offer when its product is among the matches; offers without a product
                // never pass this filter.
                query = query.Where(item => products.Any(product => product.Id == item.ProductId));
            }

            //filter by category
            if (categoryId.HasValue && categoryId.Value > 0)
            {
                // An offer passes when its product is mapped to this category; a product mapped to
                // several categories still yields the offer once.
                var productCategories = _productCategoryRepository.Table.Where(item => item.CategoryId == categoryId.Value);
                // Like the name filter, this is an existence check, so it adds no duplicate rows.
                query = query.Where(item => productCategories.Any(product => product.ProductId == item.ProductId));
            }

            //filter by offer status
            if (statusId.HasValue)
                query = query.Where(item => item.StatusId == statusId.Value);

            // A fixed order is needed before paging, otherwise page boundaries could shift between
            // calls; newest first.
            query = query.OrderByDescending(item => item.Id);

            // Returns the requested page together with the total count; with the default page
            // size, everything arrives in one page.
            return await query.ToPagedListAsync(pageIndex, pageSize);
        }

        /// <summary>
        /// Gets a list of offers that are due for a catalog check
        /// </summary>
        /// <param name="accountId">Seller-account identifier</param>
        /// <param name="utcNow">Current date and time, UTC</param>
        /// <param name="maxCount">Maximum count</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        public virtual async Task<IList<BestBuyOffer>> GetOffersForCatalogCheckAsync(int accountId, DateTime utcNow, int maxCount)
        {
            return await GetOfferListPendingForCreateAsync(accountId, utcNow, maxCount);
        }

        /// <summary>
        /// Gets a list of live offers that are due for a BestBuy catalog verification
        /// </summary>
        /// <param name="accountId">Seller-account identifier</param>
        /// <param name="utcNow">Current date and time, UTC</param>
        /// <param name="maxCount">Maximum count</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        public virtual async Task<IList<BestBuyOffer>> GetOffersToUploadAsync(int accountId, DateTime utcNow, int maxCount)
        {
            return await GetExportOffersAsync(accountId, maxCount);
        }

        /// <summary>
        /// Gets a list of queued/live offers that changed locally and need to be re-synced with BestBuy
        /// </summary>
        /// <param name="accountId">Seller-account identifier</param>
        /// <param name="maxCount">Maximum count</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        public virtual async Task<IList<BestBuyOffer>> GetChangedOffersAsync(int accountId, int maxCount)
        {
            return await GetEligibleOffersAsync(accountId, maxCount);
        }

        /// <summary>
        /// Gets the identifiers of pending (not yet final) BestBuy import batches
        /// </summary>
        /// <param name="accountId">Seller-account identifier</param>
        /// <param name="maxCount">Maximum count</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        public virtual async Task<IList<long>> GetPendingImportIdsAsync(int accountId, int maxCount)
        {
            return await GetLastImportIdsAsync(accountId, maxCount);
        }

        /// <summary>
        /// Gets the offers belonging to a BestBuy import batch
        /// </summary>
        /// <param name="accountId">Seller-account identifier</param>
        /// <param name="importId">BestBuy import identifier</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        public virtual async Task<IList<BestBuyOffer>> GetOffersByImportIdAsync(int accountId, long importId)
        {
            // No ordering is applied, so callers get the rows in database order.
            return await _offerRepository.Table
                .Where(item => item.AccountId == accountId && item.ImportId == importId)
                .ToListAsync();
        }

        /// <summary>
        /// Gets a list of offers that are due for a deferred verification
        /// </summary>
        /// <param name="accountId">Seller-account identifier</param>
        /// <param name="checkedBeforeUtc">A checked-on (UTC) boundary date and time</param>
        /// <param name="maxCount">Maximum count</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        public virtual async Task<IList<BestBuyOffer>> GetOffersToVerifyAsync(int accountId, DateTime checkedBeforeUtc, int maxCount)
        {
            return await GetOffersForStatusCheckAsync(accountId, checkedBeforeUtc, maxCount);
        }

        /// <summary>
        /// Gets the offers that BestBuy holds, live as well as (potentially) queued
        /// </summary>
        /// <param name="accountId">Seller-account identifier</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        public virtual async Task<IList<BestBuyOffer>> GetOffersOnBestBuyAsync(int accountId)
        {
            return await GetOfferListPendingForUpdateAsync(accountId);
        }

        /// <summary>
        /// Determines whether the account holds live, or only potentially live, offers
        /// </summary>
        /// <param name="accountId">Seller-account identifier</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        public virtual async Task<bool> HasOffersOnBestBuyAsync(int accountId)
        {
            return await AnyPendingJobForAccountAsync(accountId);
        }

        /// <summary>
        /// Gets a page of offers ordered by identifier, starting after the specified one
        /// </summary>
        /// <param name="accountId">Seller-account identifier</param>
        /// <param name="afterId">Offer identifier to exclude (0 to start from the first one)</param>
        /// <param name="count">Maximum count</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        public virtual async Task<IList<BestBuyOffer>> GetPriceStockOffersAsync(int accountId, int afterId, int count)
        {
            return await GetNonInitializedOffersAsync(accountId, afterId, count);
        }

        /// <summary>
        /// Gets the count of offers grouped by seller account and offer status
        /// </summary>
        /// <returns>A task that represents the asynchronous operation</returns>
        public virtual async Task<IList<(int AccountId, BestBuyOfferStatus StatusId, int Count)>> GetStatusCountsAsync()
        {
            // Counting is grouped in the database across all accounts; a status with no offers
            // produces no row rather than a zero count.
            var result = await _offerRepository.Table
                .GroupBy(item => new { item.AccountId, item.StatusId })
                .Select(group => new { group.Key.AccountId, group.Key.StatusId, Count = group.Count() })
                .ToListAsync();

            // The stored integer status is cast to the enum in memory, so a value outside the
            // enum's names passes through unchanged.
            return result
                .Select(item => (item.AccountId, (BestBuyOfferStatus)item.StatusId, item.Count))
                .ToList();
        }

        /// <summary>
        /// Gets a list of identifiers of the products of a specified account that need to be listed
        /// </summary>
        /// <param name="account">Seller account</param>
        /// <param name="maxCount">Maximum count</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        public virtual async Task<IList<int>> GetProductIdsToListAsync(BestBuyAccount account, int maxCount)
        {
            return await GetAssociatedProductIdsForAccountAsync(account, maxCount);
        }

        #endregion

        #region Write

        /// <summary>
        /// Inserts an offer
        /// </summary>
        /// <param name="offer">Offer</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        public virtual async Task InsertOfferAsync(BestBuyOffer offer)
        {
            // Passing false skips the repository's entity event; no timestamp is set here, unlike
            // the update path.
            await _offerRepository.InsertAsync(offer, false);
        }

        /// <summary>
        /// Updates an offer
        /// </summary>
        /// <param name="offer">Offer</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        public virtual async Task UpdateOfferAsync(BestBuyOffer offer)
        {
            // Stamped on every update, even when nothing else changed, and before the write so the
            // new value is saved with it.
            offer.UpdatedOnUtc = DateTime.UtcNow;

            await _offerRepository.UpdateAsync(offer, false);
        }

        /// <summary>
        /// Deletes an offer
        /// </summary>
        /// <param name="offer">Offer</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        public virtual async Task DeleteOfferAsync(BestBuyOffer offer)
        {
            // Passing false skips the repository's entity event, matching insert and update.
            await _offerRepository.DeleteAsync(offer, false);
        }

        #endregion
    }
}
