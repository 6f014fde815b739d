/*
 * Status of one schedule task: whether it exists and is enabled, its interval, its last start and
 * success times, and the name of its run button.
 */
using System;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Marketplace.BestBuy.Areas.Admin.Models;

public record ScheduleTaskInfoModel : BaseNopModel
{
    public string Name { get; set; }

    public bool Exists { get; set; }

    public bool Enabled { get; set; }

    public int IntervalMinutes { get; set; }

    public DateTime? LastStart { get; set; }

    public DateTime? LastSuccess { get; set; }

    public string RunButtonName { get; set; }
}
