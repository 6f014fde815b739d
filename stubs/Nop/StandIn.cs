// Stand-in wiring: what nopCommerce's startup does for the services, the store's tables and its reference data.
// The example host (stubs/Nop.Web) and the tests both start the store through this one class.
using System.Reflection;
using FluentMigrator;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Core.Events;
using Nop.Services.Events;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Data.Extensions;
using Nop.Data.Migrations;
using Microsoft.Extensions.Configuration;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Services.Security;
using Nop.Services.Shipping;
using Nop.Core.Caching;
using Nop.Web.Framework.Mvc.Routing;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Stores;

namespace Nop.Web.Framework.Infrastructure
{
    public static class NopStandIn
    {
        /// <summary>Registers the store's services over the SQLite file and creates the store's tables.</summary>
        public static NopDataSettings AddNopStandIn(this IServiceCollection services, IConfiguration configuration, string databasePath,
            string contentRoot, params Assembly[] pluginAssemblies)
        {
            var data = new NopDataSettings($"Data Source={databasePath}", pluginAssemblies);
            NopDataSettings.Current = data;
            data.MigrateUp(typeof(BaseEntity).Assembly);

            services.AddSingleton(data);
            services.AddScoped(typeof(IRepository<>), typeof(EntityRepository<>));
            services.AddSingleton<INopFileProvider>(new NopFileProvider(contentRoot));
            services.AddScoped<ISettingService, SettingService>();
            services.AddScoped<IStoreContext, StoreContext>();
            services.AddScoped<IStoreService, StoreService>();
            services.AddScoped<IStoreMappingService, StoreMappingService>();
            services.AddScoped<IProductService, ProductService>();
            services.AddScoped<IProductAttributeParser, ProductAttributeParser>();
            services.AddScoped<ICurrencyService, CurrencyService>();
            services.AddScoped<IEventPublisher, EventPublisher>();
            services.AddHttpClient();
            services.AddHttpContextAccessor();
            services.AddScoped<IAddressService, AddressService>();
            services.AddScoped<IGenericAttributeService, GenericAttributeService>();
            services.AddScoped<ICustomerService, CustomerService>();
            services.AddScoped<ICountryService, CountryService>();
            services.AddScoped<IStateProvinceService, StateProvinceService>();
            services.AddScoped<ILocalizationService, LocalizationService>();
            services.AddScoped<ILanguageService, LanguageService>();
            services.AddScoped<ILogger, DefaultLogger>();
            services.AddScoped<IOrderService, OrderService>();
            services.AddScoped<IOrderProcessingService, OrderProcessingService>();
            services.AddScoped<ICustomNumberFormatter, CustomNumberFormatter>();
            services.AddScoped<IShipmentService, ShipmentService>();
            services.AddScoped<IPermissionService, PermissionService>();
            services.AddScoped<IEncryptionService, EncryptionService>();
            services.AddScoped<IDateTimeHelper, DateTimeHelper>();
            services.AddScoped<INotificationService, NotificationService>();
            services.AddScoped<IWorkContext, WorkContext>();
            services.AddScoped<IStaticCacheManager, StaticCacheManager>();
            services.AddScoped<INopUrlHelper, NopUrlHelper>();
            services.AddScoped<IPluginService, PluginService>();
            services.AddScoped<IScheduleTaskService, ScheduleTaskService>();
            services.AddScoped<IProductAttributeService, ProductAttributeService>();
            services.AddScoped<IProductAttributeFormatter, ProductAttributeFormatter>();

            //the plug-ins: their startups, plug-in classes, schedule tasks, route providers and event consumers
            var pluginTypes = pluginAssemblies.SelectMany(a => a.GetTypes()).Where(t => t.IsClass && !t.IsAbstract).ToList();
            foreach (var startup in pluginTypes.Where(typeof(INopStartup).IsAssignableFrom).Select(t => (INopStartup)Activator.CreateInstance(t)).OrderBy(s => s.Order))
                startup.ConfigureServices(services, configuration);
            foreach (var type in pluginTypes.Where(t => typeof(IPlugin).IsAssignableFrom(t) || typeof(IScheduleTask).IsAssignableFrom(t)))
                services.AddScoped(type);
            foreach (var type in pluginTypes.Where(typeof(IRouteProvider).IsAssignableFrom))
                services.AddSingleton(typeof(IRouteProvider), type);
            // Each settings class resolves by loading the values for store 0 and blocking on the
            // task. nopCommerce loads them for the current store's id instead, so store-specific
            // values are not seen through these registrations.
            foreach (var settings in typeof(BaseEntity).Assembly.GetTypes().Where(t => typeof(ISettings).IsAssignableFrom(t) && !t.IsInterface))
                services.AddScoped(settings, provider => typeof(ISettingService).GetMethod(nameof(ISettingService.LoadSettingAsync))
                    .MakeGenericMethod(settings).Invoke(provider.GetRequiredService<ISettingService>(), [0]) is Task task
                    ? ((dynamic)task).GetAwaiter().GetResult() : null);
            foreach (var consumer in pluginTypes)
                foreach (var type in consumer.GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IConsumer<>)))
                    services.AddScoped(type, consumer);
            return data;
        }

        /// <summary>Seeds the store's reference data once: a store, a language, currencies, countries and an admin.</summary>
        public static async Task SeedStoreAsync(IServiceProvider services)
        {
            using var scope = services.CreateScope();
            var provider = scope.ServiceProvider;
            var stores = provider.GetRequiredService<IRepository<Store>>();
            if (await stores.Table.AnyAsync(s => s.Id > 0))
                return;

            await stores.InsertAsync(new Store { Name = "Example store", Url = "http://127.0.0.1:5080/" });
            await provider.GetRequiredService<IRepository<Language>>()
                .InsertAsync(new Language { Name = "English", LanguageCulture = "en-US", Published = true });
            var currencies = provider.GetRequiredService<IRepository<Currency>>();
            var primary = new Currency { Name = "US Dollar", CurrencyCode = "USD", Rate = 1m, Published = true };
            await currencies.InsertAsync(primary);
            await currencies.InsertAsync(new Currency { Name = "Canadian Dollar", CurrencyCode = "CAD", Rate = 1.37m, Published = true });
            var countries = provider.GetRequiredService<IRepository<Country>>();
            var canada = new Country { Name = "Canada", TwoLetterIsoCode = "CA", ThreeLetterIsoCode = "CAN" };
            await countries.InsertAsync(canada);
            await countries.InsertAsync(new Country { Name = "United States", TwoLetterIsoCode = "US", ThreeLetterIsoCode = "USA" });
            await provider.GetRequiredService<IRepository<StateProvince>>()
                .InsertAsync(new StateProvince { CountryId = canada.Id, Name = "Ontario", Abbreviation = "ON" });

            var roles = provider.GetRequiredService<IRepository<CustomerRole>>();
            foreach (var name in new[] { NopCustomerDefaults.AdministratorsRoleName, NopCustomerDefaults.RegisteredRoleName, NopCustomerDefaults.GuestsRoleName })
                await roles.InsertAsync(new CustomerRole { Name = name, SystemName = name, Active = true, IsSystemRole = true });
            var admin = new Customer
            {
                CustomerGuid = Guid.NewGuid(), Email = "admin@example.test", Username = "admin@example.test", FirstName = "Store",
                LastName = "Admin", Active = true, RegisteredInStoreId = 1, CreatedOnUtc = DateTime.UtcNow, LastActivityDateUtc = DateTime.UtcNow
            };
            await provider.GetRequiredService<IRepository<Customer>>().InsertAsync(admin);
            await provider.GetRequiredService<IRepository<CustomerCustomerRoleMapping>>()
                .InsertAsync(new CustomerCustomerRoleMapping { CustomerId = admin.Id, CustomerRoleId = 1 });
            await provider.GetRequiredService<ISettingService>().SaveSettingAsync(new CurrencySettings { PrimaryStoreCurrencyId = primary.Id });
        }
    }

    /// <summary>What nopCommerce's plug-in list does: installs a plug-in (migration, InstallAsync) and uninstalls it (UninstallAsync, the migration's Down).</summary>
    public static class PluginInstaller
    {
        public static IEnumerable<Type> GetPluginTypes(NopDataSettings data) =>
            data.Assemblies.SelectMany(a => a.GetTypes()).Where(t => t.IsClass && !t.IsAbstract && typeof(IPlugin).IsAssignableFrom(t));

        public static async Task InstallAsync(IServiceProvider services, Type pluginType, string systemName)
        {
            using var scope = services.CreateScope();
            var pluginService = scope.ServiceProvider.GetRequiredService<IPluginService>();
            // Applies the plug-in's up migrations and its InstallAsync at once, within this one
            // scope. nopCommerce's plug-in list only marks the plug-in to be installed and does
            // this work when the application restarts.
            if ((await pluginService.GetPluginDescriptorBySystemNameAsync<IPlugin>(systemName)).Installed)
                return;
            scope.ServiceProvider.GetRequiredService<NopDataSettings>().MigrateUp(pluginType.Assembly);
            await ((IPlugin)scope.ServiceProvider.GetRequiredService(pluginType)).InstallAsync();
            await pluginService.SetInstalledAsync(systemName, true);
        }

        public static async Task UninstallAsync(IServiceProvider services, Type pluginType, string systemName)
        {
            using var scope = services.CreateScope();
            var pluginService = scope.ServiceProvider.GetRequiredService<IPluginService>();
            // Uninstalls at once as well. nopCommerce only marks the plug-in, then runs its
            // UninstallAsync and removes its data on the next restart.
            if (!(await pluginService.GetPluginDescriptorBySystemNameAsync<IPlugin>(systemName)).Installed)
                return;
            await ((IPlugin)scope.ServiceProvider.GetRequiredService(pluginType)).UninstallAsync();
            scope.ServiceProvider.GetRequiredService<NopDataSettings>().MigrateDown(pluginType.Assembly);
            await pluginService.SetInstalledAsync(systemName, false);
        }
    }

    /// <summary>Creates a table for every entity of the store that does not have one yet.</summary>
    [NopMigration("2020/01/01 00:00:00:0000000", "Store base schema", MigrationProcessType.Installation)]
    public class StoreSchemaMigration : Migration
    {
        public override void Up()
        {
            foreach (var entity in typeof(BaseEntity).Assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(BaseEntity))))
                if (!Schema.Table(NopDataSettings.Current.GetTableName(entity)).Exists())
                    typeof(FluentMigratorExtensions).GetMethod(nameof(FluentMigratorExtensions.TableFor))
                        .MakeGenericMethod(entity).Invoke(null, [Create]);
        }

        public override void Down() { }
    }
}
