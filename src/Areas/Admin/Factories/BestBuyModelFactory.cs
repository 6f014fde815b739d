/*
 * Builds the admin view data for the BestBuy marketplace plugin: select-list entries for accounts,
 * offer view models, and notification text for sync runs. The two static helpers build account
 * labels and amount strings, and the instance methods reuse them. The instance methods get the
 * account list from the account service and resource strings and enum names from the localization
 * service. They convert stored UTC timestamps to the current user's time with the date-time
 * helper. The class keeps no state beyond these three injected services.
 */
using MelveVo.Plugin.Marketplace.BestBuy.Areas.Admin.Models;
using MelveVo.Plugin.Marketplace.BestBuy.Domain;
using MelveVo.Plugin.Marketplace.BestBuy.Services;
using Microsoft.AspNetCore.Routing;
using Nop.Core;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Marketplace.BestBuy.Areas.Admin.Factories;

public class BestBuyModelFactory
{
    protected readonly IDateTimeHelper _dateTimeHelper;
    protected readonly ILocalizationService _localizationService;
    protected readonly BestBuyAccountService _accountService;

    public BestBuyModelFactory(
        IDateTimeHelper dateTimeHelper,
        ILocalizationService localizationService,
        BestBuyAccountService accountService)
    {
        _dateTimeHelper = dateTimeHelper;
        _localizationService = localizationService;
        _accountService = accountService;
    }

    public static string GetAccountDisplayName(BestBuyAccount account)
    {
        // The label is the name, then the separator, the marketplace name and the suffix;
        // PrepareAccountsAsync uses the same separator to append its test and inactive markers.
        return account.Name + BestBuyDefaults.AccountDisplayNameSeparator +
               BestBuyManager.GetMarketplaceName(account) + BestBuyDefaults.AccountDisplayNameSuffix;
    }

    public static string FormatAmount(decimal? amount, string currencyCode)
    {
        // A missing amount gives null rather than a currency code alone, so the model field stays
        // empty.
        if (amount == null)
            return null;

        // The "0.##" format drops trailing zeros and rounds to two decimals (12.50 becomes "12.5",
        // 3.456 becomes "3.46"), and the invariant culture always uses a dot. A null currency code
        // concatenates as nothing, and Trim removes the leftover trailing space.
        return (amount.Value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " " + currencyCode).Trim();
    }

    /// <summary>
    /// Adds the registered accounts to a select items list and returns the identifier of the account to pre-select
    /// </summary>
    /// <param name="items">List to add the items to</param>
    /// <param name="accountId">Identifier of the preferred account (0 to use the first active one)</param>
    /// <returns>Identifier of the pre-selected account</returns>
    public virtual async Task<int> PrepareAccountsAsync(IList<Microsoft.AspNetCore.Mvc.Rendering.SelectListItem> items, int accountId)
    {
        // If the requested id is not in the list, the fallback is the first active account, then
        // the first account, then 0 for an empty list. For example, accountId 0 with accounts [5
        // inactive, 7 active] resolves to 7.
        var accounts = await _accountService.GetAllAccountsAsync(false);
        
        //pre-select the preferred account, then the first active one
        if (!accounts.Any(account => account.Id == accountId))
            accountId = accounts.FirstOrDefault(account => account.Active)?.Id ?? accounts.FirstOrDefault()?.Id ?? 0;

        // Both labels are fetched once before the loop instead of once per account.
        var inactiveLabel = await _localizationService.GetResourceAsync("Plugins.MelveVo.BestBuy.Account.List.Inactive");
        var testLabel = await _localizationService.GetResourceAsync("Plugins.MelveVo.BestBuy.Account.List.Test");
        foreach (var account in accounts)
        {
            var description = GetAccountDisplayName(account);
            // An account can get both markers: the name comes first, then the test label, then the
            // inactive label.
            if (account.UseTestEnvironment)
                description += BestBuyDefaults.AccountDisplayNameSeparator + testLabel;
            if (!account.Active)
                description += BestBuyDefaults.AccountDisplayNameSeparator + inactiveLabel;
            // Each item's value is the account id as a string, and only the item matching the
            // resolved id is marked selected.
            items.Add(new Microsoft.AspNetCore.Mvc.Rendering.SelectListItem(description, account.Id.ToString(), account.Id == accountId));
        }

        // The caller gets the resolved id, which is 0 when no accounts exist.
        return accountId;
    }

    /// <summary>
    /// Prepares the offer model from the given offer, linked product and account
    /// </summary>
    /// <param name="offer">Offer entity</param>
    /// <param name="product">Linked product</param>
    /// <param name="account">Account the offer belongs to</param>
    /// <returns>Offer model</returns>
    public virtual async Task<OfferModel> PrepareOfferModelAsync(BestBuyOffer offer, Nop.Core.Domain.Catalog.Product product, BestBuyAccount account)
    {
        // A missing product falls back to "Product #id", and a null account leaves ProductUrl null
        // and LastPrice without a currency code. NextAttemptOn is filled only while the offer is
        // in Error status. Other nullable UTC times stay null, while UpdatedOn is always
        // converted.
        var offerModel = new OfferModel
        {
            Id = offer.Id,
            AccountId = offer.AccountId,
            ProductId = offer.ProductId,
            ProductName = product?.Name ?? $"Product #{offer.ProductId}",
            CombinationId = offer.CombinationId,
            Gtin = offer.Gtin,
            Reference = offer.Reference,
            ProductSku = offer.ProductSku,
            BestBuyOfferId = offer.BestBuyOfferId?.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ProductUrl = account == null ? null : BestBuyDefaults.GetMarketplace(account.Marketplace).GetProductUrl(offer.ProductSku),
            ProductTitle = offer.ProductTitle,
            StatusId = offer.StatusId,
            Status = await _localizationService.GetLocalizedEnumAsync(offer.Status),
            ImportId = offer.ImportId?.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ImportSentOn = offer.ImportSentOnUtc == null ? null : await _dateTimeHelper.ConvertToUserTimeAsync(offer.ImportSentOnUtc.Value, DateTimeKind.Utc),
            LastPrice = FormatAmount(offer.LastPrice, account == null ? null : BestBuyManager.GetCurrencyCode(account)),
            LastStock = offer.LastStock,
            LastError = offer.LastError,
            Attempts = offer.Attempts,
            NextAttemptOn = offer.NextAttemptOnUtc != null && offer.Status == BestBuyOfferStatus.Error
                ? await _dateTimeHelper.ConvertToUserTimeAsync(offer.NextAttemptOnUtc.Value, DateTimeKind.Utc) : null,
            SubmittedOn = offer.SubmittedOnUtc == null ? null : await _dateTimeHelper.ConvertToUserTimeAsync(offer.SubmittedOnUtc.Value, DateTimeKind.Utc),
            LastStatusCheck = offer.LastStatusCheckUtc == null ? null : await _dateTimeHelper.ConvertToUserTimeAsync(offer.LastStatusCheckUtc.Value, DateTimeKind.Utc),
            UpdatedOn = await _dateTimeHelper.ConvertToUserTimeAsync(offer.UpdatedOnUtc, DateTimeKind.Utc)
        };

        return offerModel;
    }

    /// <summary>
    /// Formats the result of a sync process to be shown in a notification
    /// </summary>
    /// <param name="result">Process result</param>
    /// <param name="resourceName">Name of the resource containing the result placeholders</param>
    /// <returns>Formatted message and a value indicating whether the operation is successful</returns>
    public virtual async Task<(string Message, bool Successful)> FormatRunResultAsync(BestBuyRunResult result, string resourceName)
    {
        // A busy run returns the in-progress message and is reported as unsuccessful, without
        // reading the counters.
        if (result.IsBusy)
            return (await _localizationService.GetResourceAsync("Plugins.MelveVo.BestBuy.Synchronization.InProgress"), false);

        // The resource's placeholders {0} to {3} receive Processed, Succeeded, Failed and Skipped
        // in that order.
        var message = string.Format(await _localizationService.GetResourceAsync(resourceName),
            result.Processed, result.Succeeded, result.Failed, result.Skipped);
        // Each error is appended on its own line below the summary.
        if (result.Errors.Any())
            message += Environment.NewLine + string.Join(Environment.NewLine, result.Errors);

        // Success requires zero failures and no error messages; skipped items do not count against
        // it.
        return (message, result.Failed == 0 && !result.Errors.Any());
    }
}
