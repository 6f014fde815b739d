// Stand-in for nopCommerce's catalog, directory and store services (Nop.Services.Catalog, .Directory, .Stores).
using System.Xml.Linq;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Stores;
using Nop.Data;

namespace Nop.Services.Catalog
{
    public interface IProductService
    {
        Task<Product> GetProductByIdAsync(int productId);
        Task<Product> GetProductBySkuAsync(string sku);
        Task<IList<Product>> GetProductsByIdsAsync(int[] productIds);
        Task<IPagedList<Product>> SearchProductsAsync(int pageIndex = 0, int pageSize = int.MaxValue, string keywords = null);
        Task InsertProductAsync(Product product);
        Task UpdateProductAsync(Product product);
        Task DeleteProductAsync(Product product);
        Task AdjustInventoryAsync(Product product, int quantityToChange, string attributesXml, string message);
        Task<int> GetTotalStockQuantityAsync(Product product);
    }

    public class ProductService : IProductService
    {
        private readonly IRepository<Product> _productRepository;
        private readonly IRepository<ProductAttributeCombination> _combinationRepository;

        public ProductService(IRepository<Product> productRepository, IRepository<ProductAttributeCombination> combinationRepository)
        {
            _productRepository = productRepository;
            _combinationRepository = combinationRepository;
        }

        public Task<Product> GetProductByIdAsync(int productId) => _productRepository.GetByIdAsync(productId);

        public async Task<Product> GetProductBySkuAsync(string sku) =>
            string.IsNullOrWhiteSpace(sku) ? null : await _productRepository.Table.FirstOrDefaultAsync(p => !p.Deleted && p.Sku == sku.Trim());

        public Task<IList<Product>> GetProductsByIdsAsync(int[] productIds) => _productRepository.GetByIdsAsync(productIds);

        /// <summary>
        /// Matches keywords on the name only and keeps unpublished products, which nopCommerce's
        /// search hides by default.
        /// </summary>
        public Task<IPagedList<Product>> SearchProductsAsync(int pageIndex = 0, int pageSize = int.MaxValue, string keywords = null) =>
            _productRepository.Table.Where(p => !p.Deleted && (string.IsNullOrEmpty(keywords) || p.Name.Contains(keywords)))
                .OrderBy(p => p.Id).ToPagedListAsync(pageIndex, pageSize);

        public Task InsertProductAsync(Product product) => _productRepository.InsertAsync(product);

        public Task UpdateProductAsync(Product product) => _productRepository.UpdateAsync(product);

        public async Task DeleteProductAsync(Product product)
        {
            product.Deleted = true;
            await _productRepository.UpdateAsync(product);
        }

        /// <summary>
        /// The message argument is unused and no low-stock activity is applied; nopCommerce also
        /// logs the change with that message in the stock quantity history.
        /// </summary>
        public async Task AdjustInventoryAsync(Product product, int quantityToChange, string attributesXml, string message)
        {
            if (product.ManageInventoryMethod == ManageInventoryMethod.ManageStock)
            {
                product.StockQuantity += quantityToChange;
                await _productRepository.UpdateAsync(product);
            }
            else if (product.ManageInventoryMethod == ManageInventoryMethod.ManageStockByAttributes)
            {
                var combination = await _combinationRepository.Table
                    .FirstOrDefaultAsync(c => c.ProductId == product.Id && c.AttributesXml == attributesXml);
                if (combination != null)
                {
                    combination.StockQuantity += quantityToChange;
                    await _combinationRepository.UpdateAsync(combination);
                }
            }
        }

        /// <summary>
        /// Returns StockQuantity whatever the inventory method; nopCommerce's version gives 0
        /// unless the method is ManageStock, and sums warehouse stock when multiple warehouses are
        /// used.
        /// </summary>
        public Task<int> GetTotalStockQuantityAsync(Product product) => Task.FromResult(product.StockQuantity);
    }

    public interface IProductAttributeParser
    {
        Task<IList<ProductAttributeValue>> ParseProductAttributeValuesAsync(string attributesXml);
    }

    /// <summary>Reads the value identifiers of an attributes XML (&lt;ProductAttributeValue&gt;&lt;Value&gt;id&lt;/Value&gt;).</summary>
    public class ProductAttributeParser : IProductAttributeParser
    {
        private readonly IRepository<ProductAttributeValue> _valueRepository;

        public ProductAttributeParser(IRepository<ProductAttributeValue> valueRepository) => _valueRepository = valueRepository;

        public async Task<IList<ProductAttributeValue>> ParseProductAttributeValuesAsync(string attributesXml)
        {
            if (string.IsNullOrWhiteSpace(attributesXml))
                return [];
            var ids = XDocument.Parse(attributesXml).Descendants("ProductAttributeValue").Elements("Value")
                .Select(v => int.TryParse(v.Value, out var id) ? id : 0).Where(id => id > 0).ToList();
            return await _valueRepository.GetByIdsAsync(ids);
        }
    }
}

namespace Nop.Services.Directory
{
    public interface ICurrencyService
    {
        Task<Currency> GetCurrencyByIdAsync(int currencyId);
        Task<Currency> GetCurrencyByCodeAsync(string currencyCode);
        Task<decimal> ConvertFromPrimaryStoreCurrencyAsync(decimal amount, Currency targetCurrency);
    }

    public class CurrencyService : ICurrencyService
    {
        private readonly IRepository<Currency> _currencyRepository;
        private readonly CurrencySettings _currencySettings;

        public CurrencyService(IRepository<Currency> currencyRepository, CurrencySettings currencySettings)
        {
            _currencyRepository = currencyRepository;
            _currencySettings = currencySettings;
        }

        public Task<Currency> GetCurrencyByIdAsync(int currencyId) => _currencyRepository.GetByIdAsync(currencyId);

        public async Task<Currency> GetCurrencyByCodeAsync(string currencyCode) =>
            string.IsNullOrEmpty(currencyCode) ? null
                : (await _currencyRepository.Table.ToListAsync()).FirstOrDefault(c => c.CurrencyCode.Equals(currencyCode, StringComparison.InvariantCultureIgnoreCase));

        public async Task<decimal> ConvertFromPrimaryStoreCurrencyAsync(decimal amount, Currency targetCurrency)
        {
            var primary = await GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
            // For example, 10 at a target rate of 0.9 over a primary rate of 1 gives 9. A zero
            // primary rate divides by 1 here, where nopCommerce throws a NopException, and a
            // missing primary currency also divides by 1.
            return amount * targetCurrency.Rate / (primary?.Rate is > 0 ? primary.Rate : 1m);
        }
    }
}

namespace Nop.Services.Stores
{
    public interface IStoreService
    {
        Task<IList<Store>> GetAllStoresAsync();
        Task<Store> GetStoreByIdAsync(int storeId);
    }

    public class StoreService : IStoreService
    {
        private readonly IRepository<Store> _storeRepository;

        public StoreService(IRepository<Store> storeRepository) => _storeRepository = storeRepository;

        public async Task<IList<Store>> GetAllStoresAsync() => await _storeRepository.Table.OrderBy(s => s.Id).ToListAsync();

        public Task<Store> GetStoreByIdAsync(int storeId) => _storeRepository.GetByIdAsync(storeId);
    }

    public interface IStoreMappingService
    {
        Task<bool> AuthorizeAsync<TEntity>(TEntity entity, int storeId) where TEntity : BaseEntity;
        Task<IQueryable<TEntity>> ApplyStoreMapping<TEntity>(IQueryable<TEntity> query, int storeId) where TEntity : BaseEntity;
    }

    /// <summary>An entity with no store mapping rows is in every store; one with rows only in those stores.</summary>
    public class StoreMappingService : IStoreMappingService
    {
        private readonly IRepository<StoreMapping> _storeMappingRepository;

        public StoreMappingService(IRepository<StoreMapping> storeMappingRepository) => _storeMappingRepository = storeMappingRepository;

        /// <summary>
        /// Here the mapping rows alone decide; nopCommerce's version returns false for a null
        /// entity and puts an entity whose LimitedToStores flag is off in every store, whatever its
        /// rows.
        /// </summary>
        public async Task<bool> AuthorizeAsync<TEntity>(TEntity entity, int storeId) where TEntity : BaseEntity
        {
            var name = typeof(TEntity).Name;
            var stores = await _storeMappingRepository.Table.Where(m => m.EntityName == name && m.EntityId == entity.Id)
                .Select(m => m.StoreId).ToListAsync();
            return storeId == 0 || stores.Count == 0 || stores.Contains(storeId);
        }

        public Task<IQueryable<TEntity>> ApplyStoreMapping<TEntity>(IQueryable<TEntity> query, int storeId) where TEntity : BaseEntity
        {
            if (storeId == 0)
                return Task.FromResult(query);
            var name = typeof(TEntity).Name;
            var mappings = _storeMappingRepository.Table.Where(m => m.EntityName == name);
            return Task.FromResult(query.Where(e => !mappings.Any(m => m.EntityId == e.Id)
                || mappings.Any(m => m.EntityId == e.Id && m.StoreId == storeId)));
        }
    }
}
