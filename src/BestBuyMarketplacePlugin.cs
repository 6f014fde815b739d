/*
 * Wires the connector into nopCommerce. Install saves default settings, activates the admin
 * widget, creates the schedule tasks and adds locale resources. Uninstall reverses those steps and
 * also deletes generic attributes whose key starts with the plugin prefix. Install and update
 * share InstallScheduleTasksAsync, which only inserts tasks missing by type, so running it again
 * does not duplicate them. The widget renders panels in the admin product and order detail zones.
 */
using MelveVo.Plugin.Marketplace.BestBuy.Domain;
using MelveVo.Plugin.Marketplace.BestBuy.Logger;
using Nop.Core;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.Common;
using Nop.Data;
using Nop.Services.Cms;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Web.Framework.Infrastructure;
using Nop.Web.Framework.Mvc.Routing;

namespace MelveVo.Plugin.Marketplace.BestBuy;

/// <summary>
/// Represents the BestBuy marketplace connector plugin
/// </summary>
public class BestBuyMarketplacePlugin : BasePlugin, IMiscPlugin, IWidgetPlugin
{
    #region Fields

    protected readonly INopUrlHelper _nopUrlHelper;
    protected readonly IRepository<GenericAttribute> _genericAttributeRepository;
    protected readonly IScheduleTaskService _scheduleTaskService;
    protected readonly ISettingService _settingService;
    protected readonly WidgetSettings _widgetSettings;

    #endregion

    #region Ctor

    public BestBuyMarketplacePlugin(
        INopUrlHelper nopUrlHelper,
        IRepository<GenericAttribute> genericAttributeRepository,
        IScheduleTaskService scheduleTaskService,
        ISettingService settingService,
        WidgetSettings widgetSettings)
    {
        _nopUrlHelper = nopUrlHelper;
        _genericAttributeRepository = genericAttributeRepository;
        _scheduleTaskService = scheduleTaskService;
        _settingService = settingService;
        _widgetSettings = widgetSettings;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Schedule tasks this plugin owns
    /// </summary>
    protected static IEnumerable<(string Name, string Type, int Seconds)> GetScheduleTasks()
    {
        // Install, update and uninstall all enumerate this one list of name, type and interval
        // tuples, so a task added here is created and removed along with the plugin.
        yield return BestBuyDefaults.ImportOrdersTask;
        yield return BestBuyDefaults.SendShipmentsTask;
        yield return BestBuyDefaults.UploadOffersTask;
        yield return BestBuyDefaults.SyncPriceStockTask;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Gets the configuration page URL
    /// </summary>
    public override string GetConfigurationPageUrl()
    {
        return _nopUrlHelper.RouteUrl(BestBuyDefaults.ConfigurationRouteName);
    }

    /// <summary>
    /// Get widget zones where this widget should be rendered
    /// </summary>
    public Task<IList<string>> GetWidgetZonesAsync()
    {
        return Task.FromResult<IList<string>>(new List<string>
        {
            AdminWidgetZones.ProductDetailsBlock,
            AdminWidgetZones.OrderDetailsBlock
        });
    }

    /// <summary>
    /// Returns a view component type for the specific widget zone
    /// </summary>
    public Type GetWidgetViewComponent(string widgetZone)
    {
        // Zones other than the two listed by GetWidgetZonesAsync yield null, so nothing is
        // rendered for them.
        if (widgetZone == AdminWidgetZones.ProductDetailsBlock)
            return typeof(Areas.Admin.Components.BestBuyProductPanelViewComponent);

        if (widgetZone == AdminWidgetZones.OrderDetailsBlock)
            return typeof(Areas.Admin.Components.BestBuyOrderPanelViewComponent);

        return null;
    }

    protected async Task InstallScheduleTasksAsync()
    {
        foreach (var (name, type, seconds) in GetScheduleTasks())
        {
            // Lookup is by type, not name, so an existing task keeps its own interval and enabled
            // state; new tasks start enabled with StopOnError off.
            var task = await _scheduleTaskService.GetTaskByTypeAsync(type);
            if (task == null)
                await _scheduleTaskService.InsertTaskAsync(new()
                {
                    Enabled = true,
                    LastEnabledUtc = DateTime.UtcNow,
                    Seconds = seconds,
                    Name = name,
                    Type = type,
                    StopOnError = false
                });
        }
    }

    /// <summary>
    /// Install the plugin
    /// </summary>
    public override async Task InstallAsync()
    {
        // Install defaults are 30-day log and PII retention, five attempts, 200 offers and 500
        // price/stock items per run, and Version 100, which UpdateAsync later compares with the
        // release version.
        await _settingService.SaveSettingAsync(new BestBuyMarketplaceSettings
        {
            LogMode = IntegrationLogMode.All,
            LogRetentionDays = 30,
            PiiRetentionDays = 30,
            MaxAttempts = 5,
            OffersPerRun = 200,
            PriceStockPerRun = 500,
            showDebugInfo = false,
            SerialNumber = string.Empty,
            Version = 100
        });

        // The Contains check keeps a repeated install from adding a duplicate entry to the active
        // widget list.
        if (!_widgetSettings.ActiveWidgetSystemNames.Contains(BestBuyDefaults.SystemName))
        {
            _widgetSettings.ActiveWidgetSystemNames.Add(BestBuyDefaults.SystemName);
            await _settingService.SaveSettingAsync(_widgetSettings);
        }

        await InstallScheduleTasksAsync();
        await InstallLocaleResources.InstallAsync();

        await base.InstallAsync();
    }

    /// <summary>
    /// Uninstall the plugin
    /// </summary>
    public override async Task UninstallAsync()
    {
        // Removes every generic attribute with the plugin's key prefix, whatever entity it belongs
        // to, before the settings are deleted.
        await _genericAttributeRepository.DeleteAsync(x => x.Key.StartsWith(BestBuyDefaults.GenericAttributePrefix));

        // Remove returns false without error when the name is absent; the widget settings are
        // saved either way.
        _widgetSettings.ActiveWidgetSystemNames.Remove(BestBuyDefaults.SystemName);
        await _settingService.SaveSettingAsync(_widgetSettings);
        await _settingService.DeleteSettingAsync<BestBuyMarketplaceSettings>();

        foreach (var (_, type, _) in GetScheduleTasks())
        {
            var task = await _scheduleTaskService.GetTaskByTypeAsync(type);
            if (task != null)
                await _scheduleTaskService.DeleteTaskAsync(task);
        }

        await InstallLocaleResources.UnInstallAsync();
        await base.UninstallAsync();
    }

    /// <summary>
    /// Update the plugin
    /// </summary>
    public override async Task UpdateAsync(string currentVersion, string targetVersion)
    {
        var settings = await _settingService.LoadSettingAsync<BestBuyMarketplaceSettings>();
        // Only the Version field is saved, so other stored settings survive the update, and the
        // cache is cleared so later loads see the new value; a version already at or above
        // ReleaseVersion is left unchanged.
        if (settings.Version < PluginLog.ReleaseVersion)
        {
            settings.Version = PluginLog.ReleaseVersion;
            await _settingService.SaveSettingAsync(settings, s => s.Version);
            await _settingService.ClearCacheAsync();
        }

        // Running task installation on update adds any task new to the list without altering tasks
        // that already exist.
        await InstallScheduleTasksAsync();
        await InstallLocaleResources.UpdateAsync();
        await base.UpdateAsync(currentVersion, targetVersion);
    }

    #endregion

    #region Properties

    /// <summary>
    /// Keeps the plugin out of the admin widget list; install activates it directly instead.
    /// </summary>
    public bool HideInWidgetList => true;

    #endregion
}
