// The example host: builds the service container over the stand-in store, creates the tables,
// seeds the store once and runs the plug-in's migration.
using MelveVo.Plugin.Marketplace.BestBuy;
using Nop.Core.Events;
using Nop.Data;
using Nop.Web.Areas.Admin.Models.Common;
using Nop.Web.Framework.Infrastructure;

var builder = WebApplication.CreateBuilder(args);
var contentRoot = builder.Environment.ContentRootPath;
var databasePath = Path.Combine(contentRoot, builder.Configuration["DatabasePath"] ?? "App_Data/nop.db");
Directory.CreateDirectory(Path.GetDirectoryName(databasePath));
Directory.CreateDirectory(Path.Combine(contentRoot, "Plugins", "Logs"));

var pluginAssembly = typeof(BestBuyDefaults).Assembly;
var data = builder.Services.AddNopStandIn(databasePath, contentRoot, pluginAssembly);
data.MigrateUp(pluginAssembly);
builder.Services.AddScoped<TestDataPlugin>(); // until the plug-in's NopStartup is in the build

var app = builder.Build();
Nop.Core.Infrastructure.EngineContext.Current.ServiceProvider = app.Services;
await NopStandIn.SeedStoreAsync(app.Services);

app.MapGet("/", () => Results.Text($"Example store with the {BestBuyDefaults.SystemName} plug-in; database: {databasePath}"));
// nopCommerce's system warnings page: the warnings that the consumers of SystemWarningCreatedEvent add
app.MapGet("/Admin/Common/Warnings", async (IEventPublisher eventPublisher) =>
{
    var warnings = new SystemWarningCreatedEvent();
    await eventPublisher.PublishAsync(warnings);
    return Results.Content("<h1>System warnings</h1><ul>" + string.Concat(warnings.SystemWarnings.Select(w =>
        $"<li>{w.Level}: {(w.DontEncode ? w.Text : System.Net.WebUtility.HtmlEncode(w.Text))}</li>")) + "</ul>", "text/html");
});
app.Run();
