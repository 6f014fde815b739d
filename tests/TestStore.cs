using MelveVo.Plugin.Marketplace.BestBuy;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Web.Framework.Infrastructure;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace MelveVo.Plugin.Marketplace.BestBuy.Tests;

/// <summary>A store on a temporary SQLite file, started through the host's registration code.</summary>
public sealed class TestStore : IDisposable
{
    public TestStore()
    {
        Folder = Directory.CreateTempSubdirectory("bestbuy-tests").FullName;
        var services = new ServiceCollection();
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
        {
            // a loopback port where no licence server listens
            [TestDataPlugin.LicenseServerUrlKey] = "http://127.0.0.1:9"
        }).Build();
        services.AddSingleton<IConfiguration>(configuration);
        Data = services.AddNopStandIn(configuration, Path.Combine(Folder, "nop.db"), Folder, typeof(BestBuyDefaults).Assembly);
        Data.MigrateUp(typeof(BestBuyDefaults).Assembly);
        Services = services.BuildServiceProvider();
        EngineContext.Current.ServiceProvider = Services;
        NopStandIn.SeedStoreAsync(Services).GetAwaiter().GetResult();
    }

    public string Folder { get; }
    public NopDataSettings Data { get; }
    public ServiceProvider Services { get; }

    public T Get<T>() => Services.GetRequiredService<T>();

    /// <summary>Builds a class of the plug-in from the container's services.</summary>
    public T Create<T>(params object[] parameters) => ActivatorUtilities.CreateInstance<T>(Services, parameters);

    public async Task<TEntity> InsertAsync<TEntity>(TEntity entity) where TEntity : Nop.Core.BaseEntity
    {
        await Get<IRepository<TEntity>>().InsertAsync(entity);
        return entity;
    }

    public void Dispose()
    {
        Services.Dispose();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(Folder, true);
    }
}
