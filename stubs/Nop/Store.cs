// Stand-in for nopCommerce's customer, order, shipping, localization, logging, security and helper services:
// each does its plain work over the repositories.
using System.Security.Cryptography;
using System.Text;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Core.Events;
using Nop.Data;
using Nop.Services.Catalog;

namespace Nop.Services.Catalog
{
    /// <summary>
    /// Services query and change the injected repositories directly and read no settings. Order
    /// cancellation goes through the order and product services and then publishes a status event.
    /// </summary>
    public interface IProductAttributeService
    {
        Task<IList<ProductAttributeCombination>> GetAllProductAttributeCombinationsAsync(int productId);
        Task<ProductAttributeCombination> GetProductAttributeCombinationByIdAsync(int combinationId);
        Task<ProductAttributeCombination> GetProductAttributeCombinationBySkuAsync(string sku);
    }

    public class ProductAttributeService : IProductAttributeService
    {
        private readonly IRepository<ProductAttributeCombination> _combinationRepository;

        public ProductAttributeService(IRepository<ProductAttributeCombination> combinationRepository) => _combinationRepository = combinationRepository;

        public async Task<IList<ProductAttributeCombination>> GetAllProductAttributeCombinationsAsync(int productId) =>
            await _combinationRepository.Table.Where(c => c.ProductId == productId).OrderBy(c => c.Id).ToListAsync();

        public Task<ProductAttributeCombination> GetProductAttributeCombinationByIdAsync(int combinationId) =>
            _combinationRepository.GetByIdAsync(combinationId);

        public async Task<ProductAttributeCombination> GetProductAttributeCombinationBySkuAsync(string sku) =>
            string.IsNullOrWhiteSpace(sku) ? null : await _combinationRepository.Table.FirstOrDefaultAsync(c => c.Sku == sku.Trim());
    }

    public interface IProductAttributeFormatter
    {
        Task<string> FormatAttributesAsync(Product product, string attributesXml, Customer customer, Store store);
    }

    /// <summary>Formats the selected attribute values by name.</summary>
    public class ProductAttributeFormatter : IProductAttributeFormatter
    {
        private readonly IProductAttributeParser _productAttributeParser;

        public ProductAttributeFormatter(IProductAttributeParser productAttributeParser) => _productAttributeParser = productAttributeParser;

        /// <summary>
        /// Unlike nopCommerce's formatter, which can show each attribute's name with its value and
        /// price, this stub joins only the value names and ignores product, customer and store.
        /// </summary>
        public async Task<string> FormatAttributesAsync(Product product, string attributesXml, Customer customer, Store store) =>
            string.Join("<br />", (await _productAttributeParser.ParseProductAttributeValuesAsync(attributesXml)).Select(v => v.Name));
    }
}

namespace Nop.Services.Common
{
    public interface IMiscPlugin : Plugins.IPlugin { }

    public interface IAddressService
    {
        Task<Address> GetAddressByIdAsync(int addressId);
        Task InsertAddressAsync(Address address);
        Task UpdateAddressAsync(Address address);
    }

    public class AddressService : IAddressService
    {
        private readonly IRepository<Address> _addressRepository;

        public AddressService(IRepository<Address> addressRepository) => _addressRepository = addressRepository;

        public Task<Address> GetAddressByIdAsync(int addressId) => _addressRepository.GetByIdAsync(addressId);
        public Task InsertAddressAsync(Address address) => _addressRepository.InsertAsync(address);
        public Task UpdateAddressAsync(Address address) => _addressRepository.UpdateAsync(address);
    }

    public interface IGenericAttributeService
    {
        Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default);
        Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0);
    }

    /// <summary>Values kept per entity (by its type name and id) and key, as text.</summary>
    public class GenericAttributeService : IGenericAttributeService
    {
        private readonly IRepository<GenericAttribute> _attributeRepository;

        public GenericAttributeService(IRepository<GenericAttribute> attributeRepository) => _attributeRepository = attributeRepository;

        private Task<GenericAttribute> FindAsync(BaseEntity entity, string key, int storeId)
        {
            var group = entity.GetType().Name;
            return _attributeRepository.Table.FirstOrDefaultAsync(a => a.KeyGroup == group && a.EntityId == entity.Id && a.Key == key && a.StoreId == storeId);
        }

        public async Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default)
        {
            var attribute = await FindAsync(entity, key, storeId);
            if (attribute?.Value == null)
                return defaultValue;
            var type = Nullable.GetUnderlyingType(typeof(TPropType)) ?? typeof(TPropType);
            return (TPropType)System.ComponentModel.TypeDescriptor.GetConverter(type).ConvertFromInvariantString(attribute.Value);
        }

        public async Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0)
        {
            var attribute = await FindAsync(entity, key, storeId);
            var text = value == null ? null : System.ComponentModel.TypeDescriptor.GetConverter(value.GetType()).ConvertToInvariantString(value);
            if (attribute == null)
            {
                if (text != null)
                    await _attributeRepository.InsertAsync(new GenericAttribute { KeyGroup = entity.GetType().Name, EntityId = entity.Id, Key = key, Value = text, StoreId = storeId });
            }
            else if (string.IsNullOrEmpty(text))
                await _attributeRepository.DeleteAsync(attribute);
            else
            {
                attribute.Value = text;
                await _attributeRepository.UpdateAsync(attribute);
            }
        }
    }
}

namespace Nop.Services.Customers
{
    public interface ICustomerService
    {
        Task<Customer> GetCustomerByEmailAsync(string email);
        Task<bool> IsInCustomerRoleAsync(Customer customer, string customerRoleSystemName, bool onlyActiveCustomerRoles = true);
        Task UpdateCustomerAsync(Customer customer);
        Task InsertCustomerAsync(Customer customer);
        Task InsertCustomerPasswordAsync(CustomerPassword password);
        Task<CustomerRole> GetCustomerRoleBySystemNameAsync(string systemName);
        Task AddCustomerRoleMappingAsync(CustomerCustomerRoleMapping mapping);
        Task<IList<CustomerRole>> GetCustomerRolesAsync(Customer customer);
        Task RemoveCustomerRoleMappingAsync(Customer customer, CustomerRole role);
        Task InsertCustomerRoleAsync(CustomerRole role);
    }

    public class CustomerService : ICustomerService
    {
        private readonly IRepository<Customer> _customerRepository;
        private readonly IRepository<CustomerPassword> _passwordRepository;
        private readonly IRepository<CustomerRole> _roleRepository;
        private readonly IRepository<CustomerCustomerRoleMapping> _mappingRepository;

        public CustomerService(IRepository<Customer> customerRepository, IRepository<CustomerPassword> passwordRepository,
            IRepository<CustomerRole> roleRepository, IRepository<CustomerCustomerRoleMapping> mappingRepository)
        {
            _customerRepository = customerRepository;
            _passwordRepository = passwordRepository;
            _roleRepository = roleRepository;
            _mappingRepository = mappingRepository;
        }

        public async Task<Customer> GetCustomerByEmailAsync(string email) =>
            string.IsNullOrWhiteSpace(email) ? null
                : await _customerRepository.Table.Where(c => c.Email == email.Trim()).OrderBy(c => c.Id).FirstOrDefaultAsync();

        public async Task<bool> IsInCustomerRoleAsync(Customer customer, string customerRoleSystemName, bool onlyActiveCustomerRoles = true) =>
            (await GetCustomerRolesAsync(customer)).Any(r => r.SystemName == customerRoleSystemName && (r.Active || !onlyActiveCustomerRoles));

        public Task UpdateCustomerAsync(Customer customer) => _customerRepository.UpdateAsync(customer);
        public Task InsertCustomerAsync(Customer customer) => _customerRepository.InsertAsync(customer);
        public Task InsertCustomerPasswordAsync(CustomerPassword password) => _passwordRepository.InsertAsync(password);

        public Task<CustomerRole> GetCustomerRoleBySystemNameAsync(string systemName) =>
            _roleRepository.Table.FirstOrDefaultAsync(r => r.SystemName == systemName);

        public Task AddCustomerRoleMappingAsync(CustomerCustomerRoleMapping mapping) => _mappingRepository.InsertAsync(mapping);

        /// <summary>
        /// nopCommerce returns only active roles unless hidden ones are asked for. This stub
        /// returns every mapped role, so IsInCustomerRoleAsync checks Active itself.
        /// </summary>
        public async Task<IList<CustomerRole>> GetCustomerRolesAsync(Customer customer)
        {
            var roleIds = _mappingRepository.Table.Where(m => m.CustomerId == customer.Id).Select(m => m.CustomerRoleId);
            return await _roleRepository.Table.Where(r => roleIds.Contains(r.Id)).ToListAsync();
        }

        public Task RemoveCustomerRoleMappingAsync(Customer customer, CustomerRole role) =>
            _mappingRepository.DeleteAsync(m => m.CustomerId == customer.Id && m.CustomerRoleId == role.Id);

        public Task InsertCustomerRoleAsync(CustomerRole role) => _roleRepository.InsertAsync(role);
    }
}

namespace Nop.Services.Directory
{
    public interface ICountryService
    {
        Task<Country> GetCountryByThreeLetterIsoCodeAsync(string code);
        Task<Country> GetCountryByTwoLetterIsoCodeAsync(string code);
        Task<IList<Country>> GetAllCountriesAsync(int languageId = 0, bool showHidden = false);
    }

    public class CountryService : ICountryService
    {
        private readonly IRepository<Country> _countryRepository;

        public CountryService(IRepository<Country> countryRepository) => _countryRepository = countryRepository;

        public async Task<Country> GetCountryByThreeLetterIsoCodeAsync(string code) =>
            (await GetAllCountriesAsync()).FirstOrDefault(c => string.Equals(c.ThreeLetterIsoCode, code, StringComparison.InvariantCultureIgnoreCase));

        public async Task<Country> GetCountryByTwoLetterIsoCodeAsync(string code) =>
            (await GetAllCountriesAsync()).FirstOrDefault(c => string.Equals(c.TwoLetterIsoCode, code, StringComparison.InvariantCultureIgnoreCase));

        /// <summary>
        /// languageId and showHidden are ignored, so unpublished countries are included and sorted
        /// by Id. nopCommerce leaves out unpublished ones and sorts by display order and name.
        /// </summary>
        public async Task<IList<Country>> GetAllCountriesAsync(int languageId = 0, bool showHidden = false) =>
            await _countryRepository.Table.OrderBy(c => c.Id).ToListAsync();
    }

    public interface IStateProvinceService
    {
        Task<StateProvince> GetStateProvinceByAbbreviationAsync(string abbreviation, int? countryId = null);
        Task<IList<StateProvince>> GetStateProvincesByCountryIdAsync(int countryId, int languageId = 0, bool showHidden = false);
    }

    public class StateProvinceService : IStateProvinceService
    {
        private readonly IRepository<StateProvince> _stateProvinceRepository;

        public StateProvinceService(IRepository<StateProvince> stateProvinceRepository) => _stateProvinceRepository = stateProvinceRepository;

        public async Task<StateProvince> GetStateProvinceByAbbreviationAsync(string abbreviation, int? countryId = null) =>
            (await _stateProvinceRepository.Table.Where(s => countryId == null || s.CountryId == countryId).ToListAsync())
                .FirstOrDefault(s => string.Equals(s.Abbreviation, abbreviation, StringComparison.InvariantCultureIgnoreCase));

        /// <summary>
        /// showHidden is ignored, and states come in Id order. nopCommerce filters out unpublished
        /// states and sorts by display order and name.
        /// </summary>
        public async Task<IList<StateProvince>> GetStateProvincesByCountryIdAsync(int countryId, int languageId = 0, bool showHidden = false) =>
            await _stateProvinceRepository.Table.Where(s => s.CountryId == countryId).OrderBy(s => s.Id).ToListAsync();
    }
}

namespace Nop.Services.Localization
{
    public interface ILocalizationService
    {
        Task<string> GetResourceAsync(string resourceKey);
        Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources);
        Task DeleteLocaleResourcesAsync(IList<string> resourceNames);
    }

    /// <summary>Resources are rows of the store's one language, looked up without regard to case; a missing one shows its key.</summary>
    public class LocalizationService : ILocalizationService
    {
        private readonly IRepository<LocaleStringResource> _resourceRepository;
        private readonly IRepository<Language> _languageRepository;

        public LocalizationService(IRepository<LocaleStringResource> resourceRepository, IRepository<Language> languageRepository)
        {
            _resourceRepository = resourceRepository;
            _languageRepository = languageRepository;
        }

        /// <summary>
        /// The key matches a row of any language, not only the working language as in nopCommerce.
        /// As there, a missing resource gives back the key.
        /// </summary>
        public async Task<string> GetResourceAsync(string resourceKey)
        {
            var name = resourceKey?.Trim().ToLowerInvariant();
            return (await _resourceRepository.Table.FirstOrDefaultAsync(r => r.ResourceName == name))?.ResourceValue ?? resourceKey;
        }

        /// <summary>
        /// nopCommerce writes the resources for every language when none is named. This stub writes
        /// them only for the lowest-id language, or language 0 when there is none.
        /// </summary>
        public async Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources)
        {
            var languageId = (await _languageRepository.Table.OrderBy(l => l.Id).FirstOrDefaultAsync())?.Id ?? 0;
            foreach (var (key, value) in resources)
            {
                var name = key.ToLowerInvariant();
                var row = await _resourceRepository.Table.FirstOrDefaultAsync(r => r.ResourceName == name);
                if (row == null)
                    await _resourceRepository.InsertAsync(new LocaleStringResource { LanguageId = languageId, ResourceName = name, ResourceValue = value });
                else
                {
                    row.ResourceValue = value;
                    await _resourceRepository.UpdateAsync(row);
                }
            }
        }

        public async Task DeleteLocaleResourcesAsync(IList<string> resourceNames)
        {
            var names = resourceNames.Select(name => name.ToLowerInvariant()).ToList();
            await _resourceRepository.DeleteAsync(r => names.Contains(r.ResourceName));
        }
    }

    public static class LocalizationExtensions
    {
        /// <summary>The resource "Enums.{enum type}.{value}", or the value's name.</summary>
        public static async Task<string> GetLocalizedEnumAsync<TEnum>(this ILocalizationService localizationService, TEnum enumValue) where TEnum : struct
        {
            var key = $"Enums.{typeof(TEnum).FullName}.{enumValue}";
            var text = await localizationService.GetResourceAsync(key);
            return text == key ? enumValue.ToString() : text;
        }
    }

    public interface ILanguageService
    {
        Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false, int storeId = 0);
    }

    public class LanguageService : ILanguageService
    {
        private readonly IRepository<Language> _languageRepository;

        public LanguageService(IRepository<Language> languageRepository) => _languageRepository = languageRepository;

        /// <summary>
        /// storeId is ignored and languages come in Id order. nopCommerce filters by store mapping
        /// and sorts by display order.
        /// </summary>
        public async Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false, int storeId = 0) =>
            await _languageRepository.Table.Where(l => showHidden || l.Published).OrderBy(l => l.Id).ToListAsync();
    }
}

namespace Nop.Services.Logging
{
    public interface ILogger
    {
        Task ErrorAsync(string message, Exception exception = null, Customer customer = null);
    }

    /// <summary>The store's log: rows of the Log table.</summary>
    public class DefaultLogger : ILogger
    {
        private readonly IRepository<Log> _logRepository;

        public DefaultLogger(IRepository<Log> logRepository) => _logRepository = logRepository;

        /// <summary>
        /// The customer argument is ignored, and no IP address or page URL is kept, unlike
        /// nopCommerce's logger.
        /// </summary>
        public Task ErrorAsync(string message, Exception exception = null, Customer customer = null) => _logRepository.InsertAsync(
            new Log { LogLevelId = 40, ShortMessage = message, FullMessage = exception?.ToString(), CreatedOnUtc = DateTime.UtcNow });
    }
}

namespace Nop.Services.Orders
{
    public interface IOrderService
    {
        Task<Order> GetOrderByIdAsync(int orderId);
        Task<IList<Order>> GetOrdersByIdsAsync(int[] orderIds);
        Task<IList<OrderItem>> GetOrderItemsAsync(int orderId);
        Task InsertOrderAsync(Order order);
        Task UpdateOrderAsync(Order order);
        Task InsertOrderItemAsync(OrderItem orderItem);
        Task InsertOrderNoteAsync(OrderNote orderNote);
    }

    public class OrderService : IOrderService
    {
        private readonly IRepository<Order> _orderRepository;
        private readonly IRepository<OrderItem> _orderItemRepository;
        private readonly IRepository<OrderNote> _orderNoteRepository;

        public OrderService(IRepository<Order> orderRepository, IRepository<OrderItem> orderItemRepository, IRepository<OrderNote> orderNoteRepository)
        {
            _orderRepository = orderRepository;
            _orderItemRepository = orderItemRepository;
            _orderNoteRepository = orderNoteRepository;
        }

        public Task<Order> GetOrderByIdAsync(int orderId) => _orderRepository.GetByIdAsync(orderId);
        public Task<IList<Order>> GetOrdersByIdsAsync(int[] orderIds) => _orderRepository.GetByIdsAsync(orderIds);
        public async Task<IList<OrderItem>> GetOrderItemsAsync(int orderId) => await _orderItemRepository.Table.Where(i => i.OrderId == orderId).ToListAsync();
        public Task InsertOrderAsync(Order order) => _orderRepository.InsertAsync(order);
        public Task UpdateOrderAsync(Order order) => _orderRepository.UpdateAsync(order);
        public Task InsertOrderItemAsync(OrderItem orderItem) => _orderItemRepository.InsertAsync(orderItem);
        public Task InsertOrderNoteAsync(OrderNote orderNote) => _orderNoteRepository.InsertAsync(orderNote);
    }

    public interface IOrderProcessingService
    {
        Task CancelOrderAsync(Order order, bool notifyCustomer);
    }

    /// <summary>Cancelling returns the items to stock, notes it and raises OrderStatusChangedEvent.</summary>
    public class OrderProcessingService : IOrderProcessingService
    {
        private readonly IOrderService _orderService;
        private readonly IProductService _productService;
        private readonly IEventPublisher _eventPublisher;

        public OrderProcessingService(IOrderService orderService, IProductService productService, IEventPublisher eventPublisher)
        {
            _orderService = orderService;
            _productService = productService;
            _eventPublisher = eventPublisher;
        }

        /// <summary>
        /// notifyCustomer is ignored, so no customer message is queued. An order that is already
        /// cancelled returns quietly, where nopCommerce throws when an order cannot be cancelled.
        /// </summary>
        public async Task CancelOrderAsync(Order order, bool notifyCustomer)
        {
            if (order.OrderStatus == OrderStatus.Cancelled)
                return;
            foreach (var item in await _orderService.GetOrderItemsAsync(order.Id))
                if (await _productService.GetProductByIdAsync(item.ProductId) is { } product)
                    await _productService.AdjustInventoryAsync(product, item.Quantity, item.AttributesXml, $"Order #{order.Id} cancelled");
            var previous = order.OrderStatus;
            order.OrderStatus = OrderStatus.Cancelled;
            await _orderService.UpdateOrderAsync(order);
            await _orderService.InsertOrderNoteAsync(new OrderNote { OrderId = order.Id, Note = "Order has been cancelled", CreatedOnUtc = DateTime.UtcNow });
            await _eventPublisher.PublishAsync(new OrderStatusChangedEvent(order, previous));
        }
    }

    public interface ICustomNumberFormatter
    {
        string GenerateOrderCustomNumber(Order order);
    }

    public class CustomNumberFormatter : ICustomNumberFormatter
    {
        public string GenerateOrderCustomNumber(Order order) => order.Id.ToString();
    }
}

namespace Nop.Services.Shipping
{
    public interface IShipmentService
    {
        Task<IList<Shipment>> GetShipmentsByOrderIdAsync(int orderId);
        Task<IList<ShipmentItem>> GetShipmentItemsByShipmentIdAsync(int shipmentId);
    }

    public class ShipmentService : IShipmentService
    {
        private readonly IRepository<Shipment> _shipmentRepository;
        private readonly IRepository<ShipmentItem> _shipmentItemRepository;

        public ShipmentService(IRepository<Shipment> shipmentRepository, IRepository<ShipmentItem> shipmentItemRepository)
        {
            _shipmentRepository = shipmentRepository;
            _shipmentItemRepository = shipmentItemRepository;
        }

        public async Task<IList<Shipment>> GetShipmentsByOrderIdAsync(int orderId) =>
            await _shipmentRepository.Table.Where(s => s.OrderId == orderId).OrderBy(s => s.Id).ToListAsync();

        public async Task<IList<ShipmentItem>> GetShipmentItemsByShipmentIdAsync(int shipmentId) =>
            await _shipmentItemRepository.Table.Where(s => s.ShipmentId == shipmentId).ToListAsync();
    }
}

namespace Nop.Services.Security
{
    public interface IPermissionService
    {
        Task<bool> AuthorizeAsync(string permissionSystemName);
    }

    /// <summary>The current user is the store's admin, who holds every permission (sign-in is not rebuilt).</summary>
    public class PermissionService : IPermissionService
    {
        public Task<bool> AuthorizeAsync(string permissionSystemName) => Task.FromResult(true);
    }

    public interface IEncryptionService
    {
        string EncryptText(string plainText, string encryptionPrivateKey = "");
        string CreateSaltKey(int size);
        string CreatePasswordHash(string password, string saltKey, string passwordFormat);
    }

    public class EncryptionService : IEncryptionService
    {
        /// <summary>
        /// nopCommerce falls back to the store's configured encryption key when none is passed.
        /// This stub always keys AES-CBC with the SHA-256 of the given text and returns the IV
        /// followed by the ciphertext, as Base64.
        /// </summary>
        public string EncryptText(string plainText, string encryptionPrivateKey = "")
        {
            using var aes = Aes.Create();
            aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(encryptionPrivateKey ?? string.Empty));
            return Convert.ToBase64String(aes.IV.Concat(aes.EncryptCbc(Encoding.UTF8.GetBytes(plainText ?? string.Empty), aes.IV)).ToArray());
        }

        public string CreateSaltKey(int size) => Convert.ToBase64String(RandomNumberGenerator.GetBytes(size));

        /// <summary>
        /// passwordFormat is ignored: the hash is always SHA-512 of the password followed by the
        /// salt, in hex. nopCommerce uses the hash algorithm that argument names.
        /// </summary>
        public string CreatePasswordHash(string password, string saltKey, string passwordFormat) =>
            Convert.ToHexString(SHA512.HashData(Encoding.UTF8.GetBytes(password + saltKey)));
    }

    public static class StandardPermission
    {
        public static class Configuration
        {
            public const string MANAGE_PLUGINS = "Configuration.ManagePlugins";
        }

        public static class Plugins
        {
            public const string MANAGE_PLUGINS = Configuration.MANAGE_PLUGINS;
        }
    }
}

namespace Nop.Services.Helpers
{
    public interface IDateTimeHelper
    {
        Task<DateTime> ConvertToUserTimeAsync(DateTime dt, DateTimeKind sourceDateTimeKind);
        DateTime ConvertToUtcTime(DateTime dt, TimeZoneInfo sourceTimeZone);
        Task<TimeZoneInfo> GetCurrentTimeZoneAsync();
    }

    /// <summary>The admin's time zone is UTC.</summary>
    public class DateTimeHelper : IDateTimeHelper
    {
        /// <summary>
        /// nopCommerce converts to the current customer's or store's time zone. Here the target is
        /// always UTC, so a Local value is moved to UTC and any other kind is returned unchanged
        /// with its kind set to Unspecified.
        /// </summary>
        public Task<DateTime> ConvertToUserTimeAsync(DateTime dt, DateTimeKind sourceDateTimeKind) =>
            Task.FromResult(DateTime.SpecifyKind(sourceDateTimeKind == DateTimeKind.Local ? dt.ToUniversalTime() : dt, DateTimeKind.Unspecified));

        public DateTime ConvertToUtcTime(DateTime dt, TimeZoneInfo sourceTimeZone) =>
            TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(dt, DateTimeKind.Unspecified), sourceTimeZone);

        public Task<TimeZoneInfo> GetCurrentTimeZoneAsync() => Task.FromResult(TimeZoneInfo.Utc);
    }
}

namespace Nop.Services.Messages
{
    public interface INotificationService
    {
        void SuccessNotification(string message, bool encode = true);
        void WarningNotification(string message, bool encode = true);
        void ErrorNotification(string message, bool encode = true);
    }
}

namespace Nop.Services.Tax { public interface ITaxService { } }
namespace Nop.Services.Seo { public interface IUrlRecordService { } }
namespace Nop.Services.Media { public interface IPictureService { } }
namespace Nop.Services.Discounts { public interface IDiscountService { } }
namespace Nop.Services.Authentication { public interface IAuthenticationService { } }
namespace Nop.Services.Attributes { public interface IAttributeParser { } }
