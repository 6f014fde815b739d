// Part of the example host (stand-in for nopCommerce's web application).
using MelveVo.Plugin.Marketplace.BestBuy;
using Microsoft.AspNetCore.Mvc;
using Nop.Core.Domain.Cms;
using Nop.Data;
using Nop.Services.Cms;
using Nop.Services.Configuration;
using Nop.Services.Plugins;
using Nop.Web.Framework.Infrastructure;

namespace Nop.Web.Controllers;

/// <summary>nopCommerce's widget zones: each active widget plug-in's view component for the zone.</summary>
public class WidgetViewComponent : ViewComponent
{
    private readonly IServiceProvider _services;
    private readonly ISettingService _settingService;

    public WidgetViewComponent(IServiceProvider services, ISettingService settingService)
    {
        _services = services;
        _settingService = settingService;
    }

    public async Task<IViewComponentResult> InvokeAsync(string widgetZone, object additionalData = null)
    {
        var active = (await _settingService.LoadSettingAsync<WidgetSettings>()).ActiveWidgetSystemNames;
        var components = new List<Type>();
        foreach (var pluginType in PluginInstaller.GetPluginTypes(_services.GetRequiredService<NopDataSettings>()))
        {
            // Every plug-in type counts as active when the one name BestBuyDefaults.SystemName is
            // listed, whereas nopCommerce checks each widget plug-in's own system name.
            if (!active.Contains(BestBuyDefaults.SystemName) || _services.GetRequiredService(pluginType) is not IWidgetPlugin plugin
                || !(await plugin.GetWidgetZonesAsync()).Contains(widgetZone))
                continue;
            components.Add(plugin.GetWidgetViewComponent(widgetZone));
        }

        ViewBag.Arguments = new { widgetZone, additionalData };
        return View("~/Views/Shared/Widget.cshtml", components);
    }
}
