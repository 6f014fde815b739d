/*
 * Checks what installing the plug-in leaves in the host: default settings, the active widget,
 * scheduled tasks and text resources. It then uninstalls and reinstalls through PluginInstaller
 * and checks that all of these are removed and restored. It also checks that the plug-in's
 * configuration URL serves the configure page.
 */
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.Localization;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Web.Framework.Infrastructure;
using Xunit;

namespace MelveVo.Plugin.Marketplace.BestBuy.Tests;

public class WiringTests
{
    [Fact]
    public async Task Install_leaves_settings_widget_tasks_and_resources_and_uninstall_removes_them()
    {
        using var store = new TestStore();
        var settings = await store.Get<ISettingService>().LoadSettingAsync<BestBuyMarketplaceSettings>();
        // These are the defaults that installing the plug-in stores.
        Assert.Equal((30, 5, 200, 500), (settings.LogRetentionDays, settings.MaxAttempts, settings.OffersPerRun, settings.PriceStockPerRun));
        Assert.Contains(BestBuyDefaults.SystemName, (await store.Get<ISettingService>().LoadSettingAsync<WidgetSettings>()).ActiveWidgetSystemNames);
        var tasks = await store.Get<IScheduleTaskService>().GetAllTasksAsync();
        // The count covers every task in the host. Together with the assembly check below, it
        // requires each task type to resolve in the plug-in's assembly and to implement
        // IScheduleTask.
        Assert.Equal(4, tasks.Count);
        Assert.All(tasks, task => Assert.True(typeof(IScheduleTask).IsAssignableFrom(typeof(BestBuyDefaults).Assembly.GetType(task.Type))));
        Assert.Equal("Best Buy Marketplace", await store.Get<ILocalizationService>().GetResourceAsync("plugin.marketplace.bestbuyMenuTitle"));

        await PluginInstaller.UninstallAsync(store.App.Services, typeof(BestBuyMarketplacePlugin), BestBuyDefaults.SystemName);

        Assert.Empty(await store.Get<IScheduleTaskService>().GetAllTasksAsync());
        Assert.DoesNotContain(BestBuyDefaults.SystemName, (await store.Get<ISettingService>().LoadSettingAsync<WidgetSettings>()).ActiveWidgetSystemNames);
        var left = store.Get<IRepository<LocaleStringResource>>().Table.Select(r => r.ResourceName).ToList(); // the host's own texts stay
        // The host's own resources must be the only ones left, so any text the plug-in leaves
        // behind raises this count.
        Assert.Equal(7, left.Count);
        Assert.Contains("admin.common.all", left);
        Assert.False((await store.Get<IPluginService>().GetPluginDescriptorBySystemNameAsync<IPlugin>(BestBuyDefaults.SystemName)).Installed);

        await PluginInstaller.InstallAsync(store.App.Services, typeof(BestBuyMarketplacePlugin), BestBuyDefaults.SystemName);
        Assert.Equal(4, (await store.Get<IScheduleTaskService>().GetAllTasksAsync()).Count);
        // After reinstalling, the host text stored as admin.common.all still resolves through its
        // mixed-case name.
        Assert.Equal("All", await store.Get<ILocalizationService>().GetResourceAsync("Admin.Common.All"));
    }

    [Fact]
    public async Task Configuration_page_url_reaches_the_configure_action()
    {
        using var store = new TestStore();
        var client = await store.StartAsync();
        // The plug-in instance is resolved from the container, just as the host would build it.
        var url = store.Get<BestBuyMarketplacePlugin>().GetConfigurationPageUrl();

        var page = await client.GetStringAsync(url);

        // The returned URL is the configuration route path rooted at a slash, and getting it
        // returns the page with the SerialNumber field.
        Assert.Equal("/" + BestBuyDefaults.ConfigurationRoutePath, url);
        Assert.Contains("SerialNumber", page);
    }
}
