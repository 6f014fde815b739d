// The example host: nopCommerce's part and no more. It builds the container over the stand-in store, loads the
// plug-in (its startup, controllers, view components, consumers, schedule tasks and routes), creates the tables,
// seeds the store once, installs the plug-in once, runs due schedule tasks and serves the few host pages the
// plug-in hooks into.
using MelveVo.Plugin.Marketplace.BestBuy;
using Microsoft.AspNetCore.Mvc.Razor.RuntimeCompilation;
using Nop.Core.Infrastructure;
using Nop.Web;
using Nop.Web.Framework.Infrastructure;
using Nop.Web.Framework.Mvc.Routing;

var builder = WebApplication.CreateBuilder(args);
var contentRoot = builder.Environment.ContentRootPath;
var databasePath = Path.Combine(contentRoot, builder.Configuration["DatabasePath"] ?? "App_Data/nop.db");
Directory.CreateDirectory(Path.GetDirectoryName(databasePath));
Directory.CreateDirectory(Path.Combine(contentRoot, "Plugins", "Logs"));

var pluginAssembly = typeof(BestBuyDefaults).Assembly;
var data = builder.Services.AddNopStandIn(builder.Configuration, databasePath, contentRoot, pluginAssembly);
builder.Services.AddControllersWithViews().AddApplicationPart(pluginAssembly).AddRazorRuntimeCompilation();
// the plug-in's views are found under ~/Plugins/<folder>/, as its controllers name them
builder.Services.Configure<MvcRazorRuntimeCompilationOptions>(options => options.FileProviders.Add(
    new PluginViewFileProvider($"/Plugins/{pluginAssembly.GetName().Name}", builder.Configuration["PluginSourcePath"] ?? Path.Combine(contentRoot, "..", "..", "src"))));
builder.Services.AddHostedService<ScheduleTaskRunner>();

var app = builder.Build();
EngineContext.Current.ServiceProvider = app.Services;
await NopStandIn.SeedStoreAsync(app.Services);
foreach (var pluginType in PluginInstaller.GetPluginTypes(data))
    await PluginInstaller.InstallAsync(app.Services, pluginType, BestBuyDefaults.SystemName);

app.UseStaticFiles();
app.UseRouting();
foreach (var routeProvider in app.Services.GetServices<IRouteProvider>().OrderByDescending(r => r.Priority))
    routeProvider.RegisterRoutes(app);
app.MapControllerRoute("admin", "{area:exists}/{controller=Home}/{action=Index}/{id?}");
app.MapControllerRoute("default", "{controller=Home}/{action=Index}/{id?}");
app.Run();
