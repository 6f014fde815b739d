/*
 * Reconciles a stored Best Buy order record with its nopCommerce order once the marketplace
 * reports newer data. UpdateImportedOrderAsync applies the API info and saves the lines to the
 * record, then loads the linked order. Depending on the Mirakl state, it cancels the order, marks
 * it shipped or completes it, adding order notes and plugin log entries along the way. The record
 * may be persisted several times, but the order is saved only once, near the end, and only when a
 * status was changed.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Marketplace.BestBuy.Api;
using MelveVo.Plugin.Marketplace.BestBuy.Domain;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Marketplace.BestBuy.Services;

/// <summary>
/// Keeps imported Best Buy orders and their nopCommerce orders in sync.
/// </summary>
public partial class BestBuyManager {
    #region Utils

    /// <summary>
    /// Updates the persistent record and the nopCommerce order since Best Buy knows a more recent state than the record.
    /// </summary>
    /// <param name="account">The account which owns the Best Buy order</param>
    /// <param name="record">The persistent record to update</param>
    /// <param name="info">The order information returned by the API</param>
    protected virtual async Task UpdateImportedOrderAsync(BestBuyAccount account, BestBuyOrder record, ShopOrder info) {
        // Captured before ApplyOrderInfo overwrites them, because both are compared later to
        // detect a state change and a newly opened incident.
        var previousState = record.MiraklState;
        var hadIncident = record.HasIncident;
        ApplyOrderInfo(record, info);

        // Returns every saved line plus the changed subset; the changed items are used further
        // down to report lines that have just closed.
        var (lines, changed) = await SaveOrderLinesAsync(record, info);
        // The record is saved before the order lookup, so the API data is kept even when the
        // linked order turns out to be missing.
        await _bestBuyOrderService.UpdateAsync(record);

        var order = await _orderService.GetOrderByIdAsync(record.OrderId);
        if (order == null || order.Deleted) {
            // The imported nopCommerce order no longer exists, abort any further action
            record.ShipmentStatus = BestBuyShipmentStatus.NotRequired;
            await _bestBuyOrderService.UpdateAsync(record);
            return;
        }

        // The comparison ignores case, so "SHIPPED" against "shipped" counts as no change. Two
        // null states compare equal.
        var stateChanged = !string.Equals(previousState, record.MiraklState, StringComparison.InvariantCultureIgnoreCase);
        if (stateChanged) {
            await AddOrderNoteAsync(order.Id, $"Best Buy order state changed from '{previousState}' to '{record.MiraklState}'.");
        }

        var orderChanged = false;
        // Only lines mapped to an order item count. Without the Any guard below, All would be true
        // for an empty list, so an order with no mapped lines is cancelled only through the
        // order-level canceled state.
        var knownLines = lines.Where(line => line.OrderItemId > 0).ToList();

        // The whole Best Buy order was refused, or all product lines are closed
        if (record.MiraklState == BestBuyDefaults.OrderStateCanceled || (knownLines.Any() && knownLines.All(line => IsClosedLineState(line.MiraklState)))) {
            record.ShipmentStatus = BestBuyShipmentStatus.NotRequired;
            await _bestBuyOrderService.UpdateAsync(record);

            // Cancel the nopCommerce order if the shop owner has not decided otherwise
            if (order.OrderStatus != OrderStatus.Cancelled) {
                // Automatic cancellation (with customer notification) happens only while nothing
                // has shipped. A shipped or delivered order just gets a note and a warning log
                // asking for review.
                if (order.ShippingStatus is ShippingStatus.ShippingNotRequired or ShippingStatus.NotYetShipped) {
                    try {
                        await _orderProcessingService.CancelOrderAsync(order, true);

                        await AddOrderNoteAsync(order.Id, $"The Best Buy order was {record.MiraklState}, the nopCommerce order has been cancelled.");
                        await _logService.LogAsync(account, BestBuyLogType.OrderCancellation, BestBuyLogLevel.Information, $"Best Buy order {record.BestBuyOrderId} was {record.MiraklState}, nopCommerce order #{order.CustomOrderNumber} has been cancelled.", null, order.Id, 0, record.BestBuyOrderId);
                    } catch (Exception exception) {
                        await AddOrderNoteAsync(order.Id, $"The Best Buy order was {record.MiraklState}, the nopCommerce order could not be cancelled automatically: {exception.Message}");
                        await _logService.LogAsync(account, BestBuyLogType.OrderCancellation, BestBuyLogLevel.Warning, $"Best Buy order {record.BestBuyOrderId} was {record.MiraklState}, but nopCommerce order #{order.CustomOrderNumber} could not be cancelled: {exception.Message}", exception.ToString(), order.Id, 0, record.BestBuyOrderId);
                    }
                } else {
                    await AddOrderNoteAsync(order.Id, $"The Best Buy order was {record.MiraklState}.");
                    await _logService.LogAsync(account, BestBuyLogType.OrderCancellation, BestBuyLogLevel.Warning, $"Best Buy order {record.BestBuyOrderId} was {record.MiraklState}, the nopCommerce order #{order.CustomOrderNumber} needs review.", null, order.Id, 0, record.BestBuyOrderId);
                }
            }

            // This return skips everything below, so a cancelled record gets no closed-line
            // report, no incident note and no state-change log entry. The state-change note added
            // earlier is still kept.
            return;
        }

        if (BestBuyDefaults.ShippedLineStates.Contains(record.MiraklState)) {
            // A Sent status means the plugin itself reported the shipment, so no extra note is
            // written and the status is left unchanged.
            var shippedByPlugin = record.ShipmentStatus == BestBuyShipmentStatus.Sent;
            // An order that is cancelled, or already shipped or delivered, keeps its statuses;
            // otherwise it becomes Shipped and Complete in one step.
            if (order.OrderStatus != OrderStatus.Cancelled && order.ShippingStatus is not (ShippingStatus.Shipped or ShippingStatus.Delivered)) {
                order.ShippingStatus = ShippingStatus.Shipped;
                order.OrderStatus = OrderStatus.Complete;
                orderChanged = true;
                if (!shippedByPlugin) {
                    await AddOrderNoteAsync(order.Id, "The order has been marked as shipped based on the Best Buy order state.");
                }
            }

            // The shipment was marked outside of nopCommerce, no confirmation should be sent
            if (!shippedByPlugin && record.ShipmentStatus != BestBuyShipmentStatus.NotRequired) {
                record.ShipmentStatus = BestBuyShipmentStatus.NotRequired;
                await _bestBuyOrderService.UpdateAsync(record);
            }
        }

        // Received or closed orders are completed unless they are already complete or cancelled.
        // After the shipped branch the order is already Complete, so this step does nothing there.
        if ((record.MiraklState == BestBuyDefaults.OrderStateReceived || record.MiraklState == BestBuyDefaults.OrderStateClosed) && order.OrderStatus is not (OrderStatus.Complete or OrderStatus.Cancelled)) {
            order.OrderStatus = OrderStatus.Complete;
            orderChanged = true;
        }

        // Only lines that changed in this sync are reported, so each closure is noted once instead
        // of on every update.
        var closed = changed.Where(item => item.Line.OrderItemId > 0 && IsClosedLineState(item.Line.MiraklState)).Select(item => item.Line).ToList();
        if (closed.Any()) {
            await AddOrderNoteAsync(order.Id, $"Order lines closed on Best Buy: {FormatLines(closed)}.");
            await _logService.LogAsync(account, BestBuyLogType.OrderImport, BestBuyLogLevel.Warning, $"Order lines from Best Buy order {record.BestBuyOrderId} were closed: {FormatLines(closed)}", null, order.Id, 0, record.BestBuyOrderId);
        }

        // Fires only on the transition from no incident to incident.
        if (record.HasIncident && !hadIncident) {
            await AddOrderNoteAsync(order.Id, "An incident has been opened on the Best Buy order.");
            await _logService.LogAsync(account, BestBuyLogType.OrderImport, BestBuyLogLevel.Warning, $"Best Buy order {record.BestBuyOrderId} has a newly opened incident.", null, order.Id, 0, record.BestBuyOrderId);
        }

        // One save covers the status changes from both the shipped and the received/closed
        // branches.
        if (orderChanged) {
            await _orderService.UpdateOrderAsync(order);
        }

        if (stateChanged) {
            // Built after the save, so the message shows the final order, payment and shipping
            // statuses.
            await _logService.LogAsync(account, BestBuyLogType.OrderImport, BestBuyLogLevel.Information, $"Best Buy order {record.BestBuyOrderId} changed state to {record.MiraklState} (nopCommerce order #{order.CustomOrderNumber}, {order.OrderStatus}, {order.PaymentStatus}, {order.ShippingStatus}", null, order.Id, 0, record.BestBuyOrderId);
        }
    }

    #endregion
}
