using System.Net;
using FluentValidation;
using MelveVo.Plugin.Marketplace.BestBuy.Areas.Admin.Models;
using MelveVo.Plugin.Marketplace.BestBuy.Domain;
using Microsoft.AspNetCore.Mvc;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.Localization;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Events;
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
        Assert.Equal((30, 5, 200, 500), (settings.LogRetentionDays, settings.MaxAttempts, settings.OffersPerRun, settings.PriceStockPerRun));
        Assert.Contains(BestBuyDefaults.SystemName, (await store.Get<ISettingService>().LoadSettingAsync<WidgetSettings>()).ActiveWidgetSystemNames);
        var tasks = await store.Get<IScheduleTaskService>().GetAllTasksAsync();
        Assert.Equal(4, tasks.Count);
        Assert.All(tasks, task => Assert.True(typeof(IScheduleTask).IsAssignableFrom(typeof(BestBuyDefaults).Assembly.GetType(task.Type))));
        Assert.Equal("Best Buy Marketplace", await store.Get<ILocalizationService>().GetResourceAsync("plugin.marketplace.bestbuyMenuTitle"));

        await PluginInstaller.UninstallAsync(store.App.Services, typeof(BestBuyMarketplacePlugin), BestBuyDefaults.SystemName);

        Assert.Empty(await store.Get<IScheduleTaskService>().GetAllTasksAsync());
        Assert.DoesNotContain(BestBuyDefaults.SystemName, (await store.Get<ISettingService>().LoadSettingAsync<WidgetSettings>()).ActiveWidgetSystemNames);
        Assert.Empty(store.Get<IRepository<LocaleStringResource>>().Table.ToList());
        Assert.False((await store.Get<IPluginService>().GetPluginDescriptorBySystemNameAsync<IPlugin>(BestBuyDefaults.SystemName)).Installed);

        await PluginInstaller.InstallAsync(store.App.Services, typeof(BestBuyMarketplacePlugin), BestBuyDefaults.SystemName);
        Assert.Equal(4, (await store.Get<IScheduleTaskService>().GetAllTasksAsync()).Count);
    }

    [Fact]
    public void Container_builds_every_controller_view_component_consumer_and_task()
    {
        using var store = new TestStore();
        var types = typeof(BestBuyDefaults).Assembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract).ToList();
        var parts = types.Where(t => t.IsSubclassOf(typeof(Controller)) || t.IsSubclassOf(typeof(ViewComponent))).ToList();
        Assert.Equal(7, parts.Count);
        foreach (var type in parts)
            Assert.NotNull(Microsoft.Extensions.DependencyInjection.ActivatorUtilities.CreateInstance(store.Services, type));
        foreach (var type in types.Where(t => typeof(IScheduleTask).IsAssignableFrom(t) || t.GetInterfaces().Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IConsumer<>))))
            Assert.NotNull(store.Services.GetService(type) ?? store.Services.GetService(type.GetInterfaces().First()));
    }

    [Fact]
    public async Task Configuration_page_url_reaches_the_configure_action()
    {
        using var store = new TestStore();
        var client = await store.StartAsync();
        var url = store.Get<BestBuyMarketplacePlugin>().GetConfigurationPageUrl();

        var page = await client.GetStringAsync(url);

        Assert.Equal("/" + BestBuyDefaults.ConfigurationRoutePath, url);
        Assert.Contains("SerialNumber", page);
    }

    [Fact]
    public void Validators_reject_an_empty_account_name_and_a_retention_out_of_range()
    {
        using var store = new TestStore();

        var account = store.Get<IValidator<AccountModel>>().Validate(new AccountModel { Name = "", StoreId = 1, ApiKey = "key" });
        var configuration = store.Get<IValidator<ConfigurationModel>>().Validate(new ConfigurationModel
            { LogRetentionDays = 30, PiiRetentionDays = 0, MaxAttempts = 5, OffersPerRun = 10, PriceStockPerRun = 10 });

        Assert.Contains(account.Errors, e => e.PropertyName == nameof(AccountModel.Name));
        Assert.Contains(configuration.Errors, e => e.PropertyName == nameof(ConfigurationModel.PiiRetentionDays));
    }
}
