/*
 * Pulls Best Buy orders page by page for each account with order import enabled, passes each to
 * ProcessOrderAsync, and then re-queries recently imported orders in bounded batches to reconcile
 * them. A per-account resume point, kept across runs, lets an unfinished feed continue from the
 * same start date and offset. The account watermark advances only after a complete feed with no
 * errors. A lock prevents import runs from overlapping. Skipped or failed records can be retried
 * by deleting them, and a nopCommerce cancellation is pushed to Best Buy when the account settings
 * and the marketplace state allow it.
 */
using System.Collections.Concurrent;
using MelveVo.Plugin.Marketplace.BestBuy.Api;
using MelveVo.Plugin.Marketplace.BestBuy.Domain;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Orders;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Logging;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Marketplace.BestBuy.Services;

/// <summary>
/// BestBuy manager
/// </summary>
public partial class BestBuyManager
{
    #region Import (OR31)

    /// <summary>
    /// Reconciles recently imported orders with the current BestBuy order data.
    /// </summary>
    /// <param name="account">BestBuy account</param>
    /// <param name="result">Run result</param>
    protected virtual async Task ReconcileOrdersAsync(BestBuyAccount account, BestBuyRunResult result)
    {
        // Fetches at most MaxReconciliationsPerRun records newer than ReconciliationAge, then
        // queries them in chunks sized to the per-request order-id limit.
        var records = await _bestBuyOrderService.GetOrdersToReconcileAsync(
            account.Id,
            DateTime.UtcNow.Add(-BestBuyDefaults.ReconciliationAge),
            BestBuyDefaults.MaxReconciliationsPerRun);

        foreach (var chunk in records.Chunk(BestBuyDefaults.MaxOrderIdsPerQuery))
        {
            var response = await _bestBuyHttpClient.GetOrdersAsync(
                account,
                orderIds: chunk.Select(record => record.BestBuyOrderId).ToList(),
                limit: BestBuyDefaults.MaxOrderIdsPerQuery);

            // On a failed request the chunk's records are written back as they are, the error is
            // logged, and the next chunk is still tried.
            if (!response.IsSuccess)
            {
                foreach (var record in chunk)
                {
                    await _bestBuyOrderService.UpdateAsync(record);
                }

                await _logService.LogAsync(account, BestBuyLogType.OrderImport, BestBuyLogLevel.Error,
                    $"Unable to reconcile BestBuy orders: {response.Error}", response.FormatDetails());
                continue;
            }

            // Response orders are keyed by their trimmed id, ignoring case; when an id repeats,
            // the first entry wins.
            var infos = (response.Data?.Orders ?? [])
                .Where(item => !string.IsNullOrWhiteSpace(item?.OrderId))
                .GroupBy(item => item.OrderId.Trim(), StringComparer.InvariantCultureIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.InvariantCultureIgnoreCase);

            foreach (var record in chunk)
            {
                if (infos.TryGetValue(record.BestBuyOrderId, out var info))
                {
                    await ProcessOrderAsync(account, info, record, result);
                    continue;
                }

                // An order missing from the response is not processed: its LastSeenOnUtc is
                // stamped, and a note and a warning log are added.
                record.LastSeenOnUtc = DateTime.UtcNow;
                await _bestBuyOrderService.UpdateAsync(record);
                await AddOrderNoteAsync(record.OrderId, $"BestBuy order {record.BestBuyOrderId} no longer appears in the bounded reconciliation response.");
                await _logService.LogAsync(account, BestBuyLogType.OrderImport, BestBuyLogLevel.Warning,
                    $"BestBuy order {record.BestBuyOrderId} was not returned by the bounded reconciliation request.", response.FormatDetails(), record.OrderId, 0, record.BestBuyOrderId);
            }
        }
    }

    /// <summary>
    /// Imports BestBuy orders for an account
    /// </summary>
    /// <param name="account">BestBuy account</param>
    /// <param name="result">Run result</param>
    protected virtual async Task ImportAccountOrdersAsync(BestBuyAccount account, BestBuyRunResult result)
    {
        var now = DateTime.UtcNow;
        var hadErrors = false;
        // The watermark is the last successful sync time, else the configured import start, else
        // the account creation time; the overlap then moves the start earlier so orders near the
        // boundary are read again.
        var watermarkUtc = account.LastOrdersSyncUtc ?? account.ImportOrdersFromUtc ?? account.CreatedOnUtc;
        var fromUtc = watermarkUtc.Add(-BestBuyDefaults.OrdersOverlap);

        //never go further back than the maximum supported lookback period
        var maxAgeUtc = now.Add(-BestBuyDefaults.MaxOrdersAge);
        // Clamps the start so the request never reaches back further than MaxOrdersAge.
        if (fromUtc < maxAgeUtc)
            fromUtc = maxAgeUtc;

        var offset = 0;
        var sequenceStartUtc = now;

        //continue a previous run only while the watermark is unchanged
        if (_orderImportResumePoints.TryGetValue(account.Id, out var resume) && resume.WatermarkUtc == watermarkUtc)
        {
            // A resume point counts only while the watermark is unchanged. It restores the start
            // date, offset and sequence start, so the new run requests the next page of the same
            // feed.
            fromUtc = resume.FromUtc;
            offset = resume.Offset;
            sequenceStartUtc = resume.SequenceStartUtc;
        }

        var complete = false;

        // Reads at most MaxOrderPagesPerRun pages; leaving the loop without reaching the end
        // leaves complete false.
        for (var page = 0; page < BestBuyDefaults.MaxOrderPagesPerRun; page++)
        {
            var response = await _bestBuyHttpClient.GetOrdersAsync(account, startDate: fromUtc, limit: BestBuyDefaults.OrdersPageSize, offset: offset);

            if (!response.IsSuccess)
            {
                // A failed page stops paging. The offset is kept, so the next run retries that
                // same page.
                hadErrors = true;

                result.Errors.Add($"{account.Name}: {response.Error}");

                await _logService.LogAsync(account, BestBuyLogType.OrderImport, BestBuyLogLevel.Error,
                    $"Unable to retrieve BestBuy orders: {response.Error}", response.FormatDetails());

                break;
            }

            var infos = (response.Data?.Orders ?? []).Where(item => !string.IsNullOrWhiteSpace(item?.OrderId)).ToList();

            //page-sized database prefetch instead of one import-record lookup per order
            var records = await _bestBuyOrderService.GetByBestBuyOrderIdsAsync(account.Id, infos.Select(item => item.OrderId.Trim()).ToList());

            foreach (var info in infos)
            {
                records.TryGetValue(info.OrderId.Trim(), out var record);

                // A true result from ProcessOrderAsync is counted as an error, which holds back
                // the watermark.
                if (await ProcessOrderAsync(account, info, record, result))
                    hadErrors = true;
            }

            //the feed is complete on an empty page or once the reported total count has been reached
            var pageCount = response.Data?.Orders?.Count ?? 0;

            // Example: with a reported total of 250 and pages of 100, 100 and 50 orders, the
            // offset goes 100, 200, 250, and the feed completes on the third page.
            offset += pageCount;

            if (pageCount == 0 || offset >= (response.Data?.TotalCount ?? 0))
            {
                complete = true;

                break;
            }
        }

        //reconcile accepted orders before deciding whether the feed can advance
        await ReconcileOrdersAsync(account, result);

        // Reconciliation has already run even when paging failed or hit the page limit. Here the
        // resume point is saved and the method returns with the watermark untouched.
        if (!complete)
        {
            //store the resume point and keep the watermark so the next run continues this feed
            _orderImportResumePoints[account.Id] = (watermarkUtc, fromUtc, offset, sequenceStartUtc);

            return;
        }

        //move the watermark to the start of this feed sequence
        _orderImportResumePoints.TryRemove(account.Id, out _);

        // With errors, the resume point is already cleared, so the next run starts again from the
        // old watermark at offset 0. Without errors, the watermark becomes the time the sequence
        // began, so orders placed during the feed fall inside the next window.
        if (!hadErrors)
        {
            account.LastOrdersSyncUtc = sequenceStartUtc;

            await _accountService.UpdateAccountAsync(account);
        }
    }

    /// <summary>
    /// Imports BestBuy orders
    /// </summary>
    /// <param name="accountId">Account identifier; pass null to process all accounts</param>
    /// <param name="waitForRun">Whether to wait briefly for another import to finish before reporting busy</param>
    /// <returns>Run result</returns>
    public virtual async Task<BestBuyRunResult> ImportOrdersAsync(int? accountId = null, bool waitForRun = false)
    {
        var result = new BestBuyRunResult();

        // Waits up to ManualRunWait when asked, otherwise tries once. If the lock is not obtained,
        // the result is flagged IsBusy and no account is touched.
        if (!await _orderImportLock.WaitAsync(waitForRun ? BestBuyDefaults.ManualRunWait : TimeSpan.Zero))
        {
            result.IsBusy = true;

            return result;
        }

        try
        {
            // A license error ends the whole run; finally still releases the lock.
            var licenseError = await CheckLicenseAsync();
            if (!string.IsNullOrEmpty(licenseError))
            {
                result.Errors.Add(licenseError);

                return result;
            }

            var accounts = await GetActiveAccountsAsync(accountId, account => account.ImportOrders);

            foreach (var account in accounts)
            {
                // Exceptions are caught per account, so one failing account does not stop the
                // rest.
                try
                {
                    await ImportAccountOrdersAsync(account, result);
                }
                catch (Exception exception)
                {
                    result.Errors.Add($"{account.Name}: {exception.Message}");

                    await _logService.LogAsync(account, BestBuyLogType.OrderImport, BestBuyLogLevel.Error,
                        $"Unable to import BestBuy orders for {account.Name}: {exception.Message}", exception.ToString());
                }
            }
        }
        finally
        {
            _orderImportLock.Release();
        }

        return result;
    }

    /// <summary>
    /// Queues skipped or failed import records for another import attempt
    /// </summary>
    /// <param name="recordIds">Identifiers of import records</param>
    /// <returns>Number of queued records</returns>
    public virtual async Task<int> RetryImportAsync(IList<int> recordIds)
    {
        var queued = 0;

        foreach (var record in await _bestBuyOrderService.GetByIdsAsync(recordIds))
        {
            // Only records with no linked order and in Skipped or Failed state are deleted. A
            // later feed page containing that order then finds no record and hands it to
            // ProcessOrderAsync with none. The count returned is the number of deleted records.
            if (record.OrderId <= 0 && (record.ImportStatus == BestBuyOrderImportStatus.Skipped || record.ImportStatus == BestBuyOrderImportStatus.Failed))
            {
                await _bestBuyOrderService.DeleteAsync(record);
                queued++;
            }
        }

        return queued;
    }

    /// <summary>
    /// Cancels the imported marketplace order when BestBuy permits it, otherwise records a local note
    /// </summary>
    /// <param name="order">nopCommerce order</param>
    public virtual async Task CancelOrderOnBestBuyAsync(Order order)
    {
        var record = await _bestBuyOrderService.GetByOrderIdAsync(order.Id);
        // Orders with no import record, or a record not in Imported state, are ignored.
        if (record == null || record.ImportStatus != BestBuyOrderImportStatus.Imported)
            return;

        // Outside the shipping state nothing is sent to Best Buy; the record is only marked as
        // needing no shipment.
        if (record.MiraklState != BestBuyDefaults.OrderStateShipping)
        {
            if (record.ShipmentStatus != BestBuyShipmentStatus.NotRequired)
            {
                record.ShipmentStatus = BestBuyShipmentStatus.NotRequired;
                await _bestBuyOrderService.UpdateAsync(record);
            }

            return;
        }

        var account = await _accountService.GetAccountByIdAsync(record.AccountId);
        // A record whose shipment is Sent counts as shipped and blocks a remote cancellation.
        var shipped = record.ShipmentStatus == BestBuyShipmentStatus.Sent;

        //only send a cancellation request when it is required, allowed by the account configuration and possible according to the BestBuy state
        if (account == null || !account.CancelOnBestBuy || !record.CanCancel || shipped || !BestBuyAccountService.HasCredentials(account))
        {
            await AddOrderNoteAsync(order.Id, $"BestBuy order {record.BestBuyOrderId} remains open in BestBuy. Cancel it in your BestBuy account if it is no longer required.");

            await _logService.LogAsync(account, BestBuyLogType.Cancellation, BestBuyLogLevel.Warning,
                $"Order {order.CustomOrderNumber} was cancelled in nopCommerce. BestBuy order {record.BestBuyOrderId} was not automatically cancelled.", orderId: order.Id, sku: record.BestBuyOrderId);

            return;
        }

        // The license is checked after eligibility, so ineligible orders get the "remains open"
        // note instead of a license note.
        var licenseError = await CheckLicenseAsync();
        if (!string.IsNullOrEmpty(licenseError))
        {
            await AddOrderNoteAsync(order.Id, $"BestBuy cancellation was skipped. {licenseError} BestBuy order {record.BestBuyOrderId} remains open.");

            return;
        }

        var response = await _bestBuyHttpClient.CancelOrderAsync(account, record.BestBuyOrderId);
        if (!response.IsSuccess)
        {
            // The stored error is capped at 4000 characters.
            record.LastError = CommonHelper.EnsureMaximumLength($"Cancellation failed: {response.Error}", 4000);
            await _bestBuyOrderService.UpdateAsync(record);

            await AddOrderNoteAsync(order.Id, $"Cancellation failed: {response.Error}. BestBuy order {record.BestBuyOrderId} remains open.");

            await _logService.LogAsync(account, BestBuyLogType.Cancellation, BestBuyLogLevel.Error,
                $"Unable to cancel BestBuy order {record.BestBuyOrderId}: {response.Error}", response.FormatDetails(), order.Id, 0, record.BestBuyOrderId);

            return;
        }

        // On success the local record takes the cancelled state, needs no shipment and has its
        // last error cleared.
        record.MiraklState = BestBuyDefaults.OrderStateCanceled;
        record.ShipmentStatus = BestBuyShipmentStatus.NotRequired;
        record.LastError = null;
        await _bestBuyOrderService.UpdateAsync(record);

        await AddOrderNoteAsync(order.Id, "BestBuy order was cancelled successfully.");

        await _logService.LogAsync(account, BestBuyLogType.Cancellation, BestBuyLogLevel.Information,
            $"Order {order.CustomOrderNumber} cancelled in BestBuy order {record.BestBuyOrderId}.", response.FormatDetails(), order.Id, 0, record.BestBuyOrderId);
    }

    #endregion
}
