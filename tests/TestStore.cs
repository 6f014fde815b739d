using MelveVo.Plugin.Marketplace.BestBuy;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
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

    /// <summary>Builds a class of the plug-in from the container's services.</summary>
    public T Create<T>(params object[] parameters) => ActivatorUtilities.CreateInstance<T>(Services, parameters);

    public async Task<TEntity> InsertAsync<TEntity>(TEntity entity) where TEntity : Nop.Core.BaseEntity
    {
        await Get<IRepository<TEntity>>().InsertAsync(entity);
        return entity;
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
        App.StopAsync().GetAwaiter().GetResult();
        ((IDisposable)App).Dispose();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(Folder, true);
    }
}
