/*
 * Shared helpers for the Best Buy marketplace manager: a debug log gated by a setting, private
 * order notes, a license check, account filtering, retry delay lookup, parsing of line-based code
 * lists and carrier mappings, and product eligibility checks. The offer-row methods keep at most
 * one BestBuyOffer per account, product and combination, and refuse a GTIN or reference already
 * held by a different row in the same account. A row with combination 0, no Best Buy offer id and
 * a GTIN starting with the skipped-marker prefix records why a product was skipped;
 * SaveSkippedProductMarkerAsync and DeleteSkippedProductMarkerAsync create and remove it. On
 * requeue, what changes depends on whether the offer is already on Best Buy.
 */
using FluentValidation.Results;
using MelveVo.Plugin.Marketplace.BestBuy.Domain;
using MelveVo.Plugin.Marketplace.BestBuy.Logger;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Seo;
using Nop.Core.Domain.Tax;
using Nop.Core.Events;
using Nop.Data;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Catalog;
using Nop.Services.Security;
using Nop.Services.Shipping;
using Nop.Services.Stores;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;

namespace MelveVo.Plugin.Marketplace.BestBuy.Services;

public partial class BestBuyManager
{
    #region Fields

    protected readonly AddressSettings _addressSettings;
    protected readonly CurrencySettings _currencySettings;
    protected readonly CustomerSettings _customerSettings;
    protected readonly ZENDATRALogger _zendatraLogger;
    protected readonly IAddressService _addressService;
    protected readonly ICountryService _countryService;
    protected readonly ICurrencyService _currencyService;
    protected readonly ICustomerService _customerService;
    protected readonly ICustomNumberFormatter _customNumberFormatter;
    protected readonly IEncryptionService _encryptionService;
    protected readonly IEventPublisher _eventPublisher;
    protected readonly IGenericAttributeService _genericAttributeService;
    protected readonly ILanguageService _languageService;
    protected readonly ILocalizationService _localizationService;
    protected readonly ILogger _logger;
    protected readonly IOrderProcessingService _orderProcessingService;
    protected readonly IOrderService _orderService;
    protected readonly IProductAttributeFormatter _productAttributeFormatter;
    protected readonly IProductAttributeService _productAttributeService;
    protected readonly IProductService _productService;
    protected readonly IRepository<Product> _productRepository;
    protected readonly IRepository<ProductAttributeCombination> _productAttributeCombinationRepository;
    protected readonly ISettingService _settingService;
    protected readonly IShipmentService _shipmentService;
    protected readonly IStateProvinceService _stateProvinceService;
    protected readonly IStoreMappingService _storeMappingService;
    protected readonly IStoreService _storeService;
    protected readonly TaxSettings _taxSettings;
    protected readonly BestBuyAccountService _accountService;
    protected readonly BestBuyHttpClient _bestBuyHttpClient;
    protected readonly BestBuyLogService _logService;
    protected readonly BestBuyOfferBuilder _offerBuilder;
    protected readonly BestBuyOfferService _offerService;
    protected readonly BestBuyOrderService _bestBuyOrderService;
    /// <summary>
    /// Supplies the license status and license message read by CheckLicenseAsync.
    /// </summary>
    protected readonly TestDataPlugin _vsn;

    #endregion

    #region Ctor

    /// <summary>
    /// Each parameter is stored unchanged in its matching field; no other work is done here.
    /// </summary>
    public BestBuyManager(AddressSettings addressSettings,
        CurrencySettings currencySettings,
        CustomerSettings customerSettings,
        ZENDATRALogger zendatraLogger,
        IAddressService addressService,
        ICountryService countryService,
        ICurrencyService currencyService,
        ICustomerService customerService,
        ICustomNumberFormatter customNumberFormatter,
        IEncryptionService encryptionService,
        IEventPublisher eventPublisher,
        IGenericAttributeService genericAttributeService,
        ILanguageService languageService,
        ILocalizationService localizationService,
        ILogger logger,
        IOrderProcessingService orderProcessingService,
        IOrderService orderService,
        IProductAttributeFormatter productAttributeFormatter,
        IProductAttributeService productAttributeService,
        IProductService productService,
        IRepository<Product> productRepository,
        IRepository<ProductAttributeCombination> productAttributeCombinationRepository,
        ISettingService settingService,
        IShipmentService shipmentService,
        IStateProvinceService stateProvinceService,
        IStoreMappingService storeMappingService,
        IStoreService storeService,
        TaxSettings taxSettings,
        BestBuyAccountService accountService,
        BestBuyHttpClient bestBuyHttpClient,
        BestBuyLogService logService,
        BestBuyOfferBuilder offerBuilder,
        BestBuyOfferService offerService,
        BestBuyOrderService bestBuyOrderService,
        TestDataPlugin vsn)
    {
        _addressSettings = addressSettings;
        _currencySettings = currencySettings;
        _customerSettings = customerSettings;
        _zendatraLogger = zendatraLogger;
        _addressService = addressService;
        _countryService = countryService;
        _currencyService = currencyService;
        _customerService = customerService;
        _customNumberFormatter = customNumberFormatter;
        _encryptionService = encryptionService;
        _eventPublisher = eventPublisher;
        _genericAttributeService = genericAttributeService;
        _languageService = languageService;
        _localizationService = localizationService;
        _logger = logger;
        _orderProcessingService = orderProcessingService;
        _orderService = orderService;
        _productAttributeFormatter = productAttributeFormatter;
        _productAttributeService = productAttributeService;
        _productService = productService;
        _productRepository = productRepository;
        _productAttributeCombinationRepository = productAttributeCombinationRepository;
        _settingService = settingService;
        _shipmentService = shipmentService;
        _stateProvinceService = stateProvinceService;
        _storeMappingService = storeMappingService;
        _storeService = storeService;
        _taxSettings = taxSettings;
        _accountService = accountService;
        _bestBuyHttpClient = bestBuyHttpClient;
        _logService = logService;
        _offerBuilder = offerBuilder;
        _offerService = offerService;
        _bestBuyOrderService = bestBuyOrderService;
        _vsn = vsn;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Settings are loaded on each call, so the message is written only while showDebugInfo is on
    /// at the time of the call; otherwise it is dropped.
    /// </summary>
    protected async Task LogMessageAsync(string message)
    {
        if ((await LoadSettingsAsync()).showDebugInfo)
            await _zendatraLogger.LogMessageAsync(message);
    }

    protected async Task AddOrderNoteAsync(int orderId, string note)
    {
        // Zero or negative ids are ignored without error, so no note is inserted with an invalid
        // order reference.
        if (orderId <= 0)
            return;

        // The fixed prefix marks the note as coming from the marketplace, and the note is hidden
        // from the customer.
        await _orderService.InsertOrderNoteAsync(new OrderNote
        {
            OrderId = orderId,
            Note = $"Best Buy Marketplace: {note}",
            DisplayToCustomer = false,
            CreatedOnUtc = DateTime.UtcNow
        });
    }

    /// <summary>
    /// Returns null when the license is usable, the license message when it is expired or
    /// trial-expired, and the exception message if the check throws, so a non-null result is always
    /// text to report.
    /// </summary>
    protected async Task<string> CheckLicenseAsync()
    {
        try
        {
            var licenseStatus = await _vsn.GetLicenseStatusAsync();
            if (licenseStatus is LicenseStatus.Expired or LicenseStatus.TrialExpired)
                return await _vsn.GetMessageAboutLicenceAsync();

            return null;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    /// <summary>
    /// Starts from GetAllAccountsAsync(true). A null or non-positive accountId applies no id
    /// filter, because the lifted comparison with null is false; e.g. 0 keeps all accounts and 5
    /// keeps only Id 5. A null predicate also keeps all.
    /// </summary>
    protected async Task<IList<BestBuyAccount>> GetActiveAccountsAsync(int? accountId = null, Func<BestBuyAccount, bool> predicate = null)
    {
        return (await _accountService.GetAllAccountsAsync(true))
            .Where(account => !(accountId > 0) || account.Id == accountId.Value)
            .Where(account => predicate == null || predicate(account))
            .ToList();
    }

    /// <summary>
    /// Attempts are clamped into 1 to the table length, so 0 or a negative count uses the first
    /// delay and any count past the table reuses the last; e.g. with four delays, attempts 7 gives
    /// index 3.
    /// </summary>
    protected static TimeSpan GetRetryDelay(int attempts)
    {
        return BestBuyDefaults.RetryDelays[Math.Clamp(attempts, 1, BestBuyDefaults.RetryDelays.Length) - 1];
    }

    /// <summary>
    /// Each line yields the trimmed text before its first '|', so "UPS | United Parcel" gives
    /// "UPS"; blank lines and empty codes are dropped, and null text gives an empty list.
    /// </summary>
    public static IList<string> GetListCodes(string text)
    {
        return (text ?? string.Empty).Split(BestBuyDefaults.LineSeparators, StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.Split("|", 2, StringSplitOptions.None)[0].Trim())
            .Where(code => !string.IsNullOrEmpty(code))
            .ToList();
    }

    /// <summary>
    /// A null account falls back to the Canada marketplace.
    /// </summary>
    public static string GetMarketplaceName(BestBuyAccount account)
    {
        return BestBuyDefaults.GetMarketplace(account?.Marketplace ?? BestBuyMarketplace.Canada).CountryName;
    }

    /// <summary>
    /// An explicit code is trimmed and upper-cased, e.g. " cad " gives "CAD"; otherwise the
    /// marketplace default is used, with Canada for a null account.
    /// </summary>
    public static string GetCurrencyCode(BestBuyAccount account)
    {
        return !string.IsNullOrWhiteSpace(account?.CurrencyCode)
            ? account.CurrencyCode.Trim().ToUpperInvariant()
            : BestBuyDefaults.GetMarketplace(account?.Marketplace ?? BestBuyMarketplace.Canada).CurrencyCode;
    }

    /// <summary>
    /// CarrierMapping lines take the form "match=carrier". The first line whose match text occurs,
    /// ignoring case, in the order's shipping rate computation method system name or shipping
    /// method wins, so line order sets priority; e.g. "UPS=UPS-CA" maps the method "UPS Ground" to
    /// "UPS-CA". Without a match, the account's default carrier is used, then
    /// BestBuyDefaults.DefaultCarrierCode.
    /// </summary>
    public static string GetCarrier(BestBuyAccount account, Order order)
    {
        foreach (var line in (account.CarrierMapping ?? string.Empty).Split(BestBuyDefaults.LineSeparators, StringSplitOptions.RemoveEmptyEntries))
        {
            // Splitting into at most two parts keeps any further '=' inside the carrier value;
            // lines without '=' or with an empty side are skipped.
            var parts = line.Split('=', 2);
            if (parts.Length != 2)
                continue;

            var match = parts[0].Trim();
            var carrier = parts[1].Trim();
            if (string.IsNullOrEmpty(match) || string.IsNullOrEmpty(carrier))
                continue;

            // A null order, or null shipping fields, match nothing, so the method falls through to
            // the defaults.
            var matched = order?.ShippingRateComputationMethodSystemName?.Contains(match, StringComparison.InvariantCultureIgnoreCase) == true
                || order?.ShippingMethod?.Contains(match, StringComparison.InvariantCultureIgnoreCase) == true;

            if (matched)
                return carrier;
        }

        return !string.IsNullOrWhiteSpace(account.DefaultCarrierCode)
            ? account.DefaultCarrierCode.Trim()
            : BestBuyDefaults.DefaultCarrierCode;
    }

    /// <summary>
    /// Returns the CarrierCodes entry equal to the trimmed carrier ignoring case, in the casing it
    /// has in the list; null when the carrier is blank or not listed.
    /// </summary>
    public static string GetRegisteredCarrierCode(BestBuyAccount account, string carrier)
    {
        if (string.IsNullOrWhiteSpace(carrier))
            return null;

        return GetListCodes(account.CarrierCodes)
            .FirstOrDefault(code => string.Equals(code, carrier.Trim(), StringComparison.InvariantCultureIgnoreCase));
    }

    /// <summary>
    /// Store id 0 loads the settings shared by all stores.
    /// </summary>
    public virtual async Task<BestBuyMarketplaceSettings> LoadSettingsAsync()
    {
        return await _settingService.LoadSettingAsync<BestBuyMarketplaceSettings>(0);
    }

    /// <summary>
    /// A retention of zero or less turns cleanup off; otherwise records older than now minus that
    /// many days are removed, e.g. 30 keeps the last 30 days.
    /// </summary>
    public virtual async Task DeleteOldLogRecordsAsync()
    {
        var settings = await LoadSettingsAsync();
        if (settings.LogRetentionDays <= 0)
            return;

        await _logService.DeleteOlderThanAsync(DateTime.UtcNow.AddDays(-settings.LogRetentionDays));
    }

    /// <summary>
    /// Splits a reference that ends in a dash and digits into a base key and a combination id; the
    /// greedy base makes the last dash the split point, e.g. "ABC-12-7" gives base "ABC-12" and id
    /// "7".
    /// </summary>
    [GeneratedRegex("^(?<baseKey>.+)-(?<combinationId>[0-9]+)$")]
    private static partial Regex ReferenceSuffixRegex();

    /// <summary>
    /// Checks run in a fixed order and the first failure is returned, so a deleted product reports
    /// only that; null means eligible. Unlike IsStorefrontAvailableAsync, this also requires a
    /// simple product and always checks the mapping to the account's store.
    /// </summary>
    protected virtual async Task<string> GetIneligibilityReasonAsync(BestBuyAccount account, Product product)
    {
        if (product == null || product.Deleted)
            return "Product no longer exists.";

        if (product.ProductType != ProductType.SimpleProduct)
            return "Only simple products are supported. Please remove this product from Best Buy sales channel.";

        if (!product.Published)
            return "Product is not published.";

        if (!product.VisibleIndividually)
            return "Product is not visible individually.";

        if (!await _storeMappingService.AuthorizeAsync(product, account.StoreId))
            return "Product is not mapped to the sales channel store.";

        return null;
    }

    /// <summary>
    /// Gets a value indicating whether the product can be sold on the storefront (of the store, when one is given)
    /// </summary>
    protected virtual async Task<bool> IsStorefrontAvailableAsync(Product product, int? storeId)
    {
        if (product == null || product.Deleted || !product.Published || !product.VisibleIndividually)
            return false;

        // A null or non-positive storeId skips the store mapping check, so only the product flags
        // decide.
        return !(storeId > 0) || await _storeMappingService.AuthorizeAsync(product, storeId.Value);
    }

    /// <summary>
    /// Gets a value indicating whether the order line is not imported as an order item
    /// </summary>
    protected static bool IsSundryLineItemType(Api.OrderLine line)
    {
        // A line counts as sundry unless its state is an imported one and its quantity is
        // positive; a null quantity counts as zero, and a null line is never sundry.
        return line != null && !(IsImportedLineState(line.OrderLineState) && (line.Quantity ?? 0) > 0);
    }

    private const string NotAvailable = "n/a";

    protected static string GetOfferText(BestBuyOffer offer)
    {
        // Used in the duplicate GTIN and reference errors of SaveOfferRowAsync.
        return $"Product \"{offer.Gtin}\" (reference \"{offer.Reference}\") ";
    }

    protected static bool IsSkippedProductMarker(BestBuyOffer offer)
    {
        // A null offer gives false; a marker has no Best Buy offer id, and its GTIN carries the
        // marker prefix in any casing.
        return offer is { BestBuyOfferId: null }
            && offer.Gtin?.StartsWith(BestBuyDefaults.SkippedProductMarkerPrefix, StringComparison.InvariantCultureIgnoreCase) == true;
    }

    protected static bool IsOfferedOnBestBuy(BestBuyOffer offer)
    {
        // Submitted, Active or Inactive status, or any recorded ImportId, counts as already on
        // Best Buy; SaveOfferRowAsync then keeps the existing GTIN.
        return offer.Status is BestBuyOfferStatus.Submitted or BestBuyOfferStatus.Active or BestBuyOfferStatus.Inactive
            || offer.ImportId.HasValue;
    }

    protected virtual async Task SaveSkippedProductMarkerAsync(BestBuyAccount account, Product product, IList<string> errors)
    {
        // The marker, the prefix followed by the product id, is stored as both GTIN and reference,
        // so the uniqueness lookups in SaveOfferRowAsync also find it.
        var marker = $"{BestBuyDefaults.SkippedProductMarkerPrefix}{product.Id}";
        // Nothing is written when the product already has a combination-0 row, whether a real
        // offer or an earlier marker, or when the marker is already taken as a GTIN or reference,
        // so repeated runs add no duplicate.
        if (await _offerService.GetOfferAsync(account.Id, product.Id, 0) != null
            || await _offerService.GetOfferByGtinAsync(account.Id, marker) != null
            || await _offerService.GetOfferByReferenceAsync(account.Id, marker) != null)
            return;

        var utcNow = DateTime.UtcNow;
        // LastError joins the errors with "; " and adds a period, then is cut to 4000 characters;
        // e.g. ["No price", "No stock"] gives "No price; No stock.".
        await _offerService.InsertOfferAsync(new BestBuyOffer
        {
            AccountId = account.Id,
            ProductId = product.Id,
            CombinationId = 0,
            Gtin = marker,
            Reference = marker,
            Status = BestBuyOfferStatus.Skipped,
            LastError = CommonHelper.EnsureMaximumLength(string.Join("; ", errors) + ".", 4000),
            CreatedOnUtc = utcNow,
            UpdatedOnUtc = utcNow
        });
    }

    protected virtual async Task DeleteSkippedProductMarkerAsync(BestBuyAccount account, int productId)
    {
        // Removes the combination-0 row only when it is a marker; a real offer in that slot is
        // kept.
        var offer = await _offerService.GetOfferAsync(account.Id, productId, 0);
        if (IsSkippedProductMarker(offer))
            await _offerService.DeleteOfferAsync(offer);
    }

    /// <summary>
    /// Returns the saved row with a null error, or a null row with an error text, never both. A new
    /// row starts Pending only after its GTIN and reference are found unused in the account.
    /// </summary>
    protected virtual async Task<(BestBuyOffer Offer, string Error)> SaveOfferRowAsync(BestBuyAccount account, int productId, int combinationId, string gtin, string reference, bool requeue)
    {
        var utcNow = DateTime.UtcNow;
        var offer = await _offerService.GetOfferAsync(account.Id, productId, combinationId);
        if (offer == null)
        {
            var gtinOnAnotherOffer = await _offerService.GetOfferByGtinAsync(account.Id, gtin);
            if (gtinOnAnotherOffer != null)
                return (null, $"Identifier \"{gtin}\" is already used by another product: {GetOfferText(gtinOnAnotherOffer)}");

            var referenceOnAnotherOffer = await _offerService.GetOfferByReferenceAsync(account.Id, reference);
            if (referenceOnAnotherOffer != null)
                return (null, $"Reference \"{reference}\" is already used by another product: {GetOfferText(referenceOnAnotherOffer)}");

            offer = new BestBuyOffer
            {
                AccountId = account.Id,
                ProductId = productId,
                CombinationId = combinationId,
                Gtin = gtin,
                Reference = reference,
                Status = BestBuyOfferStatus.Pending,
                CreatedOnUtc = utcNow,
                UpdatedOnUtc = utcNow
            };
            await _offerService.InsertOfferAsync(offer);
            return (offer, null);
        }

        var changed = false;
        // The GTIN is replaced only while the offer is not on Best Buy and the new value differs
        // ignoring case, and the stored SKU and title are then cleared. The reference of an
        // existing row is never changed here.
        if (!IsOfferedOnBestBuy(offer) && !string.Equals(offer.Gtin, gtin, StringComparison.InvariantCultureIgnoreCase))
        {
            var gtinOnAnotherOffer = await _offerService.GetOfferByGtinAsync(account.Id, gtin);
            // A match on this same row is not a conflict; only a different row's id blocks the
            // change.
            if (gtinOnAnotherOffer != null && gtinOnAnotherOffer.Id != offer.Id)
                return (null, $"Identifier \"{gtin}\" is already used by another product: {GetOfferText(gtinOnAnotherOffer)}");
            offer.Gtin = gtin;
            offer.ProductSku = null;
            offer.ProductTitle = null;
            changed = true;
        }

        // For an Active or Inactive offer, requeue keeps the status and clears only the data hash
        // and the submission time.
        if (requeue && offer.Status is BestBuyOfferStatus.Active or BestBuyOfferStatus.Inactive)
        {
            offer.DataHash = null;
            offer.SubmittedOnUtc = null;
            changed = true;
        }
        else if (requeue && offer.Status != BestBuyOfferStatus.Submitted)
        {
            // Skipped rows also lose their stored SKU and title.
            if (offer.Status == BestBuyOfferStatus.Skipped)
            {
                offer.ProductSku = null;
                offer.ProductTitle = null;
            }

            offer.Status = BestBuyOfferStatus.Pending;
            offer.Attempts = 0;
            offer.NextAttemptOnUtc = null;
            offer.LastError = null;
            changed = true;
        }

        // The row is written only when a field changed, so a requeue that changes nothing causes
        // no update.
        if (changed)
            await _offerService.UpdateOfferAsync(offer);

        return (offer, null);
    }

    #endregion
}
