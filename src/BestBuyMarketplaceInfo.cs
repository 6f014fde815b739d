/*
 * Describes one BestBuy marketplace with its country, currency, hosts and storefront domain, and
 * builds product and seller-portal order links, returning null when the SKU, host or order id is
 * blank.
 */
using MelveVo.Plugin.Marketplace.BestBuy.Domain;

namespace MelveVo.Plugin.Marketplace.BestBuy;

public record BestBuyMarketplaceInfo(
    BestBuyMarketplace Marketplace,
    string CountryCode,
    string CountryName,
    string CurrencyCode,
    string ProductionHost,
    string TestHost,
    string StorefrontDomain)
{
    public string DisplayName => CountryName + " (" + StorefrontDomain + ")";

    public string? GetProductUrl(string productSku)
    {
        if (string.IsNullOrWhiteSpace(productSku))
            return null;
        var encoded = Uri.EscapeDataString(productSku.Trim());
        // Only UnitedStates gets a search-page link; every other value uses the Canadian product
        // path, with the trimmed SKU escaped, so " AB 1" becomes "AB%201".
        return Marketplace == BestBuyMarketplace.UnitedStates
            ? "https://www.bestbuy.com/site/searchpage.jsp?st=" + encoded
            : "https://www.bestbuy.ca/en-ca/product/" + encoded;
    }

    public static string? GetPortalOrderUrl(string host, string orderId)
    {
        if (string.IsNullOrWhiteSpace(host) || string.IsNullOrWhiteSpace(orderId))
            return null;
        return host.TrimEnd('/') + "/mmp/shop/order/" + Uri.EscapeDataString(orderId.Trim());
    }
}
