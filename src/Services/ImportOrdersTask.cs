/*
 * Scheduled task that runs three Best Buy manager steps in order, but only when the plugin is
 * installed: import orders, delete personal data, then delete old log records. Each step has its
 * own try/catch, so a failure is logged to the platform log and the next step still runs.
 */
using Nop.Services.Logging;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;

namespace MelveVo.Plugin.Marketplace.BestBuy.Services;

/// <summary>
/// Task for import orders
/// </summary>
public class ImportOrdersTask : IScheduleTask
{
    #region Fields

    protected readonly ILogger _logger;
    protected readonly IPluginService _pluginService;
    protected readonly BestBuyManager _bestBuyManager;

    #endregion

    #region Ctor

    public ImportOrdersTask(
        ILogger logger,
        IPluginService pluginService,
        BestBuyManager bestBuyManager)
    {
        _logger = logger;
        _pluginService = pluginService;
        _bestBuyManager = bestBuyManager;
    }
    
    #endregion

    #region Methods

    /// <summary>
    /// Executes a task
    /// </summary>
    public async Task ExecuteAsync()
    {
        var pluginDescriptor = await _pluginService.GetPluginDescriptorBySystemNameAsync<IPlugin>(BestBuyDefaults.SystemName);

        // Comparing with true covers both a missing descriptor and an uninstalled plugin.
        if (pluginDescriptor?.Installed != true)
            return;
     
        try
        {
            await _bestBuyManager.ImportOrdersAsync();
        }
        catch (Exception ex)
        {
            await _logger.ErrorAsync($"{BestBuyDefaults.SystemName} - task failed: {ex.Message}", ex);
        }

        try
        {
            // This step runs even when the order import above failed.
            await _bestBuyManager.DeletePersonalDataAsync();
        }
        catch (Exception ex)
        {
            await _logger.ErrorAsync($"{BestBuyDefaults.SystemName} - Personal data deletion task failed: {ex.Message}", ex);
        }

        try
        {
            // This runs last, after both earlier steps, whatever their outcome.
            await _bestBuyManager.DeleteOldLogRecordsAsync();
        }
        catch (Exception ex)
        {
            await _logger.ErrorAsync($"{BestBuyDefaults.SystemName} - Old log records deletion task failed: {ex.Message}", ex);
        }
    }

    #endregion
}
