// The example host: builds the service container over the stand-in store, creates the tables,
// seeds the store once and runs the plug-in's migration.
using MelveVo.Plugin.Marketplace.BestBuy;
using Nop.Data;
using Nop.Web.Framework.Infrastructure;

var builder = WebApplication.CreateBuilder(args);
var contentRoot = builder.Environment.ContentRootPath;
var databasePath = Path.Combine(contentRoot, builder.Configuration["DatabasePath"] ?? "App_Data/nop.db");
Directory.CreateDirectory(Path.GetDirectoryName(databasePath));
Directory.CreateDirectory(Path.Combine(contentRoot, "Plugins", "Logs"));

var pluginAssembly = typeof(BestBuyDefaults).Assembly;
var data = builder.Services.AddNopStandIn(databasePath, contentRoot, pluginAssembly);
data.MigrateUp(pluginAssembly);

var app = builder.Build();
Nop.Core.Infrastructure.EngineContext.Current.ServiceProvider = app.Services;
await NopStandIn.SeedStoreAsync(app.Services);

app.MapGet("/", () => Results.Text($"Example store with the {BestBuyDefaults.SystemName} plug-in; database: {databasePath}"));
app.Run();
