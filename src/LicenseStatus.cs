namespace MelveVo.Plugin.Marketplace.BestBuy;

/// <summary>
/// Represents the state of the plugin licence
/// </summary>
public enum LicenseStatus
{
    Unknown = 0,
    Trial = 10,
    TrialExpired = 20,
    Active = 30,
    Expired = 40
}
