/*
 * Holds locale resource keys for the offer state messages as static properties. Each getter
 * returns a fixed key under Plugins.MelveVo.BestBuy.Offer. The dotted suffixes (Got, Exception,
 * OfferId, ProductSku, Active, Inactive) name sub-parts of the StateRefreshFailed and
 * StateWasChanged messages. Because the properties are expression-bodied, every access returns the
 * same literal.
 */
namespace MelveVo.Plugin.Marketplace.BestBuy.Domain.Localization;

/// <summary>
/// Represents the locale resource keys of the offer status messages
/// </summary>
public static class BestBuyLocalizationDefaults
{
    public static string OfferStateRefreshFailed => "Plugins.MelveVo.BestBuy.Offer.StateRefreshFailed";
    public static string OfferStateRefreshFailedGot => "Plugins.MelveVo.BestBuy.Offer.StateRefreshFailed.Got";
    public static string OfferStateRefreshFailedException => "Plugins.MelveVo.BestBuy.Offer.StateRefreshFailed.Exception";
    public static string OfferStateWasChanged => "Plugins.MelveVo.BestBuy.Offer.StateWasChanged";
    public static string OfferStateWasChangedOfferId => "Plugins.MelveVo.BestBuy.Offer.StateWasChanged.OfferId";
    public static string OfferStateWasChangedProductSku => "Plugins.MelveVo.BestBuy.Offer.StateWasChanged.ProductSku";
    public static string OfferStateWasChangedActive => "Plugins.MelveVo.BestBuy.Offer.StateWasChanged.Active";
    public static string OfferStateWasChangedInactive => "Plugins.MelveVo.BestBuy.Offer.StateWasChanged.Inactive";
    public static string OfferNotCreated => "Plugins.MelveVo.BestBuy.Offer.NotCreated";
    public static string OfferStateUnexpectedlyChanged => "Plugins.MelveVo.BestBuy.Offer.StateUnexpectedlyChanged";
}
