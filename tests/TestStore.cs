using MelveVo.Plugin.Marketplace.BestBuy;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using System.Reflection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Data;
using Nop.Web;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace MelveVo.Plugin.Marketplace.BestBuy.Tests;

/// <summary>
/// The example host on a temporary SQLite file, built by the host's own code (store seeded, plug-in installed),
/// with no schedule-task timer; the licence client points at a loopback port where nothing listens.
/// </summary>
public sealed class TestStore : IDisposable
{
    public static string SolutionFolder { get; } = FindSolutionFolder();

    private static string FindSolutionFolder()
    {
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(folder.FullName, "BestBuy.slnx")))
            folder = folder.Parent;
        return folder.FullName;
    }

    public TestStore(IDictionary<string, string> settings = null)
    {
        Folder = Directory.CreateTempSubdirectory("bestbuy-tests").FullName;
        App = HostApp.CreateAsync(new WebApplicationOptions { ContentRootPath = Folder, EnvironmentName = "Production" }, builder =>
        {
            builder.WebHost.UseUrls("http://127.0.0.1:0");
            builder.Configuration.AddInMemoryCollection(new Dictionary<string, string>
            {
                [TestDataPlugin.LicenseServerUrlKey] = "http://127.0.0.1:9",
                ["RunScheduleTasks"] = "false",
                ["PluginSourcePath"] = Path.Combine(SolutionFolder, "src")
            }.Concat(settings ?? new Dictionary<string, string>()));
        }).GetAwaiter().GetResult();
        Scope = App.Services.CreateScope();
    }

    public string Folder { get; }
    public WebApplication App { get; }
    public IServiceScope Scope { get; }
    public IServiceProvider Services => Scope.ServiceProvider;
    public NopDataSettings Data => Services.GetRequiredService<NopDataSettings>();

    public T Get<T>() => Services.GetRequiredService<T>();

    public async Task<TEntity> InsertAsync<TEntity>(TEntity entity) where TEntity : Nop.Core.BaseEntity
    {
        await Get<IRepository<TEntity>>().InsertAsync(entity);
        return entity;
    }

    /// <summary>Calls a protected member of the manager the container builds: the code that runs behind the licence check.</summary>
    public async Task<T> CallAsync<T>(string method, params object[] arguments)
    {
        var manager = Get<Services.BestBuyManager>();
        var result = typeof(Services.BestBuyManager).GetMethod(method, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
            .Invoke(manager, arguments);
        if (result is Task task)
        {
            await task;
            return task.GetType().GetProperty("Result") is { } property && property.PropertyType != typeof(void) && typeof(T) != typeof(object)
                ? (T)property.GetValue(task) : default;
        }

        return (T)result;
    }

    /// <summary>Forgets the last offer import time, so that the client's one-import-a-minute throttle does not slow a test down.</summary>
    public static void ResetImportThrottle() =>
        ((System.Collections.IDictionary)typeof(Services.BestBuyHttpClient).GetField("_lastOfferImport", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null)).Clear();

    /// <summary>Starts the marketplace stand-in on a loopback port; returns its base URL.</summary>
    public string StartMarketplace()
    {
        Marketplace = BestBuyApi.BestBuyApiServer.Create(new WebApplicationOptions { ContentRootPath = Folder },
            builder => builder.WebHost.UseUrls("http://127.0.0.1:0"));
        Marketplace.StartAsync().GetAwaiter().GetResult();
        return MarketplaceUrl = Marketplace.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
    }

    public WebApplication Marketplace { get; private set; }
    public string MarketplaceUrl { get; private set; }

    /// <summary>An account on the marketplace stand-in's shop, with the shop data a connection test stores.</summary>
    public async Task<Domain.BestBuyAccount> CreateAccountAsync(Action<Domain.BestBuyAccount> configure = null)
    {
        var url = MarketplaceUrl ?? StartMarketplace();
        var account = new Domain.BestBuyAccount
        {
            Name = "Canada", Active = true, StoreId = 1, ApiKey = "stand-in-key", CustomApiUrl = url, ShopId = "2001", CurrencyCode = "CAD",
            ProductIdType = "EAN", OfferStateCode = "11", UploadPrices = true, UploadStock = true, ImportOrders = true, AutoAcceptOrders = true,
            ImportOrdersFromUtc = DateTime.UtcNow.AddDays(-1), VirtualCustomerEmail = "orders@example.test", UploadShipments = true,
            DefaultCarrierCode = "CPCL", CarrierCodes = "CPCL | Canada Post", CancelOnBestBuy = true, MaxStock = 100,
            CreatedOnUtc = DateTime.UtcNow, UpdatedOnUtc = DateTime.UtcNow
        };
        configure?.Invoke(account);
        await Get<Services.BestBuyAccountService>().InsertAccountAsync(account);
        return account;
    }

    /// <summary>Starts the host's web server on a loopback port and returns a client for it.</summary>
    public async Task<HttpClient> StartAsync()
    {
        await App.StartAsync();
        var address = App.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
        return new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = new Uri(address) };
    }

    public void Dispose()
    {
        Scope.Dispose();
        Marketplace?.StopAsync().GetAwaiter().GetResult();
        App.StopAsync().GetAwaiter().GetResult();
        ((IDisposable)App).Dispose();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(Folder, true);
    }
}
