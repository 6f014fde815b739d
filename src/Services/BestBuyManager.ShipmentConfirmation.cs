/*
 * Confirms shipment of a marketplace order once every active line is fully covered by shipped
 * store shipments, and sends tracking numbers that appear after that confirmation. The
 * confirmation path reads the local order, the stored marketplace lines and the shipments, sums
 * the shipped quantities per order item, and only then calls the tracking and ship endpoints in
 * that order. Results go back onto the stored order record as ShipmentStatus, retry fields and
 * LastError, and are also written as order notes and log entries. Each outcome is returned as
 * (Sent, Error): a non-null Error is a retryable failure, while (false, null) means the record was
 * settled or left waiting.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Globalization;
using System.Security.Cryptography;
using FluentValidation;
using MelveVo.Plugin.Marketplace.BestBuy.Api;
using MelveVo.Plugin.Marketplace.BestBuy.Domain;
using Microsoft.Extensions.Primitives;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Tax;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Discounts;
using Nop.Services.Helpers;
using Nop.Services.Media;
using Nop.Services.Orders;
using Nop.Services.Shipping;
using Nop.Services.Tax;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Marketplace.BestBuy.Services;

/// <summary>
/// Main Best Buy integration workflow.
/// </summary>
public partial class BestBuyManager
{
    /// <summary>
    /// Sends the shipment confirmation of a Best Buy order once all its lines have shipped.
    /// </summary>
    protected virtual async Task<(bool Sent, string Error)> SendOrderShipmentAsync(
        BestBuyAccount account,
        BestBuyOrder record)
    {
        // A missing, deleted or cancelled local order makes the confirmation unnecessary, and the
        // record is closed as NotRequired without a call to the marketplace.
        var order = await _orderService.GetOrderByIdAsync(record.OrderId);
        if (order == null || order.Deleted || order.OrderStatus == OrderStatus.Cancelled)
        {
            record.ShipmentStatus = BestBuyShipmentStatus.NotRequired;
            await _bestBuyOrderService.UpdateAsync(record);
            return (false, null);
        }

        // Only a record still in the shipping state can be confirmed; any other state is recorded
        // once in a note and the record is closed.
        if (record.MiraklState != BestBuyDefaults.OrderStateShipping)
        {
            record.ShipmentStatus = BestBuyShipmentStatus.NotRequired;
            await _bestBuyOrderService.UpdateAsync(record);
            await AddOrderNoteAsync(order.Id, $"Best Buy shipment confirmation was not sent because Best Buy order state is {record.MiraklState}.");
            return (false, null);
        }

        // Only lines linked to a local order item and still in the shipping state take part; the
        // same filtered list is marked shipped on success.
        var lines = (await _bestBuyOrderService.GetLinesAsync(record.Id))
            .Where(line => line.OrderItemId > 0 && line.MiraklState == BestBuyDefaults.OrderStateShipping)
            .ToList();

        // Only shipments that have a shipped date count, ordered by that date and then by Id, so
        // the last element is the most recent shipment.
        var shipments = (await _shipmentService.GetShipmentsByOrderIdAsync(order.Id))
            .Where(shipment => shipment.ShippedDateUtc.HasValue)
            .OrderBy(shipment => shipment.ShippedDateUtc)
            .ThenBy(shipment => shipment.Id)
            .ToList();

        var shippedQuantities = new Dictionary<int, int>();
        foreach (var shipment in shipments)
        {
            var items = await _shipmentService.GetShipmentItemsByShipmentIdAsync(shipment.Id);
            foreach (var item in items)
            {
                // Quantities add up across all shipped shipments: an item shipped as 2 and then as
                // 3 totals 5.
                shippedQuantities[item.OrderItemId] = shippedQuantities.GetValueOrDefault(item.OrderItemId) + item.Quantity;
            }
        }

        // With lines but no shipped shipment the record waits; with no eligible lines there is
        // nothing to confirm.
        if (!lines.Any() || !shipments.Any())
        {
            record.ShipmentStatus = lines.Any()
                ? BestBuyShipmentStatus.WaitingForShipment
                : BestBuyShipmentStatus.NotRequired;
            await _bestBuyOrderService.UpdateAsync(record);
            return (false, null);
        }

        // A line is incomplete while shipped < max(0, Quantity - QuantityCanceled): ordered 5 with
        // 1 cancelled needs 4, so shipping 3 keeps it waiting, and a fully cancelled line never
        // blocks.
        var partial = lines
            .Where(line => shippedQuantities.GetValueOrDefault(line.OrderItemId) < Math.Max(0, line.Quantity - line.QuantityCanceled))
            .ToList();

        if (partial.Any())
        {
            // A non-empty LastError suppresses the note, so a waiting order gets one note rather
            // than one per run until LastError is cleared.
            if (string.IsNullOrEmpty(record.LastError))
            {
                await AddOrderNoteAsync(order.Id, $"Best Buy shipment confirmation is waiting until all Best Buy lines have an active shipment. Remaining lines: {FormatLines(partial)}.");
                record.LastError = $"Waiting for shipment quantity for Best Buy lines: {FormatLines(partial)}";
            }

            record.ShipmentStatus = BestBuyShipmentStatus.WaitingForShipment;
            await _bestBuyOrderService.UpdateAsync(record);
            return (false, null);
        }

        var latestShipment = shipments.Last();
        // The latest shipment's tracking number is preferred; when that returns null, the last
        // non-empty number in ship-date order is used instead.
        var trackingNumber = GetTrackingNumber(latestShipment) ?? shipments.Select(GetTrackingNumber).LastOrDefault(number => !string.IsNullOrEmpty(number));
        var trackingNumbers = shipments
            .Select(GetTrackingNumber)
            .Where(number => !string.IsNullOrEmpty(number))
            .Distinct()
            .ToList();
        var carrier = GetCarrier(account, order);
        var request = BuildTrackingRequest(account, carrier, trackingNumber);

        // The notes about several or missing tracking numbers are written only on the first
        // attempt, so scheduled retries do not repeat them.
        if (record.ShipmentAttempts == 0)
        {
            if (trackingNumbers.Count > 1)
            {
                await AddOrderNoteAsync(
                    order.Id,
                    $"Best Buy: several shipments have tracking numbers: {string.Join(", ", trackingNumbers)}. Sending latest tracking number {trackingNumber} to Best Buy.");
            }

            if (string.IsNullOrEmpty(trackingNumber))
            {
                await AddOrderNoteAsync(order.Id, "Best Buy: no tracking number was found on the shipments.");
            }
        }

        var trackingResponse = await _bestBuyHttpClient.UpdateTrackingAsync(account, record.BestBuyOrderId, request);
        var response = trackingResponse;
        // The order is marked shipped only after the tracking update succeeds; response then holds
        // whichever call failed last, or the ship result.
        if (trackingResponse.IsSuccess)
        {
            response = await _bestBuyHttpClient.ShipOrderAsync(account, record.BestBuyOrderId);
        }

        if (!response.IsSuccess)
        {
            // An invalid-state error means the ship window has ended, so the record is closed as
            // NotRequired and (false, null) is returned, which callers count as skipped, not
            // failed.
            if (response.HasErrorCode(BestBuyDefaults.ErrorOrderInvalidState))
            {
                record.ShipmentStatus = BestBuyShipmentStatus.NotRequired;
                record.LastError = CommonHelper.EnsureMaximumLength(response.Error, 4000);
                await _bestBuyOrderService.UpdateAsync(record);
                await AddOrderNoteAsync(order.Id, $"Best Buy shipment confirmation was not retried because Best Buy ended the order ship window: {response.Error}");
                await _logService.LogAsync(
                    account,
                    BestBuyLogType.Shipment,
                    BestBuyLogLevel.Warning,
                    $"Order {record.BestBuyOrderId} cannot be shipped after the Best Buy ship window ended: {response.Error}",
                    response.FormatDetails(),
                    orderId: order.Id,
                    sku: record.BestBuyOrderId);
                return (false, null);
            }

            // Other failures go through FailShipmentAsync and return the error text; the log
            // details hold both responses when the ship call was made, otherwise only the tracking
            // response.
            await FailShipmentAsync(record, response.Error);
            await _logService.LogAsync(
                account,
                BestBuyLogType.Shipment,
                BestBuyLogLevel.Error,
                $"Order {record.BestBuyOrderId} shipment confirmation failed: {response.Error}",
                ReferenceEquals(trackingResponse, response)
                    ? response.FormatDetails()
                    : trackingResponse.FormatDetails() + Environment.NewLine + Environment.NewLine + response.FormatDetails(),
                orderId: order.Id,
                sku: record.BestBuyOrderId);
            return (false, response.Error);
        }

        // Success clears the retry counter, next-attempt time and LastError, and stores the
        // carrier code capped at 50 characters.
        record.ShipmentStatus = BestBuyShipmentStatus.Sent;
        record.CarrierCode = CommonHelper.EnsureMaximumLength(carrier, 50);
        record.TrackingNumber = trackingNumber;
        record.MiraklState = BestBuyDefaults.OrderStateShipped;
        record.ShipmentAttempts = 0;
        record.NextShipmentAttemptOnUtc = null;
        record.LastError = null;
        await _bestBuyOrderService.UpdateAsync(record);

        foreach (var line in lines)
        {
            line.MiraklState = BestBuyDefaults.OrderStateShipped;
            await _bestBuyOrderService.UpdateLineAsync(line);
        }

        // One round-trip ("O") UTC timestamp is stamped on every shipment; shipments that already
        // carry the attribute keep their earlier value.
        var sentOn = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
        foreach (var shipment in shipments)
        {
            var alreadySent = !string.IsNullOrEmpty(await _genericAttributeService.GetAttributeAsync<string>(
                shipment,
                BestBuyDefaults.ShipmentSentAttribute));
            if (!alreadySent)
            {
                await _genericAttributeService.SaveAttributeAsync(shipment, BestBuyDefaults.ShipmentSentAttribute, sentOn);
            }
        }

        await AddOrderNoteAsync(order.Id, $"Sent shipment confirmation to Best Buy using {carrier} tracking number {trackingNumber}.".Replace("Best Buy", "Best Buy"));
        await _logService.LogAsync(
            account,
            BestBuyLogType.Shipment,
            BestBuyLogLevel.Information,
            $"Order {record.BestBuyOrderId} shipment confirmation completed using {carrier} tracking number {trackingNumber}.".Replace("Best Buy", "Best Buy"),
            trackingResponse.FormatDetails() + Environment.NewLine + Environment.NewLine + response.FormatDetails(),
            orderId: order.Id,
            sku: record.BestBuyOrderId);

        return (true, null);
    }

    /// <summary>
    /// Sends tracking numbers that become available after Best Buy has already been marked shipped.
    /// </summary>
    protected virtual async Task SendLateTrackingNumberAsync(
        BestBuyAccount account,
        BestBuyOrder record,
        Shipment shipment)
    {
        // A late number is sent only when it is non-empty, differs case-insensitively from the
        // number already sent, and the account is active with credentials; the license check must
        // also pass.
        var trackingNumber = GetTrackingNumber(shipment);
        if (string.IsNullOrEmpty(trackingNumber)
            || string.Equals(trackingNumber, record.TrackingNumber, StringComparison.InvariantCultureIgnoreCase)
            || !account.Active
            || !BestBuyAccountService.HasCredentials(account))
        {
            return;
        }

        var license = await CheckLicenseAsync();
        if (!string.IsNullOrEmpty(license))
        {
            return;
        }

        var order = await _orderService.GetOrderByIdAsync(record.OrderId);
        // The carrier stored at confirmation is reused, and it is worked out again from account
        // and order only when none was stored.
        var carrier = string.IsNullOrWhiteSpace(record.CarrierCode) ? GetCarrier(account, order) : record.CarrierCode;
        var response = await _bestBuyHttpClient.UpdateTrackingAsync(
            account,
            record.BestBuyOrderId,
            BuildTrackingRequest(account, carrier, trackingNumber));
        // A failure is only logged and leaves the record unchanged, so the number is tried again
        // only when this method runs again for a shipment.
        if (!response.IsSuccess)
        {
            await _logService.LogAsync(
                account,
                BestBuyLogType.Shipment,
                BestBuyLogLevel.Warning,
                $"Tracking number {trackingNumber} for Best Buy order {record.BestBuyOrderId} could not be sent: {response.Error}.",
                response.FormatDetails(),
                record.OrderId,
                sku: record.BestBuyOrderId);
            return;
        }

        // Storing the sent number makes the equality check above skip it the next time.
        record.TrackingNumber = trackingNumber;
        record.CarrierCode = CommonHelper.EnsureMaximumLength(carrier, 50);
        await _bestBuyOrderService.UpdateAsync(record);
        await AddOrderNoteAsync(record.OrderId, $"Tracking number {trackingNumber} with carrier {carrier} was sent to Best Buy.");
        await _logService.LogAsync(
            account,
            BestBuyLogType.Shipment,
            BestBuyLogLevel.Information,
            $"Tracking number {trackingNumber} for Best Buy order {record.BestBuyOrderId} was sent after shipment confirmation.",
            response.FormatDetails(),
            record.OrderId,
            sku: record.BestBuyOrderId);
    }
}
