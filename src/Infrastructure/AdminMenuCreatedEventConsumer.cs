/*
 * Adds this plugin's entries to the nopCommerce admin menu whenever the menu is built. Unless the
 * root is missing or the user lacks plugin management rights, it puts a configuration link under
 * the Plugins menu. It also puts a plugin node under a top-level Marketplaces node, creating that
 * node if no root child has its SystemName. The plugin node gets five submenu links built by
 * GetMenuItemAsync, with titles from localized resources under the plugin prefix.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Marketplace.BestBuy.Infrastructure;
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Services.Security;
using Nop.Web.Framework;
using Nop.Web.Framework.Events;
using Nop.Web.Framework.Menu;

namespace MelveVo.Plugin.Marketplace.BestBuy.Infrastructure;

public class AdminMenuCreatedEventConsumer : IConsumer<AdminMenuCreatedEvent>
{
    private readonly ILocalizationService _localizationService;
    private readonly IPermissionService _permissionService;

    public AdminMenuCreatedEventConsumer(
        ILocalizationService localizationService,
        IPermissionService permissionService)
    {
        _localizationService = localizationService;
        _permissionService = permissionService;
    }

    /// <summary>
    /// Builds a leaf link whose title is the localized resource for the prefixed key and whose
    /// SystemName is the plugin system name, a dot and the given suffix.
    /// </summary>
    private async Task<AdminMenuItem> GetMenuItemAsync(string resourceName, string url, string systemName)
    {
        return new AdminMenuItem
        {
            Title = await _localizationService.GetResourceAsync(BestBuyDefaults.ResourcePrefix + resourceName),
            Url = url,
            Visible = true,
            SystemName = $"{BestBuyDefaults.SystemName}.{systemName}",
            IconClass = "far fa-circle"
        };
    }

    /// <summary>
    /// Called by the event system each time the admin menu is built, so every nodes list here is
    /// rebuilt on each call.
    /// </summary>
    public async Task HandleEventAsync(AdminMenuCreatedEvent eventMessage)
    {
        if (eventMessage.RootMenuItem == null)
            return;

        // A user without plugin management rights gets neither entry.
        if (!await _permissionService.AuthorizeAsync(StandardPermission.Plugins.MANAGE_PLUGINS))
            return;

        var rootMenuItem = eventMessage.RootMenuItem;
        // When no Plugins item exists, the configuration link is skipped but the Marketplaces
        // entries are still added.
        var menuItem = rootMenuItem.GetItemBySystemName(StandardMenuSystemNames.Plugins);
        if (menuItem != null)
        {
            // The Mkt suffix keeps this item's SystemName distinct from the parent node added
            // under Marketplaces, which uses the bare system name.
            var configurationMenuItem = new AdminMenuItem
            {
                Title = await _localizationService.GetResourceAsync(BestBuyDefaults.ResourcePrefix + "MenuTitle"),
                Url = BestBuyDefaults.ConfigurationRoutePath,
                Visible = true,
                SystemName = $"{BestBuyDefaults.SystemName}Mkt",
                IconClass = "far fa-circle",
                PermissionNames = new List<string>
                    {
                        StandardPermission.Plugins.MANAGE_PLUGINS
                    }
            };
            menuItem.InsertAfter("Configuration", configurationMenuItem);
        }

        // Only direct children of the root are searched, so a Marketplaces node nested deeper is
        // not found and a second one is created.
        var marketplacesNode = rootMenuItem
            .ChildNodes
            .FirstOrDefault(x => x.SystemName == "Marketplaces");

        // The created node's title is a fixed English string, not a localized resource.
        if (marketplacesNode == null)
        {
            // create it
            marketplacesNode = new AdminMenuItem
            {
                Visible = true,
                SystemName = "Marketplaces",
                Title = "Marketplaces",
                IconClass = "far fa-dot-circle"
            };
            rootMenuItem.ChildNodes.Add(marketplacesNode);
        }

        //create parent node
        var pluginMenuItem = new AdminMenuItem
        {
            Title = await _localizationService.GetResourceAsync(BestBuyDefaults.ResourcePrefix + "MenuTitle"),
            Visible = true,
            SystemName = BestBuyDefaults.SystemName,
            IconClass = "far fa-circle"
        };
        // After adding, the Marketplaces children are re-sorted by title, so the plugin node's
        // position depends on its localized title, not on insertion order.
        marketplacesNode.ChildNodes.Add(pluginMenuItem);

        // Sort nodes
        marketplacesNode.ChildNodes = marketplacesNode.ChildNodes.OrderBy(p => p.Title).ToList();

        //nodes

        //Settings
        pluginMenuItem.ChildNodes.Add(await GetMenuItemAsync(
            "Marketplace.Submenu.Configuration",
            BestBuyDefaults.ConfigurationRoutePath,
            "Configuration"));

        //Accounts
        pluginMenuItem.ChildNodes.Add(await GetMenuItemAsync(
            "Marketplace.Submenu.Accounts",
            BestBuyDefaults.AccountAdminRoutePath,
            "Accounts"));

        //Mapping
        pluginMenuItem.ChildNodes.Add(await GetMenuItemAsync(
            "Marketplace.Submenu.Mapping",
            BestBuyDefaults.ConfigurationRoutePath,
            "Mapping"));

        //Offers
        pluginMenuItem.ChildNodes.Add(await GetMenuItemAsync(
            "Marketplace.Submenu.Offers",
            BestBuyDefaults.OfferAdminRoutePath,
            "Offers"));

        //Logs
        pluginMenuItem.ChildNodes.Add(await GetMenuItemAsync(
            "Marketplace.Submenu.Logs",
            BestBuyDefaults.LogsAdminRoutePath,
            "Logs"));
    }
}
