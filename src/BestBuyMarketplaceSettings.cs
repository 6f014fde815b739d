/*
 * Holds the connector's persisted settings, loaded and saved through nopCommerce's setting
 * service; plugin install writes the defaults, and update compares Version with the release
 * version.
 */
using MelveVo.Plugin.Marketplace.BestBuy.Domain;
using Nop.Core.Configuration;

namespace MelveVo.Plugin.Marketplace.BestBuy;

public class BestBuyMarketplaceSettings : ISettings
{
    public IntegrationLogMode LogMode { get; set; }
    public int LogRetentionDays { get; set; }
    public int PiiRetentionDays { get; set; }
    public int MaxAttempts { get; set; }
    public int OffersPerRun { get; set; }
    public int PriceStockPerRun { get; set; }
    public bool showDebugInfo { get; set; }
    public string SerialNumber { get; set; }
    public int Version { get; set; }
}
