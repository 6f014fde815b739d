// Part of the example host (stand-in for nopCommerce's web application).
using MelveVo.Plugin.Marketplace.BestBuy;
using Microsoft.AspNetCore.Mvc.Razor.RuntimeCompilation;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Infrastructure;
using Nop.Web.Framework.Mvc.Routing;

namespace Nop.Web;

/// <summary>
/// The example host: builds the container over the stand-in store, loads the plug-in (its startup, controllers,
/// view components, consumers, schedule tasks and routes), creates the tables, seeds the store once, installs the
/// plug-in once, runs due schedule tasks and serves the few host pages the plug-in hooks into.
/// </summary>
public static class HostApp
{
    /// <summary>The host's own texts that the plug-in's screens and validators read.</summary>
    private static readonly Dictionary<string, string> _hostResources = new()
    {
        ["Account.Fields.Email.Required"] = "Enter a valid e-mail address.",
        ["Admin.Catalog.Products.List.SearchCategory"] = "Category",
        ["Admin.Catalog.Products.List.SearchProductName"] = "Product name",
        ["Admin.Common.All"] = "All",
        ["Admin.Common.Deleted"] = "Deleted.",
        ["Validation.FieldHasWrongFormat"] = "The value has a wrong format.",
        ["Validation.FieldTooLong.Exact"] = "The value is too long."
    };

    public static async Task<WebApplication> CreateAsync(WebApplicationOptions options, Action<WebApplicationBuilder> configure = null)
    {
        var builder = WebApplication.CreateBuilder(options);
        configure?.Invoke(builder);
        var contentRoot = builder.Environment.ContentRootPath;
        var databasePath = Path.Combine(contentRoot, builder.Configuration["DatabasePath"] ?? "App_Data/nop.db");
        Directory.CreateDirectory(Path.GetDirectoryName(databasePath));
        Directory.CreateDirectory(Path.Combine(contentRoot, "Plugins", "Logs"));

        var pluginAssembly = typeof(BestBuyDefaults).Assembly;
        var data = builder.Services.AddNopStandIn(builder.Configuration, databasePath, contentRoot, pluginAssembly);
        builder.Services.AddControllersWithViews(mvc => mvc.Filters.Add<ValidatorActionFilter>())
            .AddApplicationPart(pluginAssembly).AddApplicationPart(typeof(HostApp).Assembly)
            .AddJsonOptions(json => json.JsonSerializerOptions.PropertyNamingPolicy = null)
            .AddRazorRuntimeCompilation();
        // the plug-in's views are found under ~/Plugins/<folder>/, as its controllers name them
        builder.Services.Configure<MvcRazorRuntimeCompilationOptions>(compilation => compilation.FileProviders.Add(
            new PluginViewFileProvider($"/Plugins/{pluginAssembly.GetName().Name}", builder.Configuration["PluginSourcePath"] ?? Path.Combine(contentRoot, "..", "..", "src"))));
        if (builder.Configuration.GetValue("RunScheduleTasks", true))
            builder.Services.AddHostedService<ScheduleTaskRunner>();

        var app = builder.Build();
        EngineContext.Current.ServiceProvider = app.Services;
        await NopStandIn.SeedStoreAsync(app.Services);
        using (var scope = app.Services.CreateScope())
            await scope.ServiceProvider.GetRequiredService<ILocalizationService>().AddOrUpdateLocaleResourceAsync(_hostResources);
        foreach (var pluginType in PluginInstaller.GetPluginTypes(data))
            await PluginInstaller.InstallAsync(app.Services, pluginType, BestBuyDefaults.SystemName);

        app.UseStaticFiles();
        app.UseRouting();
        foreach (var routeProvider in app.Services.GetServices<IRouteProvider>().OrderByDescending(r => r.Priority))
            routeProvider.RegisterRoutes(app);
        app.MapControllerRoute("admin", "{area:exists}/{controller=Home}/{action=Index}/{id?}");
        app.MapControllers();
        return app;
    }
}
