/*
 * Backs the plugin's admin configuration page. It holds a debug flag, licence details, logging and
 * retention settings, per-run batch limits, account totals and schedule task status rows, along
 * with flags that hide whole sections of the page.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Marketplace.BestBuy.Areas.Admin.Models;

public record ConfigurationModel : BaseNopModel
{
    /// <summary>
    /// Both lists start empty rather than null, so the page can enumerate them before anything
    /// fills them.
    /// </summary>
    public ConfigurationModel()
    {
        AvailableLogModes = [];
        ScheduleTasks = [];
    }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Settings.showDebugInfo")]
    public bool showDebugInfo { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Settings.SerialNumber")]
    public string SerialNumber { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Settings.StoreUrl")]
    public string StoreUrl { get; set; }

    public LicenseStatus LicenseStatus { get; set; }

    /// <summary>
    /// Stored as a string rather than a date, so it carries text that is already formatted.
    /// </summary>
    public string TrialPeriodEnd { get; set; }

    /// <summary>
    /// This is the int value of the item chosen from AvailableLogModes.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Fields.LogMode")]
    public int LogModeId { get; set; }

    public IList<SelectListItem> AvailableLogModes { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Fields.LogRetentionDays")]
    public int LogRetentionDays { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Fields.PiiRetentionDays")]
    public int PiiRetentionDays { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Fields.MaxAttempts")]
    public int MaxAttempts { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Fields.OffersPerRun")]
    public int OffersPerRun { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Fields.PriceStockPerRun")]
    public int PriceStockPerRun { get; set; }

    /// <summary>
    /// These totals have no display-name attribute, so they are read-only figures for the page and
    /// not edited fields.
    /// </summary>
    public int AccountCount { get; set; }

    public int ActiveAccountCount { get; set; }

    public IList<ScheduleTaskInfoModel> ScheduleTasks { get; set; }

    /// <summary>
    /// Each of these three flags hides one section independently of the other two.
    /// </summary>
    public bool HideGeneralBlock { get; set; }

    public bool HideTasksBlock { get; set; }

    public bool HideLicenseBlock { get; set; }
}
