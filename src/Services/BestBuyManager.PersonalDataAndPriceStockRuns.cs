/*
 * Holds the manager's maintenance and price-and-stock entry points plus shipment helpers.
 * DeletePersonalDataAsync clears addresses of older imported orders one batch at a time.
 * SyncPriceStockAsync runs a sync over eligible active accounts, and SyncPriceStockNowAsync pushes
 * selected offers at once. The two sync methods share _priceStockRunLock, so only one
 * price-and-stock run proceeds at a time. Each checks the license and processes pending import
 * results before uploading through SyncAccountPriceStockAsync.
 */
using MelveVo.Plugin.Marketplace.BestBuy.Api;
using MelveVo.Plugin.Marketplace.BestBuy.Domain;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Services.Authentication;
using Nop.Services.Catalog;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Shipping;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Marketplace.BestBuy.Services;

public partial class BestBuyManager
{
    #region Methods

    /// <summary>
    /// Does nothing when retention is zero or negative. Each call handles one batch of at most
    /// PiiCleanupBatchSize records older than the retention period.
    /// </summary>
    public virtual async Task DeletePersonalDataAsync()
    {
        var settings = await LoadSettingsAsync();
        if (settings.PiiRetentionDays <= 0)
            return;

        var records = await _bestBuyOrderService.GetOrdersForPiiCleanupAsync(
            DateTime.UtcNow.AddDays(-settings.PiiRetentionDays),
            BestBuyDefaults.PiiCleanupBatchSize);
        if (records.Count == 0)
            return;

        foreach (var record in records)
        {
            var order = await _orderService.GetOrderByIdAsync(record.OrderId);
            if (order != null)
            {
                await ClearAddressAsync(order.BillingAddressId);
                await ClearAddressAsync(order.ShippingAddressId);
            }

            // Stamped even when the linked nopCommerce order no longer exists.
            record.PiiDeletedOnUtc = DateTime.UtcNow;
            await _bestBuyOrderService.UpdateAsync(record);
        }

        await _logService.LogAsync(null, BestBuyLogType.MaintenanceScheduler, BestBuyLogLevel.Information,
            $"Deleted personal data for {records.Count} order(s) after {settings.PiiRetentionDays} days.");
    }

    public virtual async Task<BestBuyRunResult> SyncPriceStockAsync(int? accountId = null, bool waitForRun = false)
    {
        var result = new BestBuyRunResult();
        // With waitForRun false the lock is only tried, so an overlapping run returns at once
        // flagged busy; with true it waits up to ManualRunWait.
        if (!await _priceStockRunLock.WaitAsync(waitForRun ? BestBuyDefaults.ManualRunWait : TimeSpan.Zero))
        {
            result.IsBusy = true;
            return result;
        }

        try
        {
            var licenseMessage = await CheckLicenseAsync();
            if (!string.IsNullOrEmpty(licenseMessage))
            {
                result.Errors.Add(licenseMessage);
                return result;
            }

            var settings = await LoadSettingsAsync();
            // Only accounts that upload prices or stock take part. Each account has its own try
            // block, so one failing account does not stop the others.
            var accounts = await GetActiveAccountsAsync(accountId,
                account => account.UploadPrices || account.UploadStock);
            foreach (var account in accounts)
            {
                try
                {
                    await ProcessImportResultsAsync(account, null);
                    // Import results are processed before new lines are built. The per-run limit
                    // is at least 1 even when the setting is zero or negative.
                    await SyncAccountPriceStockAsync(account, null,
                        Math.Max(1, settings.PriceStockPerRun), false, result);
                }
                catch (Exception exception)
                {
                    result.Errors.Add(account.Name + ": " + exception.Message);
                    await _logService.LogAsync(account, BestBuyLogType.PriceStock, BestBuyLogLevel.Error,
                        $"Price and stock synchronization failed for account {account.Name}: {exception.Message}", exception.ToString());
                }
            }
        }
        finally
        {
            // Released in finally, so an exception cannot leave later runs reporting busy.
            _priceStockRunLock.Release();
        }

        return result;
    }

    public virtual async Task<BestBuyRunResult> SyncPriceStockNowAsync(IList<int> offerIds)
    {
        var result = new BestBuyRunResult();
        var licenseMessage = await CheckLicenseAsync();
        if (!string.IsNullOrEmpty(licenseMessage))
        {
            result.Errors.Add(licenseMessage);
            return result;
        }

        // Only Active or Inactive offers are taken, capped at MaxRowsPerAdminRequest, and
        // everything else counts as skipped. For example, 10 ids with 7 eligible offers and a cap
        // of 5 give Skipped = 5.
        var offers = (await _offerService.GetOffersByIdsAsync(offerIds))
            .Where(offer => offer.Status == BestBuyOfferStatus.Active || offer.Status == BestBuyOfferStatus.Inactive)
            .Take(BestBuyDefaults.MaxRowsPerAdminRequest).ToList();
        result.Skipped = offerIds.Count - offers.Count;
        // The lock is taken after the license check and filtering, and waits up to ManualRunWait.
        if (!await _priceStockRunLock.WaitAsync(BestBuyDefaults.ManualRunWait))
        {
            result.IsBusy = true;
            return result;
        }

        try
        {
            foreach (var (account, accountOffers) in await GroupByAccountAsync(offers))
            {
                if (!account.UploadPrices && !account.UploadStock)
                {
                    result.Errors.Add(account.Name + ": no synchronization mode is enabled.");
                    continue;
                }

                // Pending imports of these offers are processed first. The offers are then
                // reloaded, so any that still have an import id or are no longer Active or
                // Inactive are left out and counted as skipped.
                await ProcessImportResultsAsync(account, accountOffers.Where(offer => offer.ImportId.HasValue)
                    .Select(offer => offer.ImportId!.Value).ToList());
                var actionable = (await _offerService.GetOffersByIdsAsync(accountOffers.Select(offer => offer.Id).ToList()))
                    .Where(offer => (offer.Status == BestBuyOfferStatus.Active || offer.Status == BestBuyOfferStatus.Inactive) && !offer.ImportId.HasValue).ToList();
                result.Skipped += accountOffers.Count - actionable.Count;
                // force is true, so every actionable offer is sent even if unchanged, and
                // maxUpdates equals the count, so none is cut off.
                if (actionable.Any())
                    await SyncAccountPriceStockAsync(account, actionable, actionable.Count, true, result);
            }
        }
        finally
        {
            _priceStockRunLock.Release();
        }

        return result;
    }

    /// <summary>
    /// A blank tracking number becomes null; otherwise it is trimmed and cut to 100 characters.
    /// </summary>
    protected static string? GetTrackingNumber(Shipment? shipment)
    {
        return string.IsNullOrWhiteSpace(shipment?.TrackingNumber)
            ? null
            : CommonHelper.EnsureMaximumLength(shipment.TrackingNumber.Trim(), 100);
    }

    /// <summary>
    /// With no carrier codes on the account, the carrier text is sent as the code. Otherwise it is
    /// mapped through GetRegisteredCarrierCode, and when that yields null the carrier goes out as a
    /// free-text name instead. An empty tracking number is sent as null.
    /// </summary>
    protected static TrackingRequest BuildTrackingRequest(BestBuyAccount account, string carrier, string? trackingNumber)
    {
        var carrierCode = string.IsNullOrWhiteSpace(account.CarrierCodes)
            ? carrier
            : GetRegisteredCarrierCode(account, carrier);
        return new TrackingRequest
        {
            CarrierCode = carrierCode,
            CarrierName = carrierCode == null ? carrier : null,
            TrackingNumber = string.IsNullOrEmpty(trackingNumber) ? null : trackingNumber
        };
    }

    /// <summary>
    /// Each failure adds one attempt. Once attempts reach MaxAttempts (at least 1), the shipment is
    /// abandoned, retries stop and an order note is added; before that it is marked Failed with a
    /// retry time from GetRetryDelay. For example, with MaxAttempts 3, the first two failures
    /// schedule retries and the third abandons.
    /// </summary>
    protected virtual async Task FailShipmentAsync(BestBuyOrder record, string error)
    {
        var settings = await LoadSettingsAsync();
        record.ShipmentAttempts++;
        record.LastError = CommonHelper.EnsureMaximumLength(error, 4000);
        if (record.ShipmentAttempts >= Math.Max(1, settings.MaxAttempts))
        {
            record.ShipmentStatus = BestBuyShipmentStatus.Abandoned;
            record.NextShipmentAttemptOnUtc = null;
            await AddOrderNoteAsync(record.OrderId, $"BestBuy shipment confirmation was abandoned after {record.ShipmentAttempts} attempts: {error}");
        }
        else
        {
            record.ShipmentStatus = BestBuyShipmentStatus.Failed;
            record.NextShipmentAttemptOnUtc = DateTime.UtcNow.Add(GetRetryDelay(record.ShipmentAttempts));
        }

        await _bestBuyOrderService.UpdateAsync(record);
    }

    #endregion
}
