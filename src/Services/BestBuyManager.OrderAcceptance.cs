/*
 * Accepts or refuses the order lines Best Buy has waiting for acceptance, then stores the order
 * and its lines locally. AcceptOrderAsync collects the waiting lines and asks
 * GetRefusalReasonAsync whether each one can be fulfilled, based on product mapping and available
 * stock. It sends a single acceptance request, retrying with every line accepted when partial
 * acceptance is refused. It then saves the order record with an Imported, Cancelled, Skipped or
 * Failed status. SaveOrderLinesAsync merges the incoming lines into the stored ones by line id and
 * reports which existing lines changed state. Afterwards each stored line is stamped with its
 * Accepted or Refused decision.
 */
using System.Text.Json;
using MelveVo.Plugin.Marketplace.BestBuy.Api;
using MelveVo.Plugin.Marketplace.BestBuy.Domain;
using Nop.Core.Caching;
using Nop.Data;
using System.Collections;
using System.Collections.Concurrent;
using System.Linq.Expressions;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Services.Catalog;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Seo;

namespace MelveVo.Plugin.Marketplace.BestBuy.Services;

public partial class BestBuyManager
{
    #region Utilities
    /// <summary>
    /// Upserts the order's lines from the marketplace payload and returns all stored lines,
    /// including ones absent from the payload. It also returns the existing lines whose state
    /// changed, paired with their previous state, so callers can react to transitions; newly
    /// inserted lines are never reported as changed.
    /// </summary>
    protected virtual async Task<(IList<BestBuyOrderLine> Lines, IList<(BestBuyOrderLine Line, string PreviousState)> Changed)> SaveOrderLinesAsync(
        BestBuyOrder record,
        ShopOrder info)
    {
        var lines = (await _bestBuyOrderService.GetLinesAsync(record.Id)).ToList();
        var changed = new List<(BestBuyOrderLine Line, string PreviousState)>();
        foreach (var item in info.OrderLines ?? new List<OrderLine>())
        {
            // Lines without a usable id cannot be matched or stored, so they are ignored; ids are
            // trimmed and compared case-insensitively against stored lines.
            if (string.IsNullOrWhiteSpace(item?.OrderLineId))
                continue;

            var lineId = item.OrderLineId.Trim();
            var line = lines.FirstOrDefault(x => string.Equals(x.OrderLineId, lineId, StringComparison.InvariantCultureIgnoreCase));
            var isNewLine = line is null;
            line ??= new BestBuyOrderLine
            {
                BestBuyOrderId = record.Id,
                OrderLineId = CommonHelper.EnsureMaximumLength(lineId, 50)
            };

            var previousState = line.MiraklState;
            var nextState = CommonHelper.EnsureMaximumLength(item.OrderLineState?.Trim(), 30);
            // Canceled and refunded quantities are totals over all entries, with null entries or
            // quantities counted as zero; for example, cancelations of 1 and null give 1.
            var canceledQuantity = item.Cancelations?.Sum(cancelation => cancelation?.Quantity ?? 0) ?? 0;
            var refundedQuantity = item.Refunds?.Sum(refund => refund?.Quantity ?? 0) ?? 0;
            // A new line has no previous state, so only existing lines can count as state-changed.
            var stateChanged = !isNewLine && !string.Equals(previousState, nextState, StringComparison.InvariantCultureIgnoreCase);

            // A line is written only when something tracked differs or it is not yet linked to an
            // order item (OrderItemId at or below zero), so unchanged linked lines cause no
            // database writes.
            if (isNewLine || stateChanged || line.QuantityCanceled != canceledQuantity || line.QuantityRefunded != refundedQuantity || line.OrderItemId <= 0)
            {
                // Commercial details such as SKU, title, quantity, prices, taxes and commission
                // are copied only while the line is unlinked (OrderItemId exactly zero), so once
                // it is tied to an order item they stay fixed and only state and canceled or
                // refunded quantities follow the marketplace. Null numeric values keep the stored
                // value.
                if (line.OrderItemId == 0)
                {
                    line.OrderLineIndex = item.OrderLineIndex ?? line.OrderLineIndex;
                    line.BestBuyOfferId = item.OfferId ?? line.BestBuyOfferId;
                    line.OfferSku = CommonHelper.EnsureMaximumLength(item.OfferSku?.Trim(), 100);
                    line.ProductSku = CommonHelper.EnsureMaximumLength(item.ProductSku?.Trim(), 50);
                    line.ProductTitle = CommonHelper.EnsureMaximumLength(item.ProductTitle?.Trim(), 400);
                    line.Quantity = item.Quantity ?? line.Quantity;
                    line.PriceUnit = item.PriceUnit ?? line.PriceUnit;
                    line.Price = item.Price ?? line.Price;
                    line.TaxAmount = SumTaxes(item.Taxes);
                    line.ShippingPrice = item.ShippingPrice ?? line.ShippingPrice;
                    line.ShippingTaxAmount = SumTaxes(item.ShippingTaxes);
                    line.TotalCommission = item.TotalCommission ?? line.TotalCommission;
                }

                line.MiraklState = nextState;
                line.QuantityCanceled = canceledQuantity;
                line.QuantityRefunded = refundedQuantity;
                // New lines are inserted and added to the returned list; existing lines are
                // updated and, on a state change, reported with their old state.
                if (isNewLine)
                {
                    await _bestBuyOrderService.InsertLineAsync(line);
                    lines.Add(line);
                }
                else
                {
                    if (stateChanged)
                        changed.Add((line, previousState));

                    await _bestBuyOrderService.UpdateLineAsync(line);
                }
            }
        }

        // The result is sorted by OrderLineIndex, so it follows the marketplace line order
        // regardless of storage order.
        return (lines.OrderBy(line => line.OrderLineIndex).ToList(), changed);
    }

    /// <summary>
    /// Returns null to accept the line or a text reason to refuse it. An unmapped product is
    /// refused only when the account's unknown-product behaviour is SkipOrder; otherwise it is
    /// accepted.
    /// </summary>
    protected virtual async Task<string> GetRefusalReasonAsync(BestBuyAccount account, OrderLine line)
    {
        var (product, combination) = await FindKnownOrderLineProductAsync(account, line);
        if (product is null)
        {
            return account.UnknownProductBehaviour == UnknownProductBehaviour.SkipOrder
                ? $"Line {line.OrderLineIndex} with SKU {line.OfferSku} is not mapped to a NopCommerce product."
                : null;
        }

        // Stock is checked only when the account refuses out-of-stock lines. A null available
        // stock never refuses. A null requested quantity counts as zero. For example, 2 available
        // and 3 requested gives a refusal, while 3 available and 3 requested is accepted.
        if (!account.RefuseWhenOutOfStock)
            return null;

        var availableStock = await _offerBuilder.GetAvailableStockAsync(product, combination);
        var requestedQuantity = line.Quantity ?? 0;
        return availableStock.HasValue && availableStock.Value < requestedQuantity
            ? $"Line {line.OrderLineIndex} with SKU {line.OfferSku} has only {availableStock.Value} available unit(s), requested {requestedQuantity}."
            : null;
    }

    /// <summary>
    /// The returned flag is true only for an acceptance failure that should count as an error;
    /// "nothing to accept" and non-actionable order states return false.
    /// </summary>
    protected virtual async Task<(BestBuyOrder Order, bool Failed)> AcceptOrderAsync(BestBuyAccount account, ShopOrder info, BestBuyOrder record)
    {
        var orderId = info.OrderId.Trim();
        // Only lines in the exact waiting-acceptance state (case-sensitive comparison) take part;
        // with none, the record is returned untouched and nothing is sent.
        var waitingLines = (info.OrderLines ?? new List<OrderLine>())
            .Where(line => !string.IsNullOrWhiteSpace(line?.OrderLineId)
                           && line.OrderLineState == BestBuyDefaults.OrderStateWaitingAcceptance)
            .ToList();

        if (!waitingLines.Any())
            return (record, false);

        var request = new AcceptOrderRequest();
        var reasons = new List<string>();
        foreach (var line in waitingLines)
        {
            var reason = await GetRefusalReasonAsync(account, line);
            if (!string.IsNullOrEmpty(reason))
                reasons.Add(reason);

            // Every waiting line is sent, refused ones included, with Accepted set from whether a
            // refusal reason was found.
            request.OrderLines.Add(new AcceptOrderLine
            {
                Id = line.OrderLineId.Trim(),
                Accepted = string.IsNullOrEmpty(reason)
            });
        }

        var response = await _bestBuyHttpClient.AcceptOrderAsync(account, orderId, request);
        var details = response.FormatDetails();

        // The retry happens only when partial acceptance is disabled and at least one line was
        // refused. After it every line counts as accepted, so the refusal reasons remain only in
        // the log text. If that error arrives with all lines already accepted, no retry is made
        // and the failure branch below handles it.
        if (response.HasErrorCode(BestBuyDefaults.ErrorPartialAcceptanceDisabled)
            && request.OrderLines.Any(line => !line.Accepted))
        {
            await _logService.LogAsync(account, BestBuyLogType.Acceptance, BestBuyLogLevel.Warning,
                $"Order {orderId} partial acceptance is disabled; retrying with all lines accepted and storing refusal reasons in NopCommerce. Reasons: {string.Join(" | ", reasons)}",
                details, sku: orderId);

            foreach (var line in request.OrderLines)
                line.Accepted = true;

            response = await _bestBuyHttpClient.AcceptOrderAsync(account, orderId, request);
            details = response.FormatDetails();
        }

        if (!response.IsSuccess)
        {
            // Invalid-state or not-found errors mean the order can no longer be acted on, so it is
            // saved as Skipped with its lines and not reported as failed. The linked order id is
            // kept from the existing record, or 0 if there is none.
            if (response.HasErrorCode(BestBuyDefaults.ErrorOrderInvalidState)
                || response.HasErrorCode(BestBuyDefaults.ErrorOrderNotFound))
            {
                record = await SaveOrderRecordAsync(account, record, info, BestBuyOrderImportStatus.Skipped,
                    record?.OrderId ?? 0, BestBuyShipmentStatus.NotRequired,
                    $"MCI did not accept this order in its current state. Mirakl error: {response.Error}");

                await SaveOrderLinesAsync(record, info);
                await _logService.LogAsync(account, BestBuyLogType.Acceptance, BestBuyLogLevel.Warning,
                    $"Order {orderId} was not imported by NopCommerce because Mirakl rejected acceptance with a state that is no longer actionable. Mirakl error: {response.Error}",
                    details, sku: orderId);

                return (record, false);
            }

            // Any other error marks the record Failed and returns true; the lines are not saved in
            // this branch.
            var error = $"Failed to accept order. Mirakl error: {response.Error}";
            record = await SaveOrderRecordAsync(account, record, info, BestBuyOrderImportStatus.Failed,
                record?.OrderId ?? 0, BestBuyShipmentStatus.NotRequired, error);
            await _logService.LogAsync(account, BestBuyLogType.Acceptance, BestBuyLogLevel.Error,
                $"Failed to accept order {orderId}. {error}", details, sku: orderId);

            return (record, true);
        }

        // For example, 3 waiting lines with 1 refused give acceptedCount 2 and refused 1: the
        // order is saved as Imported and logged as a warning. With all 3 refused it is saved as
        // Cancelled, with the causes in lastError.
        var acceptedCount = request.OrderLines.Count(line => line.Accepted);
        var refused = request.OrderLines.Count - acceptedCount;
        var reasonText = string.Join(" | ", reasons);
        record = await SaveOrderRecordAsync(account, record, info,
            acceptedCount == 0 ? BestBuyOrderImportStatus.Cancelled : BestBuyOrderImportStatus.Imported,
            shipmentStatus: BestBuyShipmentStatus.NotRequired,
            lastError: acceptedCount == 0 ? $"Every order line was refused. Causes: {reasonText}" : null);
        // The acceptance time is set on the record SaveOrderRecordAsync returned, and that record
        // is updated again.
        record.AcceptedOnUtc = DateTime.UtcNow;
        await _bestBuyOrderService.UpdateAsync(record);

        // Decisions are written only to stored lines that were part of the request, matched
        // case-insensitively by id; lines that were not waiting keep their existing decision.
        var lines = (await SaveOrderLinesAsync(record, info)).Lines;
        foreach (var line in lines)
        {
            var requestLine = request.OrderLines.FirstOrDefault(item => string.Equals(item.Id, line.OrderLineId, StringComparison.InvariantCultureIgnoreCase));
            if (requestLine is not null)
            {
                line.Decision = requestLine.Accepted ? "Accepted" : "Refused";
                await _bestBuyOrderService.UpdateLineAsync(line);
            }
        }

        await _logService.LogAsync(account, BestBuyLogType.Acceptance,
            refused > 0 ? BestBuyLogLevel.Warning : BestBuyLogLevel.Information,
            $"Order {orderId} was accepted in MCI. Imported lines: {acceptedCount}; refused lines: {refused}.{(string.IsNullOrEmpty(reasonText) ? string.Empty : $" Causes: {reasonText}.")}",
            details, sku: orderId);

        return (record, false);
    }
    #endregion
}
