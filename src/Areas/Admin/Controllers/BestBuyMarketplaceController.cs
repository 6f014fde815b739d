/*
 * Serves the plugin's admin configuration page. The GET Configure action gathers plugin settings,
 * account counts, licence details and the state of four schedule tasks into a ConfigurationModel
 * and renders the Configure view. Several POST handlers share the Configure action name, and the
 * form button that was submitted decides which one runs. Each saves settings or starts one manual
 * run through BestBuyManager, turns the outcome into admin notifications, then rebuilds the page
 * by calling the GET action again. The log-file and trial actions redirect back to the
 * configuration page instead.
 */
using MelveVo.Plugin.Marketplace.BestBuy.Areas.Admin.Models;
using MelveVo.Plugin.Marketplace.BestBuy.Domain;
using MelveVo.Plugin.Marketplace.BestBuy.Logger;
using MelveVo.Plugin.Marketplace.BestBuy.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Core.Domain.Security;
using Nop.Services.Security;
using Nop.Services;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.ScheduleTasks;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Marketplace.BestBuy.Areas.Admin.Controllers;

public class BestBuyMarketplaceController : BaseAdminController
{
    protected readonly ZENDATRALogger _zendatraLogger;
    protected readonly IDateTimeHelper _dateTimeHelper;
    protected readonly IGenericAttributeService _genericAttributeService;
    protected readonly ILocalizationService _localizationService;
    protected readonly INotificationService _notificationService;
    protected readonly IScheduleTaskService _scheduleTaskService;
    protected readonly ISettingService _settingService;
    protected readonly IStaticCacheManager _staticCacheManager;
    protected readonly IWorkContext _workContext;
    protected readonly BestBuyAccountService _accountService;
    protected readonly BestBuyManager _bestBuyManager;
    /// <summary>
    /// Source of the licence message, licence status, store URL, trial end date and trial renewal,
    /// and of the debug and error text that is read after a failed renewal.
    /// </summary>
    protected readonly TestDataPlugin _vsn;

    public BestBuyMarketplaceController(ZENDATRALogger zendatraLogger, IDateTimeHelper dateTimeHelper,
        IGenericAttributeService genericAttributeService, ILocalizationService localizationService,
        INotificationService notificationService, IScheduleTaskService scheduleTaskService,
        ISettingService settingService, IStaticCacheManager staticCacheManager, IWorkContext workContext,
        BestBuyAccountService accountService, BestBuyManager bestBuyManager, TestDataPlugin vsn)
    {
        _zendatraLogger = zendatraLogger;
        _dateTimeHelper = dateTimeHelper;
        _genericAttributeService = genericAttributeService;
        _localizationService = localizationService;
        _notificationService = notificationService;
        _scheduleTaskService = scheduleTaskService;
        _settingService = settingService;
        _staticCacheManager = staticCacheManager;
        _workContext = workContext;
        _accountService = accountService;
        _bestBuyManager = bestBuyManager;
        _vsn = vsn;
    }

    /// <summary>
    /// Shows an error only when the returned message is non-empty. Null or empty shows nothing.
    /// Because GET Configure calls this on every render, the message reappears on each page load
    /// until it becomes empty.
    /// </summary>
    protected async Task NotifyAboutLicenceAsync()
    {
        var message = await _vsn.GetMessageAboutLicenceAsync();
        if (!string.IsNullOrEmpty(message))
            _notificationService.ErrorNotification(message);
    }

    /// <summary>
    /// Settings are loaded on every call, so a change to showDebugInfo takes effect at once. When
    /// the flag is off, the message is dropped and not written anywhere.
    /// </summary>
    protected async Task LogMessageAsync(string message)
    {
        if ((await _bestBuyManager.LoadSettingsAsync()).showDebugInfo)
            await _zendatraLogger.LogMessageAsync(message);
    }

    /// <summary>
    /// Callers save each setting with clearCache set to false and then call this once. One cache
    /// reset then covers a whole batch of writes.
    /// </summary>
    protected async Task ClearSettingsCacheAsync()
    {
        await _settingService.ClearCacheAsync();
        // The cached dictionary of all settings is removed as well, so the next LoadSettingsAsync
        // reads the values that were just stored.
        await _staticCacheManager.RemoveAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey);
    }

    protected async Task PrepareScheduleTasksAsync(ConfigurationModel model)
    {
        ((string DefaultName, string TaskType, int DefaultSeconds) Info, string RunButtonName)[] tasks =
        [
            (BestBuyDefaults.ImportOrdersTask, BestBuyDefaults.ImportOrdersRunButton),
            (BestBuyDefaults.SendShipmentsTask, BestBuyDefaults.SendShipmentsRunButton),
            (BestBuyDefaults.UploadOffersTask, BestBuyDefaults.UploadOffersRunButton),
            (BestBuyDefaults.SyncPriceStockTask, BestBuyDefaults.SyncPriceStockRunButton)
        ];

        foreach (var (taskInfo, runButtonName) in tasks)
        {
            // Returns null when no task of this type is registered. The model then falls back to
            // the tuple's defaults, with Exists and Enabled set to false and no start times.
            var task = await _scheduleTaskService.GetTaskByTypeAsync(taskInfo.TaskType);
            // Integer division truncates the interval. For example, 3600 seconds gives 60 minutes,
            // 90 seconds gives 1, and anything under 60 gives 0. Start times are shown only when
            // set, converted from UTC to the current user's time zone.
            model.ScheduleTasks.Add(new ScheduleTaskInfoModel
            {
                Name = task?.Name ?? taskInfo.DefaultName,
                Exists = task is not null,
                Enabled = task?.Enabled ?? false,
                IntervalMinutes = (task?.Seconds ?? taskInfo.DefaultSeconds) / 60,
                LastStart = task?.LastStartUtc is { } lastStart
                    ? await _dateTimeHelper.ConvertToUserTimeAsync(lastStart, DateTimeKind.Utc)
                    : null,
                LastSuccess = task?.LastSuccessUtc is { } lastSucceeded
                    ? await _dateTimeHelper.ConvertToUserTimeAsync(lastSucceeded, DateTimeKind.Utc)
                    : null,
                RunButtonName = runButtonName
            });
        }
    }

    /// <summary>
    /// Trims the serial number and stores a null as an empty string. It writes both fields, clears
    /// the cache, and only then calls RefreshRegisterAsync, so any settings that call reads already
    /// hold the new values.
    /// </summary>
    protected async Task SaveLicenseSettingsAsync(ConfigurationModel model)
    {
        var settings = await _bestBuyManager.LoadSettingsAsync();
        settings.showDebugInfo = model.showDebugInfo;
        settings.SerialNumber = model.SerialNumber?.Trim() ?? string.Empty;
        await _settingService.SaveSettingAsync(settings, x => x.showDebugInfo, clearCache: false);
        await _settingService.SaveSettingAsync(settings, x => x.SerialNumber, clearCache: false);
        await ClearSettingsCacheAsync();
        await _vsn.RefreshRegisterAsync();
    }

    /// <summary>
    /// A busy result returns early with a single warning, so its errors and counts are not
    /// reported. Otherwise each error becomes its own notification. The template receives
    /// Processed, Succeeded, Failed and Skipped as placeholders 0 to 3. For example, 10, 8, 2, 0
    /// shows a warning because Failed is 2, while 10, 10, 0, 0 shows a success.
    /// </summary>
    protected async Task NotifyRunResultAsync(BestBuyRunResult result, string resourceName)
    {
        if (result.IsBusy)
        {
            _notificationService.WarningNotification(
                await _localizationService.GetResourceAsync("ZENDATRAMarketplaceBestBuyController.Run.Busy"));
            return;
        }

        foreach (var error in result.Errors)
            _notificationService.ErrorNotification(error);

        var template = await _localizationService.GetResourceAsync(resourceName);
        var message = string.Format(template, result.Processed, result.Succeeded, result.Failed, result.Skipped);

        if (result.Failed > 0)
            _notificationService.WarningNotification(message);
        else
            _notificationService.SuccessNotification(message);
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Configure()
    {
        // Runs on every page load, before any localized resource is looked up for this request.
        await InstallLocaleResources.UpdateAsync();

        var settings = await _bestBuyManager.LoadSettingsAsync();
        var customer = await _workContext.GetCurrentCustomerAsync();
        // AccountCount counts every returned account. ActiveAccountCount counts only those that
        // are both active and have credentials according to BestBuyAccountService.HasCredentials.
        var accounts = await _accountService.GetAllAccountsAsync(false);

        var model = new ConfigurationModel
        {
            LogModeId = (int)settings.LogMode,
            LogRetentionDays = settings.LogRetentionDays,
            PiiRetentionDays = settings.PiiRetentionDays,
            MaxAttempts = settings.MaxAttempts,
            OffersPerRun = settings.OffersPerRun,
            PriceStockPerRun = settings.PriceStockPerRun,
            showDebugInfo = settings.showDebugInfo,
            SerialNumber = settings.SerialNumber,
            AccountCount = accounts.Count,
            ActiveAccountCount = accounts.Count(account =>
                account.Active && BestBuyAccountService.HasCredentials(account)),
            LicenseStatus = await _vsn.GetLicenseStatusAsync(),
            StoreUrl = await _vsn.GetStoreUrlAsync(),
            TrialPeriodEnd = _vsn.GetTrialPeriodEnd(),
            AvailableLogModes = (await IntegrationLogMode.All.ToSelectListAsync(false))
                .Select(item => new SelectListItem(item.Text, item.Value))
                .ToList()
        };

        await PrepareScheduleTasksAsync(model);

        // These flags are read from generic attributes of the current customer, so each admin
        // keeps their own choice of which blocks are collapsed.
        model.HideGeneralBlock = await _genericAttributeService.GetAttributeAsync<bool>(customer, BestBuyDefaults.HideGeneralBlock);
        model.HideTasksBlock = await _genericAttributeService.GetAttributeAsync<bool>(customer, BestBuyDefaults.HideTasksBlock);
        model.HideLicenseBlock = await _genericAttributeService.GetAttributeAsync<bool>(customer, BestBuyDefaults.HideLicenseBlock);
        await NotifyAboutLicenceAsync();
        return View("~/Plugins/MelveVo.Plugin.Marketplace.BestBuy/Areas/Admin/Views/Configure.cshtml", model);
    }

    /// <summary>
    /// Runs when the posted form contains the save button. The licence fields are saved before the
    /// ModelState check, so they persist even when the page is re-rendered because other fields are
    /// invalid.
    /// </summary>
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    [HttpPost, ActionName("Configure")]
    [FormValueRequired("save")]
    public async Task<IActionResult> Configure(ConfigurationModel model)
    {
        await SaveLicenseSettingsAsync(model);
        if (!ModelState.IsValid)
            return await Configure();

        var settings = await _bestBuyManager.LoadSettingsAsync();
        // The log mode arrives as the integer value of the selected list item and is cast back to
        // IntegrationLogMode.
        settings.LogMode = (IntegrationLogMode)model.LogModeId;
        settings.LogRetentionDays = model.LogRetentionDays;
        settings.PiiRetentionDays = model.PiiRetentionDays;
        settings.MaxAttempts = model.MaxAttempts;
        settings.OffersPerRun = model.OffersPerRun;
        settings.PriceStockPerRun = model.PriceStockPerRun;
        await _settingService.SaveSettingAsync(settings, x => x.LogMode, clearCache: false);
        await _settingService.SaveSettingAsync(settings, x => x.LogRetentionDays, clearCache: false);
        await _settingService.SaveSettingAsync(settings, x => x.PiiRetentionDays, clearCache: false);
        await _settingService.SaveSettingAsync(settings, x => x.MaxAttempts, clearCache: false);
        await _settingService.SaveSettingAsync(settings, x => x.OffersPerRun, clearCache: false);
        await _settingService.SaveSettingAsync(settings, x => x.PriceStockPerRun, clearCache: false);
        // The six writes above skip cache clearing, so this single call makes all of them visible
        // together.
        await ClearSettingsCacheAsync();
        _notificationService.SuccessNotification(
            await _localizationService.GetResourceAsync("ZENDATRAMarketplaceBestBuyController.Status.Success"));

        // Calling the GET action instead of redirecting rebuilds the model from the stored
        // settings and returns the success notification in the same response.
        return await Configure();
    }

    [HttpPost, ActionName("Configure")]
    [FormValueRequired("run-import")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> RunImport()
    {
        // The four run handlers follow the same pattern. Each calls one BestBuyManager operation
        // with the same arguments, turns its result into notifications using its own template key,
        // and re-renders the page.
        var result = await _bestBuyManager.ImportOrdersAsync(null, true);
        await NotifyRunResultAsync(result, "ZENDATRAMarketplaceBestBuyController.Run.ImportOrders");
        return await Configure();
    }

    [HttpPost, ActionName("Configure")]
    [FormValueRequired("run-shipments")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> RunShipments()
    {
        // Manual run of shipment sending. The template receives the result counts, and a busy
        // result shows only the busy warning.
        var result = await _bestBuyManager.SendShipmentsAsync(null, true);
        await NotifyRunResultAsync(result, "ZENDATRAMarketplaceBestBuyController.Run.SendShipments");
        return await Configure();
    }

    [HttpPost, ActionName("Configure")]
    [FormValueRequired("run-offers")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> RunOffers()
    {
        // Manual run of offer upload. The outcome is reported through the same notification rules
        // as the other runs.
        var result = await _bestBuyManager.UploadOffersAsync(null, true);
        await NotifyRunResultAsync(result, "ZENDATRAMarketplaceBestBuyController.Run.UploadOffers");
        return await Configure();
    }

    [HttpPost, ActionName("Configure")]
    [FormValueRequired("run-pricestock")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> RunPriceStock()
    {
        // Manual run of price and stock sync. The outcome is reported through the same
        // notification rules as the other runs.
        var result = await _bestBuyManager.SyncPriceStockAsync(null, true);
        await NotifyRunResultAsync(result, "ZENDATRAMarketplaceBestBuyController.Run.SyncPriceStock");
        return await Configure();
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> ClearLogFile()
    {
        // A null or empty string means the clear succeeded. Any other text is inserted into the
        // localized error template.
        var error = await _zendatraLogger.ClearLogFileAsync();

        if (string.IsNullOrEmpty(error))
        {
            _notificationService.SuccessNotification(
                await _localizationService.GetResourceAsync("ZENDATRAMarketplaceBestBuyController.Log.Cleared"));
        }
        else
        {
            var errorMessage = await _localizationService.GetResourceAsync("ZENDATRAMarketplaceBestBuyController.Log.Error");
            _notificationService.ErrorNotification(string.Format(errorMessage, error));
        }

        // Redirecting sends the browser back with a GET, so refreshing the page does not repeat
        // the clear.
        return RedirectToAction(BestBuyDefaults.OptionAction, BestBuyDefaults.ControllerName,
            new { area = AreaNames.ADMIN });
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> GetLogFile()
    {
        // Non-null bytes are returned as a plain-text download under the logger's file name.
        // Otherwise, a missing error text shows a warning and a present one is inserted into the
        // read-error template, and then the browser is redirected.
        var (bytes, error) = await _zendatraLogger.ReadAllBytesAsync();
        if (bytes != null)
            return File(bytes, MimeTypes.TextPlain, _zendatraLogger.GetFileName());

        if (string.IsNullOrEmpty(error))
            _notificationService.WarningNotification(
                await _localizationService.GetResourceAsync("ZENDATRAMarketplaceBestBuyController.Log.NoFilePopup"));
        else
        {
            var errorMessage = await _localizationService.GetResourceAsync("ZENDATRAMarketplaceBestBuyController.Log.ReadError");
            _notificationService.ErrorNotification(string.Format(errorMessage, error));
        }

        return RedirectToAction(BestBuyDefaults.OptionAction, BestBuyDefaults.ControllerName,
            new { area = AreaNames.ADMIN });
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> ExtendTrial()
    {
        // On failure, the debug text goes to the log only when showDebugInfo is on. Each error is
        // shown only if HasErrors reports any. Both paths end with a redirect to Configure.
        var extended = await _vsn.RenewTrialPeriodAsync();
        if (!extended)
        {
            await LogMessageAsync(_vsn.GetDebug());
            if (_vsn.HasErrors())
                foreach (var error in _vsn.GetErrors())
                    _notificationService.ErrorNotification(error);

            return RedirectToAction(nameof(Configure));
        }

        _notificationService.SuccessNotification(
            "MelveVo.MarketPlace.BestBuy.Configuration.Credentials.TrialDaysLeft.Extended");
        return RedirectToAction(nameof(Configure));
    }
}
