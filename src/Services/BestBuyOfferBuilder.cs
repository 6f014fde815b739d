using System.Globalization;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using MelveVo.Plugin.Marketplace.BestBuy.Api;
using MelveVo.Plugin.Marketplace.BestBuy.Domain;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Directory;
using Nop.Services.Catalog;
using Nop.Services.Directory;

namespace MelveVo.Plugin.Marketplace.BestBuy.Services;

/// <summary>
/// Builds BestBuy offers from nopCommerce products and computes diff hashes
/// </summary>
public class BestBuyOfferBuilder
{
    protected readonly ICurrencyService _currencyService;
    protected readonly IProductAttributeParser _productAttributeParser;
    protected readonly IProductService _productService;

    public BestBuyOfferBuilder(
        ICurrencyService currencyService,
        IProductAttributeParser productAttributeParser,
        IProductService productService)
    {
        _currencyService = currencyService;
        _productAttributeParser = productAttributeParser;
        _productService = productService;
    }

    #region Utilities

    protected static string GetProductKeyValue(ProductKey productKey, Product product)
    {
        var value = productKey switch
        {
            ProductKey.Id => product.Id.ToString(CultureInfo.InvariantCulture),
            ProductKey.Gtin => product.Gtin,
            ProductKey.ManufacturerPartNumber => product.ManufacturerPartNumber,
            _ => product.Sku
        };

        return value?.Trim() ?? string.Empty;
    }

    protected static string GetCombinationKeyValue(ProductKey productKey, ProductAttributeCombination combination)
    {
        var value = productKey switch
        {
            ProductKey.Gtin => combination.Gtin,
            ProductKey.ManufacturerPartNumber => combination.ManufacturerPartNumber,
            ProductKey.Sku => combination.Sku,
            _ => null
        };

        return value?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Normalize a GTIN for BestBuy: digits only, no dashes or spaces; returns null when invalid
    /// </summary>
    public static string NormalizeGtin(string gtin)
    {
        if (string.IsNullOrWhiteSpace(gtin))
            return null;

        var digits = new string(gtin.Where(character => !char.IsWhiteSpace(character) && character != '-').ToArray());
        if (digits.Length == 0 || !digits.All(char.IsAsciiDigit))
            return null;

        if (digits.Length != 8 && digits.Length != 12 && digits.Length != 13 && digits.Length != 14)
            return null;

        return digits;
    }

    /// <summary>
    /// Indicate whether two GTINs identify the same product once leading zeros are ignored
    /// </summary>
    public static bool IsSameIdentifier(string first, string second)
    {
        if (string.IsNullOrWhiteSpace(first) || string.IsNullOrWhiteSpace(second))
            return false;

        return string.Equals(first.Trim().TrimStart('0'), second.Trim().TrimStart('0'), StringComparison.InvariantCultureIgnoreCase);
    }

    /// <summary>
    /// Get the forms under which BestBuy may store a GTIN
    /// </summary>
    public static IList<string> GetGtinCandidates(string gtin)
    {
        var candidates = new List<string>();
        if (string.IsNullOrWhiteSpace(gtin))
            return candidates;

        gtin = gtin.Trim();
        candidates.Add(gtin);

        var digits = gtin.TrimStart('0');
        if (digits.Length == 0 || !digits.All(char.IsAsciiDigit))
            return candidates;

        foreach (var length in new[] { 8, 12, 13, 14 })
        {
            if (digits.Length <= length)
                candidates.Add(digits.PadLeft(length, '0'));
        }

        return candidates.Distinct().ToList();
    }

    /// <summary>
    /// Get the long description sent with every offer
    /// </summary>
    public static string GetDescription(BestBuyAccount account)
    {
        return string.IsNullOrWhiteSpace(account.OfferDescription)
            ? null
            : CommonHelper.EnsureMaximumLength(account.OfferDescription.Trim(), BestBuyDefaults.MaxDescriptionLength);
    }

    /// <summary>
    /// Get the product ID type sent with every offer
    /// </summary>
    public static string GetProductIdType(BestBuyAccount account)
    {
        return string.IsNullOrWhiteSpace(account.ProductIdType)
            ? BestBuyDefaults.DefaultProductIdType
            : account.ProductIdType.Trim();
    }

    /// <summary>
    /// Create an offer line from already calculated values
    /// </summary>
    public static OfferImportLine BuildOffer(BestBuyAccount account, BestBuyOffer offer, decimal? price,
        int? quantity, string updateDelete = null)
    {
        return new OfferImportLine
        {
            ShopSku = offer.Reference,
            ProductId = offer.Gtin,
            ProductIdType = GetProductIdType(account),
            StateCode = string.IsNullOrWhiteSpace(account.OfferStateCode) ? BestBuyDefaults.DefaultOfferStateCode : account.OfferStateCode.Trim(),
            Price = price,
            Quantity = quantity.HasValue ? Math.Max(0, quantity.Value) : null,
            LeadtimeToShip = account.LeadTimeToShip,
            LogisticClass = string.IsNullOrWhiteSpace(account.LogisticClass) ? null : account.LogisticClass.Trim(),
            Description = GetDescription(account),
            ProductTaxCode = string.IsNullOrWhiteSpace(account.ProductTaxCode) ? null : account.ProductTaxCode.Trim(),
            UpdateDelete = updateDelete ?? BestBuyDefaults.UpdateDeleteUpdate
        };
    }

    /// <summary>
    /// Compute the hash of the data pushed to BestBuy for an offer
    /// </summary>
    public static string ComputeDataHash(BestBuyAccount account, BestBuyOffer offer)
    {
        var data = JsonConvert.SerializeObject(BuildOffer(account, offer, null, null), BestBuyHttpClient.SerializerSettings);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(data)));
    }

    #endregion

    #region Offer fields

    /// <summary>
    /// Get the GTIN for the product (or combination)
    /// </summary>
    public virtual string GetGtin(Product product, ProductAttributeCombination combination = null)
    {
        if (combination is null)
            return NormalizeGtin(product?.Gtin);

        return NormalizeGtin(combination.Gtin);
    }

    /// <summary>
    /// Get the product key of a product
    /// </summary>
    public virtual string GetProductKey(BestBuyAccount account, Product product)
    {
        return GetProductKeyValue(account.ProductKey, product);
    }

    /// <summary>
    /// Get the unique offer reference for the product (or combination)
    /// </summary>
    public virtual string GetReference(BestBuyAccount account, Product product, ProductAttributeCombination combination = null)
    {
        var prefix = account.ReferencePrefix?.Trim() ?? string.Empty;
        string suffix;

        if (combination is null)
        {
            var key = GetProductKeyValue(account.ProductKey, product);
            suffix = string.IsNullOrEmpty(key) ? string.Empty : prefix + key;
        }
        else
        {
            var key = GetCombinationKeyValue(account.ProductKey, combination);
            if (!string.IsNullOrEmpty(key))
            {
                suffix = prefix + key;
            }
            else
            {
                //fall back to the product key and the combination ID
                var parentKey = GetProductKeyValue(account.ProductKey, product);
                suffix = string.IsNullOrEmpty(parentKey) ? string.Empty : $"{prefix}{parentKey}-{combination.Id}";
            }
        }

        return CommonHelper.EnsureMaximumLength(suffix, BestBuyDefaults.MaxReferenceLength);
    }

    /// <summary>
    /// Get the currency used to push prices
    /// </summary>
    public virtual async Task<Currency> GetCurrencyAsync(BestBuyAccount account)
    {
        return await _currencyService.GetCurrencyByCodeAsync(BestBuyManager.GetCurrencyCode(account));
    }

    /// <summary>
    /// Indicate whether the product is published and can be bought
    /// </summary>
    public virtual bool IsAvailable(Product product)
    {
        if (product is null || product.Deleted || !product.Published || product.DisableBuyButton)
            return false;

        var now = DateTime.UtcNow;
        if (product.AvailableStartDateTimeUtc.HasValue && product.AvailableStartDateTimeUtc.Value > now)
            return false;

        return !product.AvailableEndDateTimeUtc.HasValue || product.AvailableEndDateTimeUtc.Value >= now;
    }

    /// <summary>
    /// Get the price (including the markup, converted to the BestBuy account currency) and a reason of failure
    /// </summary>
    public virtual async Task<(decimal? Price, string Error)> GetPriceAsync(BestBuyAccount account, Currency currency, Product product, ProductAttributeCombination combination)
    {
        if (currency is null)
            return (null, $"The currency '{BestBuyManager.GetCurrencyCode(account)}' is not available on the store");

        if (product is null)
            return (null, "The product is unknown");

        var price = product.Price;

        if (combination is not null)
        {
            if (combination.OverriddenPrice.HasValue)
            {
                price = combination.OverriddenPrice.Value;
            }
            else if (!string.IsNullOrEmpty(combination.AttributesXml))
            {
                var values = await _productAttributeParser.ParseProductAttributeValuesAsync(combination.AttributesXml);
                foreach (var value in values)
                    price += value.PriceAdjustmentUsePercentage ? product.Price * value.PriceAdjustment / 100 : value.PriceAdjustment;
            }
        }

        //apply the working margin
        price *= 1 + (account.PriceMarkupPercent / 100);

        //convert from the primary store currency to the account currency
        price = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(price, currency);
        price = Math.Round(price, 2, MidpointRounding.AwayFromZero);

        if (price <= 0)
            return (null, string.Format(CultureInfo.InvariantCulture, "The price is not set (the computed value is {0} {1})", price, currency.CurrencyCode));

        return (price, null);
    }

    /// <summary>
    /// Get the quantity to put on the marketplace
    /// </summary>
    public virtual async Task<int> GetStockAsync(BestBuyAccount account, Product product, ProductAttributeCombination combination, bool isCombinationRow)
    {
        if (!IsAvailable(product) || (isCombinationRow && combination is null))
            return 0;

        var stock = product.ManageInventoryMethod switch
        {
            ManageInventoryMethod.ManageStock => await _productService.GetTotalStockQuantityAsync(product),
            ManageInventoryMethod.ManageStockByAttributes => combination?.StockQuantity ?? 0,
            _ => account.DefaultStock
        };

        stock -= Math.Max(0, account.StockReserve);

        if (account.MaxStock > 0)
            stock = Math.Min(stock, account.MaxStock);

        return Math.Max(0, stock);
    }

    /// <summary>
    /// Get the stock currently recorded on the store, without applying the offer settings
    /// </summary>
    public virtual async Task<int?> GetAvailableStockAsync(Product product, ProductAttributeCombination combination)
    {
        return product.ManageInventoryMethod switch
        {
            ManageInventoryMethod.ManageStock => await _productService.GetTotalStockQuantityAsync(product),
            ManageInventoryMethod.ManageStockByAttributes => combination?.StockQuantity,
            _ => null
        };
    }

    #endregion
}
