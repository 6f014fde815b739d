/*
 * Turns marketplace order data into nopCommerce objects and keeps the local order tracking record
 * in step. PrepareAddressAsync maps a marketplace address to an Address, resolving country and
 * state with fallbacks, and GetOrderLanguageAsync picks a store language from the order locale.
 * FindOrderLineProductAsync resolves an order line to a product through offers, a reference lookup
 * and a prefixed SKU. When nothing matches, it falls back according to the account's unknown
 * product behaviour and may insert an unpublished product. SaveOrderRecordAsync and ApplyOrderInfo
 * write the tracking record, and ApplyOrderInfo keeps stored values wherever the marketplace sent
 * null.
 */
using MelveVo.Plugin.Marketplace.BestBuy.Api;
using MelveVo.Plugin.Marketplace.BestBuy.Domain;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Localization;
using Nop.Services.Directory;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Marketplace.BestBuy.Services;

public partial class BestBuyManager
{
    #region Utilities

    /// <summary>
    /// Country lookup runs in this order: ISO code by length, then a case-insensitive name match
    /// among all countries including hidden ones, then the marketplace's default country. For
    /// example, "DEU" uses the three-letter lookup, "DE" the two-letter one, and "D" neither.
    /// CountryNotFound is set before the default is applied, so it stays true when the order's own
    /// data matched nothing even though an address is still built.
    /// </summary>
    protected virtual async Task<(Address Address, bool CountryNotFound)> PrepareAddressAsync(BestBuyAccount account,
        OrderAddress details, string email)
    {
        var countryCode = details?.CountryIsoCode?.Trim();
        var country = !string.IsNullOrEmpty(countryCode)
            ? countryCode.Length == 3
                ? await _countryService.GetCountryByThreeLetterIsoCodeAsync(countryCode)
                : countryCode.Length == 2
                    ? await _countryService.GetCountryByTwoLetterIsoCodeAsync(countryCode)
                    : null
            : null;

        var countryName = details?.Country?.Trim();
        if (country == null && !string.IsNullOrEmpty(countryName))
        {
            var countries = await _countryService.GetAllCountriesAsync(showHidden: true);
            country = countries.FirstOrDefault(item =>
                string.Equals(item.Name, countryName, StringComparison.InvariantCultureIgnoreCase));
        }

        var countryNotFound = country == null;
        country ??=
            await _countryService.GetCountryByTwoLetterIsoCodeAsync(BestBuyDefaults
                .GetMarketplace(account.Marketplace).CountryCode);

        // The state is matched within the resolved country, by abbreviation first and then by
        // case-insensitive name. With no match, StateProvinceId stays null rather than failing.
        int? stateProvinceId = null;
        if (country != null && !string.IsNullOrWhiteSpace(details?.State))
        {
            var stateValue = details.State.Trim();
            var stateProvince = await _stateProvinceService.GetStateProvinceByAbbreviationAsync(stateValue, country.Id)
                                ?? (await _stateProvinceService.GetStateProvincesByCountryIdAsync(country.Id, showHidden: true)).FirstOrDefault(item =>
                                    string.Equals(item.Name, stateValue, StringComparison.InvariantCultureIgnoreCase));
            stateProvinceId = stateProvince?.Id;
        }

        var address1 = details?.Street1?.Trim() ?? string.Empty;
        // The second street line and the additional info are joined with a space. When both are
        // null, the result is " ", which Trim turns into an empty string.
        var address2 = (details?.Street2?.Trim() + " " + details?.AdditionalInfo?.Trim()).Trim();
        // When the store does not use a second address line, its text is appended to the first
        // line so it is kept.
        if (!_addressSettings.StreetAddress2Enabled && !string.IsNullOrEmpty(address2))
        {
            address1 = (address1 + " " + address2).Trim();
            address2 = string.Empty;
        }

        // The secondary phone is used only when the primary one is blank.
        var phone = string.IsNullOrWhiteSpace(details?.Phone) ? details?.PhoneSecondary : details.Phone;
        return (new Address
        {
            FirstName = CommonHelper.EnsureMaximumLength(details?.Firstname?.Trim(), 400),
            LastName = CommonHelper.EnsureMaximumLength(details?.Lastname?.Trim(), 400),
            Email = email,
            Company = (details?.Company?.Trim() + " " + details?.Company2?.Trim()).Trim(),
            CountryId = country?.Id,
            StateProvinceId = stateProvinceId,
            City = details?.City?.Trim(),
            Address1 = address1,
            Address2 = address2,
            ZipPostalCode = details?.ZipCode?.Trim(),
            PhoneNumber = phone?.Trim(),
            CreatedOnUtc = DateTime.UtcNow
        }, countryNotFound);
    }

    /// <summary>
    /// Uses the store's languages, falling back to all languages, and throws only when none exist.
    /// Matching tries the exact culture, then the same language prefix, then the first language.
    /// For example, "fr_CA" becomes "fr-CA"; if only "fr-FR" exists, it matches through the prefix
    /// "fr", and with no French language the first one is returned.
    /// </summary>
    protected virtual async Task<Language> GetOrderLanguageAsync(int storeId, string locale)
    {
        var languages = await _languageService.GetAllLanguagesAsync(storeId: storeId);
        if (!languages.Any())
            languages = await _languageService.GetAllLanguagesAsync();
        if (!languages.Any())
            throw new NopException("No language is configured in this store.");

        if (string.IsNullOrWhiteSpace(locale))
            return languages.First();

        var code = locale.Trim().Replace('_', '-');
        var prefix = code.Split('-')[0];
        return languages.FirstOrDefault(language =>
                   string.Equals(language.LanguageCulture, code, StringComparison.InvariantCultureIgnoreCase))
               ?? languages.FirstOrDefault(language =>
                   !string.IsNullOrEmpty(language.LanguageCulture) &&
                   (language.LanguageCulture.Equals(prefix, StringComparison.InvariantCultureIgnoreCase) ||
                    language.LanguageCulture.StartsWith(prefix + "-", StringComparison.InvariantCultureIgnoreCase)))
               ?? languages.First();
    }

    /// <summary>
    /// Only a non-deleted simple product qualifies; null yields false.
    /// </summary>
    protected static bool IsValidOrderProduct(Product product)
    {
        return product is { Deleted: false, ProductType: ProductType.SimpleProduct };
    }

    /// <summary>
    /// Tries, in order: the offer found by offer SKU, the offer found by product SKU, a product
    /// found by the offer SKU reference, and a product whose SKU is the unknown-product prefix plus
    /// the product SKU. Returns (null, null) when all of them fail.
    /// </summary>
    protected virtual async Task<(Product Product, ProductAttributeCombination Combination)> FindKnownOrderLineProductAsync(
        BestBuyAccount account, OrderLine line)
    {
        var offer = await _offerService.GetOfferByReferenceAsync(account.Id, line.OfferSku);
        var (product, combination) = await ResolveLinkedProductAsync(offer);
        if (product != null)
            return (product, combination);

        offer = await _offerService.GetOfferByProductSkuAsync(account.Id, line.ProductSku);
        (product, combination) = await ResolveLinkedProductAsync(offer);
        if (product != null)
            return (product, combination);

        (product, combination) = await FindProductByReferenceAsync(account, line.OfferSku);
        if (IsValidOrderProduct(product))
            return (product, combination);

        if (!string.IsNullOrWhiteSpace(line.ProductSku))
        {
            var fallbackProduct = await _productService.GetProductBySkuAsync(
                BestBuyDefaults.UnknownProductSkuPrefix + line.ProductSku.Trim());
            if (IsValidOrderProduct(fallbackProduct))
                return (fallbackProduct, null);
        }

        return (null, null);
    }

    /// <summary>
    /// Used when no known product matches. UseOneVirtualProduct reuses or creates one shared
    /// product. SkipOrder returns nulls so the caller can skip the order. Any other behaviour
    /// inserts a dedicated unpublished product for the unknown SKU.
    /// </summary>
    protected virtual async Task<(Product Product, ProductAttributeCombination Combination)> FindOrderLineProductAsync(
        BestBuyAccount account, OrderLine line)
    {
        var (product, combination) = await FindKnownOrderLineProductAsync(account, line);
        if (product != null)
            return (product, combination);

        switch (account.UnknownProductBehaviour)
        {
            case UnknownProductBehaviour.UseOneVirtualProduct:
                {
                    var virtualProduct = await _productService.GetProductBySkuAsync(BestBuyDefaults.VirtualProductSku);
                    if (IsValidOrderProduct(virtualProduct))
                        return (virtualProduct, null);

                    // When no valid product carries the virtual SKU, one is inserted with a price
                    // of 0.
                    virtualProduct = CreateUnpublishedProduct(BestBuyDefaults.VirtualProductSku,
                        BestBuyDefaults.VirtualProductName, 0);
                    await _productService.InsertProductAsync(virtualProduct);
                    return (virtualProduct, null);
                }
            case UnknownProductBehaviour.SkipOrder:
                return (null, null);
        }

        // The SKU prefers the product SKU and falls back to the offer SKU. For example, a blank
        // title with product SKU "ABC" gives the name "Unknown Products ABC" and the SKU prefix
        // plus "ABC".
        var sku = string.IsNullOrWhiteSpace(line.ProductSku)
            ? line.OfferSku?.Trim()
            : line.ProductSku.Trim();
        var name = string.IsNullOrWhiteSpace(line.ProductTitle)
            ? ("Unknown Products " + sku).Trim()
            : line.ProductTitle.Trim();

        // The created product is priced at the line's unit price, or 0 when none is given. The SKU
        // carries the prefix checked in FindKnownOrderLineProductAsync.
        var knownProduct = CreateUnpublishedProduct(BestBuyDefaults.UnknownProductSkuPrefix + sku, name,
            line.PriceUnit ?? 0);
        await _productService.InsertProductAsync(knownProduct);
        await _logService.LogAsync(account, BestBuyLogType.OrderImport, BestBuyLogLevel.Warning, $"No mapping found: offerSku={line.OfferSku}, productSku={line.ProductSku}, productTitle={name}. Created product.", productId: knownProduct.Id, sku: line.OfferSku);
        return (knownProduct, null);
    }

    /// <summary>
    /// Builds an unsaved, unpublished simple product with stock management off and order quantities
    /// of 1 to 10000. SKU and name are cut to 400 characters.
    /// </summary>
    protected static Product CreateUnpublishedProduct(string sku, string name, decimal price)
    {
        var now = DateTime.UtcNow;
        return new Product
        {
            ProductType = ProductType.SimpleProduct,
            VisibleIndividually = true,
            Sku = CommonHelper.EnsureMaximumLength(sku, 400),
            Name = CommonHelper.EnsureMaximumLength(name, 400),
            Published = false,
            Price = price,
            OrderMinimumQuantity = 1,
            OrderMaximumQuantity = 10000,
            LowStockActivity = LowStockActivity.Nothing,
            ManageInventoryMethod = ManageInventoryMethod.DontManageStock,
            IsShipEnabled = true,
            CreatedOnUtc = now,
            UpdatedOnUtc = now
        };
    }

    /// <summary>
    /// Creates the record when none is passed. On every call it then overwrites store, linked order
    /// id, import status, shipment status and last error. Leaving out orderId or lastError
    /// therefore clears an existing link or error. Inserts or updates depending on whether the
    /// record was new.
    /// </summary>
    protected virtual async Task<BestBuyOrder> SaveOrderRecordAsync(BestBuyAccount account, BestBuyOrder record,
        ShopOrder info, BestBuyOrderImportStatus importStatus, int orderId = 0, BestBuyShipmentStatus shipmentStatus = BestBuyShipmentStatus.NotRequired,
        string lastError = null)
    {
        var now = DateTime.UtcNow;
        var isNew = record == null;
        record ??= new BestBuyOrder
        {
            AccountId = account.Id,
            BestBuyOrderId = CommonHelper.EnsureMaximumLength(info.OrderId.Trim(), 50),
            CreatedOnUtc = now
        };

        ApplyOrderInfo(record, info);
        record.StoreId = account.StoreId;
        record.OrderId = orderId;
        record.ImportStatus = importStatus;
        record.ShipmentStatus = shipmentStatus;
        record.LastError = CommonHelper.EnsureMaximumLength(lastError, 4000);
        record.UpdatedOnUtc = now;

        if (isNew)
            await _bestBuyOrderService.InsertAsync(record);
        else
            await _bestBuyOrderService.UpdateAsync(record);

        return record;
    }

    /// <summary>
    /// Copies marketplace fields onto the record without saving, trimming strings and cutting them
    /// to their column lengths. A null value keeps the stored one, so a partial payload does not
    /// erase known data. LastSeenOnUtc is stamped on every call.
    /// </summary>
    protected static void ApplyOrderInfo(BestBuyOrder record, ShopOrder info)
    {
        record.CommercialId = CommonHelper.EnsureMaximumLength(info.CommercialId?.Trim(), 50) ?? record.CommercialId;
        record.MiraklState = CommonHelper.EnsureMaximumLength(info.OrderState?.Trim(), 30) ?? record.MiraklState;
        record.OrderPlacedUtc = info.CreatedDate ?? record.OrderPlacedUtc;
        record.CustomerDebitedUtc = info.CustomerDebitedDate ?? record.CustomerDebitedUtc;
        record.ShippingDeadlineUtc = info.ShippingDeadline ?? record.ShippingDeadlineUtc;
        record.DeliveryLatestUtc = info.DeliveryDate?.Latest ?? record.DeliveryLatestUtc;
        record.ShippingTypeCode = CommonHelper.EnsureMaximumLength(info.ShippingTypeCode?.Trim(), 50) ??
                                  record.ShippingTypeCode;
        record.ShippingTypeLabel =
            CommonHelper.EnsureMaximumLength(info.ShippingTypeLabel?.Trim(), 100) ?? record.ShippingTypeLabel;
        record.ShippingZoneCode = CommonHelper.EnsureMaximumLength(info.ShippingZoneCode?.Trim(), 50) ??
                                  record.ShippingZoneCode;
        record.CurrencyCode = CommonHelper.EnsureMaximumLength(info.CurrencyIsoCode?.Trim(), 3) ?? record.CurrencyCode;
        record.TotalPrice = info.TotalPrice ?? record.TotalPrice;
        record.TotalCommission = info.TotalCommission ?? record.TotalCommission;
        record.CanCancel = info.CanCancel ?? record.CanCancel;
        record.HasIncident = info.HasIncident ?? record.HasIncident;
        record.LastSeenOnUtc = DateTime.UtcNow;
    }

    #endregion
}
