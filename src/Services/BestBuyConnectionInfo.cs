namespace MelveVo.Plugin.Marketplace.BestBuy.Services;

/// <summary>
/// Represents the connection info response from public endpoints.
/// </summary>
public class BestBuyConnectionInfo
{
    /// <summary>
    /// Gets or sets the marketplace.
    /// </summary>
    public string Marketplace { get; set; }

    /// <summary>
    /// Gets or sets the shop name.
    /// </summary>
    public string ShopName { get; set; }

    /// <summary>
    /// Gets or sets the shop ID.
    /// </summary>
    public string ShopId { get; set; }

    /// <summary>
    /// Gets or sets the currency code.
    /// </summary>
    public string CurrencyCode { get; set; }

    /// <summary>
    /// Gets or sets the offers count.
    /// </summary>
    public int OffersCount { get; set; }

    /// <summary>
    /// Gets or sets the carriers count.
    /// </summary>
    public int CarriersCount { get; set; }

    /// <summary>
    /// Gets or sets the logistic classes count.
    /// </summary>
    public int LogisticClassesCount { get; set; }
}
