/*
 * Queues marketplace shipment confirmations and runs them, either as a scheduled batch per account
 * or on demand for chosen records. Order events call QueueShipmentAsync, which marks the record
 * Pending or, for an already-confirmed order, forwards a late tracking number. Both runners take
 * the shared shipment lock, call SendOrderShipmentAsync per record, and tally its result into a
 * BestBuyRunResult. The file also holds static locks and cursors shared by other runs, plus small
 * helpers for offer keys, linked products, address scrubbing and the display text of connection
 * lookups.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using MelveVo.Plugin.Marketplace.BestBuy.Api;
using MelveVo.Plugin.Marketplace.BestBuy.Domain;
using MelveVo.Plugin.Marketplace.BestBuy.Areas.Admin.Factories;
using MelveVo.Plugin.Marketplace.BestBuy.Logger;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Seo;
using Nop.Services.Shipping;
using Nop.Services.Tax;

namespace MelveVo.Plugin.Marketplace.BestBuy.Services;

public partial class BestBuyManager
{
    #region Fields

    /// <summary>
    /// These fields are static, so every manager instance in the process shares them; each
    /// SemaphoreSlim(1, 1) lets only one run of its kind proceed at a time.
    /// </summary>
    private static readonly SemaphoreSlim _offerRunLock = new(1, 1);
    private static readonly SemaphoreSlim _importResultsLock = new(1, 1);
    private static readonly ConcurrentDictionary<int, DateTime> _lastCataloguePassUtc = new();
    private static readonly SemaphoreSlim _orderImportLock = new(1, 1);
    private static readonly ConcurrentDictionary<int, (DateTime WatermarkUtc, DateTime FromUtc, int Offset, DateTime SequenceStartUtc)> _orderImportResumePoints = new();
    private static readonly SemaphoreSlim _priceStockRunLock = new(1, 1);
    private static readonly ConcurrentDictionary<int, int> _priceStockCursors = new();
    /// <summary>
    /// Guards both shipment runners, so a scheduled batch and an on-demand send never process
    /// records at the same time.
    /// </summary>
    private static readonly SemaphoreSlim _shipmentRunLock = new(1, 1);

    #endregion

    #region Shipment Upload

    public virtual async Task QueueShipmentAsync(Shipment? shipment)
    {
        // Only shipments that have a shipped date can trigger a confirmation.
        if (shipment?.ShippedDateUtc == null)
            return;

        var record = await _bestBuyOrderService.GetByOrderIdAsync(shipment.OrderId);
        // Records that are not imported, or that are still NotReady, are not touched.
        if (record?.ImportStatus != BestBuyOrderImportStatus.Imported || record.ShipmentStatus == BestBuyShipmentStatus.NotReady)
            return;

        var account = await _accountService.GetAccountByIdAsync(record.AccountId);
        if (account?.UploadShipments != true)
            return;

        // An order already confirmed is not queued again; only a new tracking number is pushed.
        if (record.ShipmentStatus == BestBuyShipmentStatus.Sent)
        {
            await SendLateTrackingNumberAsync(account, record, shipment);
            return;
        }

        // Resetting the attempts and the next-attempt time makes the record due at once, with
        // first-attempt notes enabled again.
        record.ShipmentStatus = BestBuyShipmentStatus.Pending;
        record.ShipmentAttempts = 0;
        record.NextShipmentAttemptOnUtc = null;
        await _bestBuyOrderService.UpdateAsync(record);
    }

    public virtual async Task<BestBuyRunResult> SendShipmentsAsync(int? accountId = null, bool waitForRun = false)
    {
        var result = new BestBuyRunResult();
        // A scheduled run waits zero time and reports IsBusy when another run holds the lock; a
        // manual run waits up to ManualRunWait.
        if (!await _shipmentRunLock.WaitAsync(waitForRun ? BestBuyDefaults.ManualRunWait : TimeSpan.Zero))
        {
            result.IsBusy = true;
            return result;
        }

        try
        {
            var licenseError = await CheckLicenseAsync();
            if (!string.IsNullOrEmpty(licenseError))
            {
                result.Errors.Add(licenseError);
                return result;
            }

            var accounts = await GetActiveAccountsAsync(accountId, account => account.UploadShipments);
            foreach (var account in accounts)
            {
                try
                {
                    // Each account contributes at most ShipmentBatchSize records per run; the
                    // current UTC time is passed so the service can pick records that are due.
                    var records = await _bestBuyOrderService.GetOrdersForShipmentAsync(account.Id, DateTime.UtcNow, BestBuyDefaults.ShipmentBatchSize);
                    foreach (var record in records)
                    {
                        result.Processed++;
                        try
                        {
                            // A returned error counts as Failed, a send as Succeeded, and any
                            // other result, such as waiting or not required, as Skipped.
                            var (success, error) = await SendOrderShipmentAsync(account, record);
                            if (!string.IsNullOrEmpty(error))
                                result.Failed++;
                            else if (success)
                                result.Succeeded++;
                            else
                                result.Skipped++;
                        }
                        catch (Exception exception)
                        {
                            // An exception on one record is recorded against that record, and the
                            // loop goes on with the next one.
                            result.Failed++;
                            await FailShipmentAsync(record, exception.Message);
                            await _logService.LogAsync(account, BestBuyLogType.Shipment, BestBuyLogLevel.Error, $"Unable to upload shipment for {record.BestBuyOrderId}: {exception.Message}", exception.ToString(), record.OrderId, sku: record.BestBuyOrderId);
                        }
                    }
                }
                catch (Exception exception)
                {
                    // An account-level failure is added to Errors and logged, and the run moves on
                    // to the next account.
                    result.Errors.Add($"{account.Name}: {exception.Message}");
                    await _logService.LogAsync(account, BestBuyLogType.Shipment, BestBuyLogLevel.Error, $"Unable to process shipment records for {account.Name}: {exception.Message}", exception.ToString());
                }
            }
        }
        finally
        {
            _shipmentRunLock.Release();
        }

        return result;
    }

    public virtual async Task<BestBuyRunResult> SendShipmentsNowAsync(IList<int> recordIds)
    {
        var result = new BestBuyRunResult();
        var licenseError = await CheckLicenseAsync();
        if (!string.IsNullOrEmpty(licenseError))
        {
            result.Errors.Add(licenseError);
            return result;
        }

        var requestedRecords = await _bestBuyOrderService.GetByIdsAsync(recordIds);
        // Records without a local order, not imported, NotReady or already Sent are dropped, and
        // at most MaxRowsPerAdminRequest are kept.
        var records = requestedRecords
            .Where(record => record.OrderId > 0 && record.ImportStatus == BestBuyOrderImportStatus.Imported &&
                record.ShipmentStatus != BestBuyShipmentStatus.NotReady && record.ShipmentStatus != BestBuyShipmentStatus.Sent)
            .Take(BestBuyDefaults.MaxRowsPerAdminRequest)
            .ToList();
        // Skipped starts with every requested Id that did not make the list, including unknown Ids
        // and those beyond the cap: 10 Ids with 7 kept gives 3.
        result.Skipped = recordIds.Count - records.Count;
        // The filtering and license check run before the lock, and the lock waits up to
        // ManualRunWait before the call reports IsBusy.
        if (!await _shipmentRunLock.WaitAsync(BestBuyDefaults.ManualRunWait))
        {
            result.IsBusy = true;
            return result;
        }

        try
        {
            var accounts = (await GetActiveAccountsAsync()).ToDictionary(account => account.Id);
            foreach (var record in records)
            {
                // Records whose account is not in the active list are skipped and not counted as
                // processed.
                if (!accounts.TryGetValue(record.AccountId, out var account))
                {
                    result.Skipped++;
                    continue;
                }

                result.Processed++;
                // Setting attempts to zero makes SendOrderShipmentAsync treat a manual send as a
                // first attempt, so its first-attempt notes are written again.
                record.ShipmentAttempts = 0;
                try
                {
                    var (success, error) = await SendOrderShipmentAsync(account, record);
                    if (!string.IsNullOrEmpty(error))
                    {
                        result.Failed++;
                        result.Errors.Add($"{record.BestBuyOrderId}: {error}");
                    }
                    else if (success)
                        result.Succeeded++;
                    else
                        result.Skipped++;
                }
                catch (Exception exception)
                {
                    result.Failed++;
                    result.Errors.Add($"{record.BestBuyOrderId}: {exception.Message}");
                    await FailShipmentAsync(record, exception.Message);
                }
            }
        }
        finally
        {
            _shipmentRunLock.Release();
        }

        return result;
    }

    #endregion

    private static string FormatOptionalFlag(bool? value)
    {
        if (value == null)
            return NotAvailable;

        return value.Value ? "True" : "False";
    }

    private static string OfferKey(BestBuyOffer offer)
    {
        // ProductId 12 with CombinationId 5 gives "12:5", and with CombinationId 0 it gives "12".
        return $"{offer.ProductId}{(offer.CombinationId > 0 ? $":{offer.CombinationId}" : string.Empty)}";
    }

    /// <summary>
    /// Returns (null, null) for a null offer, a skipped-product marker, or a product that fails
    /// IsValidOrderProduct; the combination is loaded only when CombinationId is above zero.
    /// </summary>
    private async Task<(Product offerProduct, ProductAttributeCombination combination)> ResolveLinkedProductAsync(BestBuyOffer offer)
    {
        if (offer == null || IsSkippedProductMarker(offer))
            return (null, null);

        var offerProduct = await _productService.GetProductByIdAsync(offer.ProductId);
        if (!IsValidOrderProduct(offerProduct))
            return (null, null);

        var combination = offer.CombinationId > 0 ? await _productAttributeService.GetProductAttributeCombinationByIdAsync(offer.CombinationId) : null;

        return (offerProduct, combination);
    }

    private async Task ClearAddressAsync(int? addressId)
    {
        // A null or non-positive Id, or an address that is not found, leaves nothing to scrub.
        var address = addressId > 0 ? await _addressService.GetAddressByIdAsync(addressId.Value) : null;
        if (address == null)
            return;

        // Names and the first street line are overwritten with the removal text, and the other
        // personal fields are cleared; city, postal code and country are left as they are.
        address.FirstName = BestBuyDefaults.PiiRemovedText;
        address.LastName = BestBuyDefaults.PiiRemovedText;
        address.Address1 = BestBuyDefaults.PiiRemovedText;
        address.Address2 = null;
        address.Company = null;
        address.PhoneNumber = null;
        address.FaxNumber = null;

        await _addressService.UpdateAddressAsync(address);
    }

    #region Connection details

    private static bool IsCarrierUsable(Carrier? carrier)
    {
        // A carrier is usable only with a non-blank code; its label may be missing.
        return !string.IsNullOrWhiteSpace(carrier?.Code);
    }

    private static string GetCarrierValue(Carrier carrier)
    {
        // Code " CP1 " with label "Carrier One" gives "CP1 - Carrier One"; a null label leaves a
        // trailing "CP1 - ".
        return carrier.Code.Trim() + " - " + carrier.Label?.Trim();
    }

    private static bool IsLogisticClassUsable(LogisticClass? logisticClass)
    {
        return !string.IsNullOrWhiteSpace(logisticClass?.Code);
    }

    private static string GetLogisticClassValue(LogisticClass logisticClass)
    {
        // Built like the carrier text, with a trimmed description in parentheses when one is
        // present.
        return logisticClass.Code.Trim() + " - " + logisticClass.Label?.Trim() +
            (string.IsNullOrWhiteSpace(logisticClass.Description) ? string.Empty : " (" + logisticClass.Description.Trim() + ")");
    }

    private static bool IsShippingTypeUsable(ShippingType? shippingType)
    {
        return !string.IsNullOrWhiteSpace(shippingType?.Code);
    }

    private static string GetShippingTypeValue(ShippingType shippingType)
    {
        // Code and label are not trimmed here, and the tracking suffix is added only when
        // MandatoryTracking is true, not when it is false or null.
        return shippingType.Code + " - " + shippingType.Label +
            (shippingType.MandatoryTracking == true ? " - Mandatory tracking" : string.Empty);
    }

    private static bool IsOfferStateUsable(OfferState? offerState)
    {
        return !string.IsNullOrWhiteSpace(offerState?.Code);
    }

    #endregion
}
