/*
 * Routes one Best Buy order through import handling, based on its local tracking record and its
 * marketplace state, and tallies the outcome in the shared run result. An order already linked to
 * a nopCommerce order is only refreshed. Otherwise the order takes one branch by state: placed
 * before the import cutoff, waiting for acceptance, waiting for debit, shipping or shipped, or
 * refused, canceled or staging. Acceptance goes through AcceptOrderAsync and order creation
 * through CreateOrderAsync. The tracking record is written through SaveOrderRecordAsync, or
 * through ApplyOrderInfo followed by an update. The result is true only when the order ends up
 * counted as failed.
 */
using System.Globalization;
using MelveVo.Plugin.Marketplace.BestBuy.Api;
using MelveVo.Plugin.Marketplace.BestBuy.Domain;
using Nop.Core;

namespace MelveVo.Plugin.Marketplace.BestBuy.Services;

public partial class BestBuyManager
{
    #region Order Import

    /// <summary>
    /// Returns true only on failure; skipped and successful orders both return false. With a usable
    /// id, each call adds one to Processed and one to one of Succeeded, Skipped or Failed.
    /// </summary>
    public async Task<bool> ProcessOrderAsync(BestBuyAccount account, ShopOrder info, BestBuyOrder record, BestBuyRunResult result)
    {
        // A missing order or a blank id is ignored, and no counter changes.
        if (string.IsNullOrWhiteSpace(info?.OrderId))
            return false;

        var bestBuyOrderId = info.OrderId.Trim();
        var state = info.OrderState?.Trim();
        // Counted before the try block, so orders that throw are still counted as processed.
        result.Processed++;

        try
        {
            // A record already linked to a nopCommerce order is only refreshed, whatever the
            // current marketplace state, and counts as a success.
            if (record?.ImportStatus == BestBuyOrderImportStatus.Imported && record.OrderId > 0)
            {
                await UpdateImportedOrderAsync(account, record, info);
                result.Succeeded++;
                return false;
            }

            // An order without a creation date passes this check. An older order is stored as
            // skipped once; later passes refresh only the marketplace fields, so the cutoff
            // message from the first pass stays.
            if (account.ImportOrdersFromUtc != null && info.CreatedDate.HasValue && info.CreatedDate.Value < account.ImportOrdersFromUtc.Value)
            {
                if (record?.ImportStatus != BestBuyOrderImportStatus.Skipped)
                    await SaveOrderRecordAsync(
                        account,
                        record,
                        info,
                        BestBuyOrderImportStatus.Skipped,
                        shipmentStatus: BestBuyShipmentStatus.NotRequired,
                        lastError: "Order created before import cutoff " + account.ImportOrdersFromUtc.Value.ToString("u", CultureInfo.InvariantCulture) + ".");
                else
                {
                    ApplyOrderInfo(record, info);
                    await _bestBuyOrderService.UpdateAsync(record);
                }

                result.Skipped++;
                return false;
            }

            // The order is accepted at most once, and only when the account has auto-accept on.
            // Otherwise any existing record is refreshed and the order counts as skipped.
            if (state == BestBuyDefaults.OrderStateWaitingAcceptance)
            {
                if (record?.AcceptedOnUtc != null || !account.AutoAcceptOrders)
                {
                    if (record != null)
                    {
                        ApplyOrderInfo(record, info);
                        await _bestBuyOrderService.UpdateAsync(record);
                    }

                    result.Skipped++;
                    return false;
                }

                var acceptance = await AcceptOrderAsync(account, info, record);
                // AcceptOrderAsync can return no record without failing; that case counts as a
                // skip rather than a success.
                record = acceptance.Order;
                if (acceptance.Failed)
                    result.Failed++;
                else if (record == null)
                    result.Skipped++;
                else
                    result.Succeeded++;

                return acceptance.Failed;
            }

            // A debit-pending order gets an Accepted record with no linked nopCommerce order (id
            // 0). Its lines are rewritten on every pass, but only the pass that first sets
            // Accepted counts as a success.
            if (state == BestBuyDefaults.OrderStateWaitingDebit || state == BestBuyDefaults.OrderStateWaitingDebitPayment)
            {
                if (record?.ImportStatus != BestBuyOrderImportStatus.Accepted)
                {
                    record = await SaveOrderRecordAsync(
                        account,
                        record,
                        info,
                        BestBuyOrderImportStatus.Accepted,
                        0,
                        BestBuyShipmentStatus.NotRequired);
                    await SaveOrderLinesAsync(record, info);
                    result.Succeeded++;
                }
                else
                {
                    ApplyOrderInfo(record, info);
                    await _bestBuyOrderService.UpdateAsync(record);
                    await SaveOrderLinesAsync(record, info);
                    result.Skipped++;
                }

                return false;
            }

            // These are the only states that lead to a nopCommerce order. CreateOrderAsync sets
            // ImportStatus, and any status other than Imported or Skipped is logged as an error
            // and counted as a failure.
            if (state == BestBuyDefaults.OrderStateShipping || BestBuyDefaults.ShippedLineStates.Contains(state))
            {
                record = await CreateOrderAsync(account, info, record);
                switch (record.ImportStatus)
                {
                    case BestBuyOrderImportStatus.Imported:
                        result.Succeeded++;
                        return false;
                    case BestBuyOrderImportStatus.Skipped:
                        await _logService.LogAsync(account, BestBuyLogType.OrderImport, BestBuyLogLevel.Warning,
                            $"Best Buy order {bestBuyOrderId} was not imported. {record.LastError}", null, 0, 0, bestBuyOrderId);
                        result.Skipped++;
                        return false;
                    default:
                        await _logService.LogAsync(account, BestBuyLogType.OrderImport, BestBuyLogLevel.Error,
                            $"Best Buy order {bestBuyOrderId} was not imported. {record.LastError}", null, 0, 0, bestBuyOrderId);
                        result.Failed++;
                        return true;
                }
            }

            if (state == BestBuyDefaults.OrderStateRefused || state == BestBuyDefaults.OrderStateCanceled || state == BestBuyDefaults.OrderStateStaging)
            {
                // The record is rewritten, with its lines and a warning, only when it is not yet
                // skipped or its stored state differs case-insensitively from this one. So polling
                // the same canceled order again only refreshes it and logs nothing new.
                if (record?.ImportStatus != BestBuyOrderImportStatus.Skipped || !string.Equals(record.MiraklState, state, StringComparison.InvariantCultureIgnoreCase))
                {
                    record = await SaveOrderRecordAsync(
                        account,
                        record,
                        info,
                        BestBuyOrderImportStatus.Skipped,
                        shipmentStatus: BestBuyShipmentStatus.NotRequired,
                        lastError: $"{state} orders are not imported.");
                    await SaveOrderLinesAsync(record, info);
                    await _logService.LogAsync(account, BestBuyLogType.OrderImport, BestBuyLogLevel.Warning,
                        $"Best Buy order {bestBuyOrderId} was not imported because state is {state}.", null, 0, 0, bestBuyOrderId);
                }
                else
                {
                    ApplyOrderInfo(record, info);
                    await _bestBuyOrderService.UpdateAsync(record);
                }

                result.Skipped++;
                return false;
            }

            // Any other state counts as skipped, and no record is created or changed.
            result.Skipped++;
            return false;
        }
        catch (Exception ex)
        {
            // Counted first, so the order is tallied as failed even if the error handling below
            // throws.
            result.Failed++;
            // The stored record is looked up by Best Buy id instead of using the local variable,
            // so the choice below rests on what is persisted.
            var existingByBestBuyId = (await _bestBuyOrderService.GetByBestBuyOrderIdsAsync(account.Id, new List<string> { bestBuyOrderId }))
                .Values.FirstOrDefault();
            // When a nopCommerce order is already linked, only the error text is stored. Going
            // through SaveOrderRecordAsync would reset OrderId to 0 and the status to Failed,
            // dropping the link.
            if (existingByBestBuyId?.OrderId > 0)
            {
                existingByBestBuyId.LastError = CommonHelper.EnsureMaximumLength($"Import failed: {ex.Message}", 4000);
                await _bestBuyOrderService.UpdateAsync(existingByBestBuyId);
                await _logService.LogAsync(account, BestBuyLogType.OrderImport, BestBuyLogLevel.Error,
                    $"Best Buy order {bestBuyOrderId} is linked to a nopCommerce order but import failed: {ex.Message}", ex.ToString(),
                    existingByBestBuyId.OrderId, 0, bestBuyOrderId);
            }
            else
            {
                // Otherwise the order is recorded as Failed, and a record is inserted if none
                // exists yet.
                await SaveOrderRecordAsync(
                    account,
                    existingByBestBuyId,
                    info,
                    BestBuyOrderImportStatus.Failed,
                    shipmentStatus: BestBuyShipmentStatus.NotRequired,
                    lastError: ex.Message);
                await _logService.LogAsync(account, BestBuyLogType.OrderImport, BestBuyLogLevel.Error,
                    $"Best Buy order {bestBuyOrderId} import failed: {ex.Message}", ex.ToString(), 0, 0, bestBuyOrderId);
            }

            return true;
        }
    }
    #endregion
}
