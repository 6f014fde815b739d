/*
 * Checks a Best Buy account against the marketplace API in a fixed order: version, shop account,
 * platform configuration, carriers, logistic classes, shipping types, offer states, then offer
 * count. Apart from the credential check, only the version and shop account calls can end the test
 * early. Every later failure becomes a warning or a message, and the test goes on. Shop details,
 * platform notes and the code lists read along the way are written to the account entity, which is
 * saved once before the offer count is requested. Collected warnings set the level of the final
 * log entry and are returned joined with the localized divider.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Marketplace.BestBuy.Api;
using MelveVo.Plugin.Marketplace.BestBuy.Domain;
using Nop.Core;
using Nop.Services.Configuration;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Marketplace.BestBuy.Services
{
    /// <summary>
    /// Represents Best Buy Marketplace manager
    /// </summary>
    public partial class BestBuyManager
    {
        /// <summary>
        /// Tests a Best Buy Marketplace account and reports connection progress
        /// </summary>
        /// <param name="account">Best Buy account</param>
        /// <returns>Connection info, error, and warning</returns>
        public async Task<(BestBuyConnectionInfo ConnectionInfo, string Error, string Warning)> TestConnectionAsync(BestBuyAccount account)
        {
            // A null account throws before anything else; the account entity is then changed in
            // place throughout the test.
            ArgumentNullException.ThrowIfNull(account);

            // Without credentials the test returns the localized connection error at once, before
            // any request and without logging.
            if (!BestBuyAccountService.HasCredentials(account))
                return (null, await _localizationService.GetResourceAsync("Plugins.MelveVo.BestBuy.Connection.Error"), null);

            // Marketplace label used in every message, suffixed with " [Dev]" for the test
            // environment.
            var marketplace = $"{GetMarketplaceName(account)}{(account.UseTestEnvironment ? " [Dev]" : string.Empty)}";
            // messages become the details of the final log entry; warnings are kept apart in
            // warningMessages.
            var messages = new List<string>();

            // A failed version call logs the error together with the base URL and returns no
            // connection info.
            var versionResponse = await _bestBuyHttpClient.GetVersionAsync(account);
            if (!versionResponse.IsSuccess)
            {
                var error = $"{marketplace} {await _localizationService.GetResourceAsync("Plugins.MelveVo.BestBuy.Connection.VersionError")} {BestBuyHttpClient.GetBaseUrl(account)}.{Environment.NewLine}{versionResponse.Error}";
                await _logService.LogAsync(account, BestBuyLogType.Connection, BestBuyLogLevel.Error, error, versionResponse.FormatDetails());
                return (null, error, null);
            }

            // The version line opens the details; a missing version prints as empty text.
            messages.Add($"{await _localizationService.GetResourceAsync("Plugins.MelveVo.BestBuy.Connection.Version")}{versionResponse.Data?.Version}");

            // ShopId is cleared for the account request and restored only if that request fails,
            // so a failed test leaves the previous value on the entity.
            var previousShopId = account.ShopId;
            account.ShopId = null;

            var accountResponse = await _bestBuyHttpClient.GetAccountAsync(account);
            // A successful response without a shop ID counts as a failure too.
            if (!accountResponse.IsSuccess || accountResponse.Data?.ShopId is null)
            {
                account.ShopId = previousShopId;
                var error = $"{await _localizationService.GetResourceAsync("Plugins.MelveVo.BestBuy.Connection.AccountError")}{marketplace}{await _localizationService.GetResourceAsync("Plugins.MelveVo.BestBuy.Account.Error")}{accountResponse.Error ?? string.Empty}";
                await _logService.LogAsync(account, BestBuyLogType.Connection, BestBuyLogLevel.Error, error, accountResponse.FormatDetails());
                return (null, error, null);
            }

            var shopAccount = accountResponse.Data;
            // The numeric shop ID is stored as invariant-culture text; name and state are trimmed
            // and cut to 400 and 20 characters.
            account.ShopId = shopAccount.ShopId.Value.ToString(CultureInfo.InvariantCulture);
            account.ShopName = CommonHelper.EnsureMaximumLength(shopAccount.ShopName?.Trim(), 400);
            account.ShopState = CommonHelper.EnsureMaximumLength(shopAccount.ShopState?.Trim(), 20);
            // An empty currency from the shop keeps the stored code; otherwise it is trimmed,
            // upper-cased and cut to 3 characters, so " cad " becomes "CAD".
            account.CurrencyCode = string.IsNullOrWhiteSpace(shopAccount.CurrencyIsoCode) ? account.CurrencyCode : CommonHelper.EnsureMaximumLength(shopAccount.CurrencyIsoCode.Trim().ToUpperInvariant(), 3);

            var warningMessages = new List<string>();

            // Any state other than the active one, compared case-insensitively, adds a warning
            // naming the state and, when given, the suspension type in parentheses.
            if (!string.Equals(account.ShopState, BestBuyDefaults.AccountStateActive, StringComparison.InvariantCultureIgnoreCase))
                warningMessages.Add($"{await _localizationService.GetResourceAsync("Plugins.MelveVo.BestBuy.Connection.StateIs")} {account.ShopState}{(string.IsNullOrWhiteSpace(shopAccount.SuspensionType) ? string.Empty : $" ({shopAccount.SuspensionType})")}.{await _localizationService.GetResourceAsync("Plugins.MelveVo.BestBuy.Connection.Sync")}");

            var platformResponse = await _bestBuyHttpClient.GetPlatformConfigurationAsync(account);
            // Platform settings are written one per line into PlatformNotes, with NotAvailable or
            // FormatOptionalFlag standing in for missing values.
            if (platformResponse.IsSuccess && platformResponse.Data is not null)
            {
                var features = platformResponse.Data.Features;
                var platformNotes = new List<string>
                {
                    $"{await _localizationService.GetResourceAsync("Plugins.MelveVo.BestBuy.Connection.Platform.OrderTaxMode")}{features?.OrderTaxMode ?? NotAvailable}",
                    $"{await _localizationService.GetResourceAsync("Plugins.MelveVo.BestBuy.Connection.Platform.OrderAcceptance")}{features?.OrderWorkflows?.OrderAcceptance ?? NotAvailable}",
                    $"{await _localizationService.GetResourceAsync("Plugins.MelveVo.BestBuy.Connection.Platform.UnifiedFlowEnabled")}{FormatOptionalFlag(features?.OrderWorkflows?.ShippingAndBillingDetailsBeforeAcceptance)}",
                    $"{await _localizationService.GetResourceAsync("Plugins.MelveVo.BestBuy.Connection.Platform.MultiShipment")}{FormatOptionalFlag(features?.Shipment?.MultiShipment)}",
                    $"{await _localizationService.GetResourceAsync("Plugins.MelveVo.BestBuy.Connection.Platform.ProductTaxCodeMandatory")}{FormatOptionalFlag(features?.TaxCollection?.ProductTaxCodeMandatory)}",
                    $"{await _localizationService.GetResourceAsync("Plugins.MelveVo.BestBuy.Connection.Platform.LeadTimeToShip")}{features?.LeadTimeToShipBySellersEnabled ?? NotAvailable}",
                    $"{await _localizationService.GetResourceAsync("Plugins.MelveVo.BestBuy.Connection.Platform.DisableSellerAlternativeCarrier")}{FormatOptionalFlag(features?.DisableSellerAlternativeCarrier)}",
                    $"{await _localizationService.GetResourceAsync("Plugins.MelveVo.BestBuy.Connection.Platform.Name")}{platformResponse.Data.PlatformName ?? NotAvailable}",
                    $"{await _localizationService.GetResourceAsync("Plugins.MelveVo.BestBuy.Connection.Platform.Timezone")}{platformResponse.Data.Timezone ?? NotAvailable}"
                };

                account.PlatformNotes = string.Join(Environment.NewLine, platformNotes);

                // Two platform settings raise warnings: an acceptance flow equal to
                // UnifiedOrderFlow, and a mandatory product tax code while the account has none.
                if (string.Equals(features?.OrderWorkflows?.OrderAcceptance, BestBuyDefaults.UnifiedOrderFlow, StringComparison.InvariantCultureIgnoreCase))
                    warningMessages.Add(await _localizationService.GetResourceAsync("Plugins.MelveVo.BestBuy.Connection.UnifiedOrderFlow"));

                if (features?.TaxCollection?.ProductTaxCodeMandatory == true && string.IsNullOrWhiteSpace(account.ProductTaxCode))
                    warningMessages.Add(await _localizationService.GetResourceAsync("Plugins.MelveVo.BestBuy.Connection.ProductTaxCode"));
            }
            else
            {
                // A failed platform call only warns; PlatformNotes keeps its old value, and the
                // warning is also logged on its own.
                warningMessages.Add($"{await _localizationService.GetResourceAsync("Plugins.MelveVo.BestBuy.Connection.Platform.Error")}{platformResponse.Error}");

                await _logService.LogAsync(account, BestBuyLogType.Connection, BestBuyLogLevel.Warning, warningMessages.Last(), platformResponse.FormatDetails());
            }

            // carrierCount stays 0 when the carrier call fails.
            var carriersResponse = await _bestBuyHttpClient.GetCarriersAsync(account);
            var carrierCount = 0;
            if (carriersResponse.IsSuccess)
            {
                // Carriers with a blank code are dropped; each remaining one becomes a line of
                // code, separator and label in CarrierCodes, replacing the previous list.
                var carriers = carriersResponse.Data?.Carriers?
                    .Where(carrier => !string.IsNullOrWhiteSpace(carrier?.Code))
                    .ToList() ?? [];

                carrierCount = carriers.Count;
                var carrierSeparator = await _localizationService.GetResourceAsync("Plugins.MelveVo.BestBuy.Connection.CarrierSeparator");
                account.CarrierCodes = string.Join(Environment.NewLine, carriers.Select(carrier => $"{carrier.Code.Trim()}{carrierSeparator}{carrier.Label?.Trim()}"));

                // The default carrier falls back to BestBuyDefaults.DefaultCarrierCode when the
                // account has none; the check runs after CarrierCodes was replaced and is skipped
                // when the marketplace returned no carriers.
                var defaultCarrierCode = string.IsNullOrWhiteSpace(account.DefaultCarrierCode) ? BestBuyDefaults.DefaultCarrierCode : account.DefaultCarrierCode.Trim();
                if (carriers.Any() && GetRegisteredCarrierCode(account, defaultCarrierCode) is null)
                    warningMessages.Add($"{await _localizationService.GetResourceAsync("Plugins.MelveVo.BestBuy.Connection.CarrierCode.Default")} {defaultCarrierCode} {await _localizationService.GetResourceAsync("Plugins.MelveVo.BestBuy.Connection.CarrierCode.NotExist")}");
            }
            else
            {
                warningMessages.Add($"{await _localizationService.GetResourceAsync("Plugins.MelveVo.BestBuy.Connection.CarrierCode.Error")}{carriersResponse.Error}");

                await _logService.LogAsync(account, BestBuyLogType.Connection, BestBuyLogLevel.Warning, warningMessages.Last(), carriersResponse.FormatDetails());
            }

            // logisticClassCount likewise stays 0 on failure.
            var logisticClassCount = 0;
            var logisticClassesResponse = await _bestBuyHttpClient.GetLogisticClassesAsync(account);
            if (logisticClassesResponse.IsSuccess)
            {
                var logisticClasses = logisticClassesResponse.Data?.LogisticClasses?
                    .Where(item => !string.IsNullOrWhiteSpace(item?.Code))
                    .ToList() ?? [];

                logisticClassCount = logisticClasses.Count;
                var logisticClassSeparator = await _localizationService.GetResourceAsync("Plugins.MelveVo.BestBuy.Connection.CarrierSeparator");
                // Same line format as carriers, with the description appended in square brackets
                // when present; the separator comes from the carrier resource.
                account.LogisticClassCodes = string.Join(Environment.NewLine, logisticClasses.Select(item => $"{item.Code.Trim()}{logisticClassSeparator}{item.Label?.Trim()}{(string.IsNullOrWhiteSpace(item.Description) ? string.Empty : $" [{item.Description.Trim()}]")}"));

                // The configured logistic class is compared trimmed but case-sensitively, and only
                // when both it and the fetched list are non-empty.
                if (!string.IsNullOrWhiteSpace(account.LogisticClass) && logisticClasses.Any() && !logisticClasses.Any(item => item.Code.Trim() == account.LogisticClass.Trim()))
                    warningMessages.Add($"{await _localizationService.GetResourceAsync("Plugins.MelveVo.BestBuy.Connection.LogisticClass")} {account.LogisticClass} {await _localizationService.GetResourceAsync("Plugins.MelveVo.BestBuy.Connection.LogisticClass.NotExist")}");
            }
            else
            {
                warningMessages.Add($"{await _localizationService.GetResourceAsync("Plugins.MelveVo.BestBuy.Connection.LogisticClass.Error")}{logisticClassesResponse.Error}");

                await _logService.LogAsync(account, BestBuyLogType.Connection, BestBuyLogLevel.Warning, warningMessages.Last(), logisticClassesResponse.FormatDetails());
            }

            var shippingTypesResponse = await _bestBuyHttpClient.GetShippingTypesAsync(account);
            // Shipping types only go into the detail messages, each as code with label in
            // parentheses plus the mandatory-tracking text when MandatoryTracking is true; a
            // failure is noted there too, without a warning or a separate log.
            if (shippingTypesResponse.IsSuccess)
            {
                var mandatoryTracking = $", {await _localizationService.GetResourceAsync("Plugins.MelveVo.BestBuy.Connection.MandatoryTracking")}";
                messages.Add($"{await _localizationService.GetResourceAsync("Plugins.MelveVo.BestBuy.Connection.ShippingTypes")}{string.Join(", ", (shippingTypesResponse.Data?.ShippingTypes ?? []).Where(item => !string.IsNullOrWhiteSpace(item?.Code)).Select(item => $"{item.Code} ({item.Label}{(item.MandatoryTracking == true ? mandatoryTracking : string.Empty)})"))}");
            }
            else
                messages.Add($"{await _localizationService.GetResourceAsync("Plugins.MelveVo.BestBuy.Connection.ShippingTypes.Error")}{shippingTypesResponse.Error}.");

            var offerStatesResponse = await _bestBuyHttpClient.GetOfferStatesAsync(account);
            if (offerStatesResponse.IsSuccess)
            {
                var offerStates = offerStatesResponse.Data?.OfferStates?
                    .Where(item => !string.IsNullOrWhiteSpace(item?.Code))
                    .ToList() ?? [];

                var offerStateSeparator = await _localizationService.GetResourceAsync("Plugins.MelveVo.BestBuy.Connection.CarrierSeparator");
                account.OfferStateCodes = string.Join(Environment.NewLine, offerStates.Select(item => $"{item.Code.Trim()}{offerStateSeparator}{item.Label?.Trim()}"));

                // The offer state check mirrors the carrier one: the account's code or the
                // default, compared trimmed and case-insensitively, and skipped on an empty list.
                var stateCode = string.IsNullOrWhiteSpace(account.OfferStateCode) ? BestBuyDefaults.DefaultOfferStateCode : account.OfferStateCode.Trim();
                if (offerStates.Any() && !offerStates.Any(item => string.Equals(item.Code.Trim(), stateCode, StringComparison.InvariantCultureIgnoreCase)))
                    warningMessages.Add($"{await _localizationService.GetResourceAsync("Plugins.MelveVo.BestBuy.Connection.OfferState")} {stateCode} {await _localizationService.GetResourceAsync("Plugins.MelveVo.BestBuy.Connection.OfferState.NotExist")}");
            }
            else
            {
                warningMessages.Add($"{await _localizationService.GetResourceAsync("Plugins.MelveVo.BestBuy.Connection.OfferState.Error")}{offerStatesResponse.Error}");

                await _logService.LogAsync(account, BestBuyLogType.Connection, BestBuyLogLevel.Warning, warningMessages.Last(), offerStatesResponse.FormatDetails());
            }

            // Saved before the offer count request, so everything gathered above persists even if
            // that last call fails or the test ends with warnings.
            await _accountService.UpdateAccountAsync(account);

            // Asking for a single offer is enough, since only TotalCount is used.
            var offerListResponse = await _bestBuyHttpClient.GetOffersAsync(account, max: 1, offset: 0);
            var offerCount = 0;
            if (offerListResponse.IsSuccess)
            {
                // A missing total gives an offer count of 0.
                offerCount = offerListResponse.Data?.TotalCount ?? 0;
            }
            else
            {
                warningMessages.Add($"{await _localizationService.GetResourceAsync("Plugins.MelveVo.BestBuy.Connection.Offer.Error")}{offerListResponse.Error}");

                await _logService.LogAsync(account, BestBuyLogType.Connection, BestBuyLogLevel.Warning, warningMessages.Last(), offerListResponse.FormatDetails());
            }

            // Currency comes from GetCurrencyCode rather than straight from the account field.
            var connectionInfo = new BestBuyConnectionInfo
            {
                Marketplace = marketplace,
                ShopName = account.ShopName,
                ShopId = account.ShopId,
                CurrencyCode = GetCurrencyCode(account),
                OffersCount = offerCount,
                CarriersCount = carrierCount,
                LogisticClassesCount = logisticClassCount
            };

            // A blank line separates the collected messages from the account response details in
            // the log.
            messages.Add(string.Empty);
            messages.Add(accountResponse.FormatDetails());

            // Warning level when any warning was collected, otherwise Success; the warnings are
            // appended to the summary, each preceded by the divider.
            await _logService.LogAsync(
                account,
                BestBuyLogType.Connection,
                warningMessages.Any() ? BestBuyLogLevel.Warning : BestBuyLogLevel.Success,
                $"{await _localizationService.GetResourceAsync("Plugins.MelveVo.BestBuy.Connection.Log.Success")} {connectionInfo.Marketplace} {await _localizationService.GetResourceAsync("Plugins.MelveVo.BestBuy.Connection.Log.Shop")} {connectionInfo.ShopName} {await _localizationService.GetResourceAsync("Plugins.MelveVo.BestBuy.Connections.Log.ShopId")} {connectionInfo.ShopId} {await _localizationService.GetResourceAsync("Plugins.MelveVo.BestBuy.Connection.Log.Currency")} {connectionInfo.CurrencyCode} {await _localizationService.GetResourceAsync("Plugins.MelveVo.BestBuy.Connection.Log.Offers")} {connectionInfo.OffersCount} {await _localizationService.GetResourceAsync("Plugins.MelveVo.BestBuy.Connection.Log.Carriers")} {connectionInfo.CarriersCount} {await _localizationService.GetResourceAsync("Plugins.MelveVo.BestBuy.Connection.Log.LogisticClasses")} {connectionInfo.LogisticClassesCount}.{(warningMessages.Any() ? await _localizationService.GetResourceAsync("Plugins.MelveVo.BestBuy.Connection.Log.Warnings.Divider") + string.Join(await _localizationService.GetResourceAsync("Plugins.MelveVo.BestBuy.Connection.Log.Warnings.Divider"), warningMessages) : string.Empty)}",
                string.Join(Environment.NewLine, messages));

            // Error is always null on this path; the warning text is the same divider-joined list,
            // or null when there is none.
            return (connectionInfo, null, warningMessages.Any() ? string.Join(await _localizationService.GetResourceAsync("Plugins.MelveVo.BestBuy.Connection.Log.Warnings.Divider"), warningMessages) : null);
        }
    }
}
