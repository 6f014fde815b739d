/*
 * Administrative entry points that refresh, remove or re-read marketplace offers, together with
 * order-line state helpers and the creation of shop customers for marketplace orders.
 * RefreshOffersNowAsync, RemoveOffersAsync and CataloguePassAsync each check the license, then
 * wait a bounded time for the shared _offerRunLock, do their work per account and release the lock
 * in a finally block. CataloguePassAsync stamps _lastCataloguePassUtc, the same dictionary
 * UploadOffersAsync reads to decide when a pass is due. GetOrCreateCustomerAsync reuses a customer
 * only when it is already in the marketplace role and otherwise builds a registered customer with
 * a generated password and both role mappings.
 */
using System.Globalization;
using MelveVo.Plugin.Marketplace.BestBuy.Api;
using MelveVo.Plugin.Marketplace.BestBuy.Domain;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Services.Customers;
using Nop.Services.Security;

namespace MelveVo.Plugin.Marketplace.BestBuy.Services;

/// <summary>
/// Orchestration layer for the plugin: submits offers to Best Buy's catalogue
/// through <see cref="BestBuyHttpClient"/> and builds them with
/// <see cref="BestBuyOfferBuilder"/>.
/// </summary>
public partial class BestBuyManager
{
    #region Offer refresh

    /// <summary>
    /// Reads the pending import results for the given offers and has them
    /// verified again on Best Buy, one account at a time.
    /// </summary>
    public virtual async Task<BestBuyRunResult> RefreshOffersNowAsync(IList<int> offerIds)
    {
        var result = new BestBuyRunResult();

        var licenseError = await CheckLicenseAsync();
        if (!string.IsNullOrEmpty(licenseError))
        {
            result.Errors.Add(licenseError);

            return result;
        }

        // Skipped-product markers are dropped and the rest capped at MaxRowsPerAdminRequest.
        var offers = (await _offerService.GetOffersByIdsAsync(offerIds))
            .Where(offer => !IsSkippedProductMarker(offer)).Take(BestBuyDefaults.MaxRowsPerAdminRequest).ToList();
        // Skipped also covers ids that loaded no offer: 5 ids with one marker and one unknown id
        // leave 3 offers and Skipped 2.
        result.Skipped = offerIds.Count - offers.Count;

        // When the wait expires the result comes back with IsBusy set and nothing processed.
        if (!await _offerRunLock.WaitAsync(BestBuyDefaults.ManualRunWait))
        {
            result.IsBusy = true;

            return result;
        }

        try
        {
            // Offers whose account is not active are dropped by the grouping and never verified.
            foreach (var (account, accountOffers) in await GroupByAccountAsync(offers))
            {
                // Read what Best Buy already answered for the earlier submissions first.
                await ProcessImportResultsAsync(account, accountOffers
                    .Where(offer => offer.ImportId.HasValue).Select(offer => offer.ImportId!.Value).ToList());

                // Reread after the import results, which may have changed the offers.
                var refreshed = await _offerService.GetOffersByIdsAsync(accountOffers.Select(offer => offer.Id).ToList());

                // The reloaded offers, not the ones read before the import results, are verified
                // and counted into result.
                await VerifyOffersAsync(account, refreshed, result);
            }
        }
        finally
        {
            _offerRunLock.Release();
        }

        return result;
    }

    #endregion

    #region Offer removal

    /// <summary>
    /// Removes the given offers from the Best Buy catalogue, grouping them by
    /// account.
    /// <para>An offer Best Buy never received is marked <c>Removed</c> straight
    /// away; one already listed there is submitted with
    /// <c>update-delete = delete</c> and marked <c>Removed</c> with the import id
    /// of that submission.</para>
    /// </summary>
    public virtual async Task<BestBuyRunResult> RemoveOffersAsync(IList<int> offerIds)
    {
        var result = new BestBuyRunResult();

        var licenseError = await CheckLicenseAsync();
        if (!string.IsNullOrEmpty(licenseError))
        {
            result.Errors.Add(licenseError);

            return result;
        }

        var selectedOffers = await _offerService.GetOffersByIdsAsync(offerIds);

        // Offers already removed are skipped.
        var offers = selectedOffers.Where(offer => offer.Status != BestBuyOfferStatus.Removed).Take(BestBuyDefaults.MaxRowsPerAdminRequest).ToList();
        result.Skipped = offerIds.Count - offers.Count;

        if (!await _offerRunLock.WaitAsync(BestBuyDefaults.ManualRunWait))
        {
            result.IsBusy = true;

            return result;
        }

        try
        {
            foreach (var (account, accountOffers) in (await GroupByAccountAsync(offers)))
            {
                var toDelete = new List<BestBuyOffer>();

                foreach (var offer in accountOffers)
                {
                    // Every offer of an active account counts as processed, whether it is removed
                    // locally or sent in the delete request.
                    result.Processed++;

                    // An offer not listed on the marketplace, or a skipped-product marker, needs
                    // no request: it is marked Removed locally and counted as succeeded.
                    if (!IsOfferedOnBestBuy(offer) || IsSkippedProductMarker(offer))
                    {
                        offer.Status = BestBuyOfferStatus.Removed;
                        offer.NextAttemptOnUtc = null;
                        await _offerService.UpdateOfferAsync(offer);

                        result.Succeeded++;

                        continue;
                    }

                    toDelete.Add(offer);
                }

                if (!toDelete.Any())
                    continue;

                // All offers still listed for this account go in one delete request, built from
                // their last sent price and stock, with stock 0 when none was recorded.
                var offerImportRequest = new OfferImportRequest
                {
                    Offers = toDelete.Select(offer => BestBuyOfferBuilder.BuildOffer(
                        account, offer,
                        offer.LastPrice, offer.LastStock ?? 0,
                        BestBuyDefaults.UpdateDeleteDelete)).ToList()
                };

                var response = await _bestBuyHttpClient.PostOffersAsync(account, offerImportRequest);

                // On a rejected request the offers keep their current status and only LastError
                // changes, so they can be selected for removal again.
                if (!response.IsSuccess)
                {
                    result.Failed += toDelete.Count;

                    foreach (var offer in toDelete)
                    {
                        offer.LastError = CommonHelper.EnsureMaximumLength("Offer deletion rejected: " + response.Error, 4000);

                        await _offerService.UpdateOfferAsync(offer);
                    }

                    await _logService.LogAsync(account, BestBuyLogType.Offer, BestBuyLogLevel.Warning, $"{toDelete.Count} offer(s) could not be removed from Best Buy: {response.Error}", response.FormatDetails());

                    continue;
                }

                // A successful response is taken to carry an import id, and that id is stamped on
                // every offer in the request.
                var importId = response.Data!.ImportId!.Value;
                var currentDate = DateTime.UtcNow;

                // Each deleted offer is reset to Removed with its last sent data, error and retry
                // counters cleared, and its ImportId and ImportSentOnUtc pointing at the delete
                // submission.
                foreach (var offer in toDelete)
                {
                    offer.Status = BestBuyOfferStatus.Removed;
                    offer.ImportId = importId;
                    offer.ImportSentOnUtc = currentDate;
                    offer.DataHash = null;
                    offer.LastPrice = null;
                    offer.LastStock = null;
                    offer.LastError = null;
                    offer.Attempts = 0;
                    offer.NextAttemptOnUtc = null;

                    await _offerService.UpdateOfferAsync(offer);
                }

                result.Succeeded += toDelete.Count;

                // The import id goes into the log with invariant culture, and the details list the
                // references of the deleted offers.
                await _logService.LogAsync(account, BestBuyLogType.Offer, BestBuyLogLevel.Information, $"{toDelete.Count} offer(s) submitted for deletion in import {importId}: {string.Join(", ", toDelete.Select(offer => offer.Reference))}", response.FormatDetails(), 0, 0, importId.ToString(CultureInfo.InvariantCulture));
            }
        }
        finally
        {
            _offerRunLock.Release();
        }

        return result;
    }

    #endregion

    #region Catalogue pass

    /// <summary>
    /// One catalogue pass for the account, after reading the pending import
    /// results. Refused while another run holds the lock.
    /// </summary>
    public virtual async Task<(int ImportedCount, int UpdatedCount, int ErrorCount, int SkippedCount, string Error)> CataloguePassAsync(int accountId)
    {
        // The account and its credentials are checked before the license, so a missing account
        // reports the credentials message.
        var account = await _accountService.GetAccountByIdAsync(accountId);

        if (account == null || !BestBuyAccountService.HasCredentials(account))
            return (0, 0, 0, 0, "Configure the credentials of this account first.");

        var licenseError = await CheckLicenseAsync();
        if (!string.IsNullOrEmpty(licenseError))
            return (0, 0, 0, 0, licenseError);

        // A pass offered while the tick or another run still holds the lock is
        // refused, like any other run.
        if (!await _offerRunLock.WaitAsync(BestBuyDefaults.ManualRunWait))
            return (0, 0, 0, 0, "Another run is in progress. Try again later.");

        try
        {
            // Reads the account's pending import results with no offer-id list, while the lock is
            // held and before the pass starts.
            await ProcessImportResultsAsync(account, null);

            // Stamped before the pass runs, so UploadOffersAsync measures its pass interval from
            // here even when the pass throws.
            _lastCataloguePassUtc[account.Id] = DateTime.UtcNow;

            return await RunCataloguePassAsync(account);
        }
        catch (Exception exception)
        {
            // Whatever failed, the pass ends with a line in the Offer log and
            // returns the message instead of throwing.
            await _logService.LogAsync(account, BestBuyLogType.Offer, BestBuyLogLevel.Error, $"Catalogue run failed: {exception.Message}", exception.ToString());

            // Returns zero counts with the exception message; the lock is still released by the
            // finally block.
            return (0, 0, 0, 0, exception.Message);
        }
        finally
        {
            _offerRunLock.Release();
        }
    }

    #endregion

    #region Utilities

    protected static bool IsShippedLineState(string state)
    {
        return BestBuyDefaults.ShippedLineStates.Contains(state);
    }

    /// <summary>
    /// True only for the refused, canceled and refunded states; every other state string counts as
    /// open.
    /// </summary>
    protected static bool IsClosedLineState(string state)
    {
        return state == BestBuyDefaults.OrderStateRefused
            || state == BestBuyDefaults.OrderStateCanceled
            || state == BestBuyDefaults.LineStateRefunded;
    }

    /// <summary>
    /// Shipping, any state in ShippedLineStates and an open incident count as imported states.
    /// </summary>
    protected static bool IsImportedLineState(string state)
    {
        return state == BestBuyDefaults.OrderStateShipping
            || IsShippedLineState(state)
            || state == BestBuyDefaults.LineStateIncidentOpen;
    }

    protected static string FormatLines(IEnumerable<BestBuyOrderLine> lines)
    {
        return string.Join(", ", lines.Select(line => $"[#{line.OrderLineIndex} {line.OfferSku} qty {line.Quantity}]"));
    }

    /// <summary>
    /// A non-blank label is trimmed and prefixed; blank or null labels fall back to a fixed method
    /// name.
    /// </summary>
    public static string GetShippingMethod(string label)
    {
        if (!string.IsNullOrWhiteSpace(label))
            return "Best Buy: " + label.Trim();

        return "Best Buy shipping";
    }

    /// <summary>
    /// A null list sums to zero, and null entries or null amounts inside it add zero.
    /// </summary>
    protected static decimal SumTaxes(IEnumerable<OrderTax> taxes)
    {
        if (taxes == null)
            return decimal.Zero;

        return taxes.Sum(tax => tax?.Amount ?? 0m);
    }

    #endregion

    #region Customers

    protected virtual async Task<bool> IsBestBuyCustomerAsync(Customer customer)
    {
        // Passing false makes the role check match even when the role is not active.
        return await _customerService.IsInCustomerRoleAsync(customer, BestBuyDefaults.CustomerRoleSystemName, false);
    }

    /// <summary>
    /// Returns the shop customer for the given e-mail address, creating a
    /// registered customer in the Best Buy role when there is none.
    /// </summary>
    protected virtual async Task<Customer> GetOrCreateCustomerAsync(string email, int storeId, string firstName = null, string lastName = null)
    {
        // The trimmed address is used both for the lookup and for the new customer's e-mail and
        // username.
        email = email.Trim();

        var customer = await _customerService.GetCustomerByEmailAsync(email);

        if (customer != null)
        {
            // An existing customer outside the marketplace role is never reused; the call throws
            // so the order is not attached to an ordinary shop account.
            if (!await IsBestBuyCustomerAsync(customer))
                throw new NopException($"The e-mail address '{email}' already belongs to customer #{customer.Id}, which is not a Best Buy customer"
                    + ". The order cannot be assigned to it.");

            // A deleted customer in the marketplace role is restored and reused rather than
            // duplicated.
            if (customer.Deleted)
            {
                customer.Deleted = false;
                await _customerService.UpdateCustomerAsync(customer);
            }

            return customer;
        }

        var currentDate = DateTime.UtcNow;

        customer = new Customer
        {
            CustomerGuid = Guid.NewGuid(),
            Email = email,
            Username = email,
            FirstName = CommonHelper.EnsureMaximumLength(firstName, 1000),
            LastName = CommonHelper.EnsureMaximumLength(lastName, 1000),
            VendorId = 0,
            AdminComment = "Created by the Best Buy plugin for marketplace orders.",
            IsTaxExempt = false,
            Active = true,
            CreatedOnUtc = currentDate,
            LastActivityDateUtc = currentDate,
            RegisteredInStoreId = storeId
        };

        // The customer is inserted first so its Id exists for the password row and the role
        // mappings below.
        await _customerService.InsertCustomerAsync(customer);

        // A random 12-digit code, held only in this local variable and written to the password row
        // below in the shop's default format.
        var password = CommonHelper.GenerateRandomDigitCode(12);

        var customerPassword = new CustomerPassword
        {
            CustomerId = customer.Id,
            PasswordFormat = _customerSettings.DefaultPasswordFormat,
            CreatedOnUtc = currentDate
        };

        // A password format other than these three leaves Password unset on the inserted row.
        switch (_customerSettings.DefaultPasswordFormat)
        {
            case PasswordFormat.Clear:
                customerPassword.Password = password;
                break;
            case PasswordFormat.Encrypted:
                customerPassword.Password = _encryptionService.EncryptText(password);
                break;
            case PasswordFormat.Hashed:
                var saltKey = _encryptionService.CreateSaltKey(5);
                customerPassword.PasswordSalt = saltKey;
                customerPassword.Password = _encryptionService.CreatePasswordHash(password, saltKey, _customerSettings.HashedPasswordFormat);
                break;
        }

        await _customerService.InsertCustomerPasswordAsync(customerPassword);

        // Throws when the Registered system role cannot be loaded, after the customer and password
        // rows have already been inserted.
        var registeredRole = await _customerService.GetCustomerRoleBySystemNameAsync(NopCustomerDefaults.RegisteredRoleName)
            ?? throw new NopException("'Registered' role could not be loaded");

        await _customerService.AddCustomerRoleMappingAsync(new CustomerCustomerRoleMapping
        {
            CustomerId = customer.Id,
            CustomerRoleId = registeredRole.Id
        });

        // A Guests mapping, if present, is removed so the customer is only registered.
        var guestRole = (await _customerService.GetCustomerRolesAsync(customer))
            .FirstOrDefault(role => role.SystemName == NopCustomerDefaults.GuestsRoleName);

        if (guestRole != null)
            await _customerService.RemoveCustomerRoleMappingAsync(customer, guestRole);

        // The marketplace role is created on first use as an active system role and then mapped
        // like the Registered role.
        var bestBuyRole = await _customerService.GetCustomerRoleBySystemNameAsync(BestBuyDefaults.CustomerRoleSystemName);

        if (bestBuyRole == null)
        {
            bestBuyRole = new CustomerRole
            {
                Name = BestBuyDefaults.CustomerRoleName,
                Active = true,
                IsSystemRole = true,
                SystemName = BestBuyDefaults.CustomerRoleSystemName
            };

            await _customerService.InsertCustomerRoleAsync(bestBuyRole);
        }

        await _customerService.AddCustomerRoleMappingAsync(new CustomerCustomerRoleMapping
        {
            CustomerId = customer.Id,
            CustomerRoleId = bestBuyRole.Id
        });

        return customer;
    }

    #endregion
}
