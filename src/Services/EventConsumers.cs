/*
 * Reacts to store events by handing them to the Best Buy services. A sent shipment and a newly set
 * tracking number both queue the shipment, a status change into Cancelled cancels the order on
 * Best Buy, and deleting a product removes its live offers from the local database and logs one
 * entry per account. Each handler wraps its work in a try/catch that reports to the platform log
 * through LogErrorAsync, so a failed Best Buy step does not surface to the code that published the
 * event.
 */
using MelveVo.Plugin.Marketplace.BestBuy.Domain;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Events;
using Nop.Services.Events;
using Nop.Services.Logging;

namespace MelveVo.Plugin.Marketplace.BestBuy.Services;

/// <summary>
/// Represents plugin event consumer
/// </summary>
public class EventConsumers :
    IConsumer<ShipmentSentEvent>,
    IConsumer<ShipmentTrackingNumberSetEvent>,
    IConsumer<OrderStatusChangedEvent>,
    IConsumer<EntityDeletedEvent<Product>>
{
    #region Fields

    protected readonly ILogger _logger;
    protected readonly BestBuyAccountService _accountService;
    protected readonly BestBuyLogService _logService;
    protected readonly BestBuyManager _bestBuyManager;
    protected readonly BestBuyOfferService _offerService;

    #endregion

    #region Ctor

    public EventConsumers(
        ILogger logger,
        BestBuyAccountService accountService,
        BestBuyLogService logService,
        BestBuyManager bestBuyManager,
        BestBuyOfferService offerService)
    {
        _logger = logger;
        _accountService = accountService;
        _logService = logService;
        _bestBuyManager = bestBuyManager;
        _offerService = offerService;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Builds "system name - message - exception message" and has its own catch, so a failing
    /// logger cannot throw out of the handlers' catch blocks.
    /// </summary>
    protected async Task LogErrorAsync(string message, Exception exception)
    {
        try
        {
            await _logger.ErrorAsync($"{BestBuyDefaults.SystemName} - {message} - {exception.Message}", exception);
        }
        catch
        {
            // ignore
        }
    }

    #endregion

    #region Methods

    /// <summary>
    /// Handle event
    /// </summary>
    ///  <param name="eventMessage">Event</param>
    public async Task HandleEventAsync(ShipmentSentEvent eventMessage)
    {
        try
        {
            await _bestBuyManager.QueueShipmentAsync(eventMessage.Shipment);
        }
        catch (Exception ex)
        {
            // The null-conditional keeps the log line buildable even when the event carries no
            // shipment.
            await LogErrorAsync($"HandleEventAsync - ShipmentSentEvent - queue shipment {eventMessage.Shipment?.Id}", ex);
        }
    }

    /// <summary>
    /// Handle event
    /// </summary>
    ///  <param name="eventMessage">Event</param>
    public async Task HandleEventAsync(ShipmentTrackingNumberSetEvent eventMessage)
    {
        try
        {
            // This calls the same queueing path as the sent event, so a shipment that gets a
            // tracking number and is later sent is queued once for each event.
            await _bestBuyManager.QueueShipmentAsync(eventMessage.Shipment);
        }
        catch (Exception ex)
        {
            await LogErrorAsync($"HandleEventAsync - ShipmentTrackingNumberSetEvent - queue shipment {eventMessage.Shipment?.Id}", ex);
        }
    }

    /// <summary>
    /// Handle event
    /// </summary>
    ///  <param name="eventMessage">Event</param>
    public async Task HandleEventAsync(OrderStatusChangedEvent eventMessage)
    {
        var order = eventMessage.Order;

        // The handler acts only on a change into Cancelled. For example, Pending to Cancelled goes
        // on, while Cancelled to Cancelled or any other target status returns at once.
        if (order is null || order.OrderStatus != OrderStatus.Cancelled || eventMessage.PreviousOrderStatus == OrderStatus.Cancelled)
            return;

        try
        {
            await _bestBuyManager.CancelOrderOnBestBuyAsync(order);
        }
        catch (Exception ex)
        {
            await LogErrorAsync($"HandleEventAsync - OrderStatusChangedEvent - cancel order {order.Id} on Best Buy", ex);
        }
    }

    /// <summary>
    /// Handle event
    /// </summary>
    ///  <param name="eventMessage">Event</param>
    public async Task HandleEventAsync(EntityDeletedEvent<Product> eventMessage)
    {
        var product = eventMessage.Entity;
        if (product is null)
            return;

        try
        {
            // Only Submitted, Active and Inactive offers count as live. Offers in any other status
            // are left in place.
            var activeOffers = (await _offerService.GetOffersByProductAsync(product.Id))
                .Where(offer => offer.Status == BestBuyOfferStatus.Submitted ||
                                offer.Status == BestBuyOfferStatus.Active ||
                                offer.Status == BestBuyOfferStatus.Inactive)
                .ToList();

            // Grouping by account gives each account one log entry carrying the number of offers
            // removed for it.
            foreach (var group in activeOffers.GroupBy(offer => offer.AccountId))
            {
                var account = await _accountService.GetAccountByIdAsync(group.Key);
                foreach (var offer in group)
                    await _offerService.DeleteOfferAsync(offer);

                // The message states that nothing was sent to Best Buy. The SKU comes from the
                // first offer in the group, so when there are several offers only one GTIN is
                // recorded.
                await _logService.LogAsync(account, BestBuyLogType.Notification, BestBuyLogLevel.Information,
                    $"Product \"{product.Name}\" was deleted from nopCommerce: " +
                    $"{group.Count()} active Best Buy offer(s) removed from local database " +
                    $"and marked as Deleted. No API call made.",
                    productId: product.Id,
                    sku: group.First().Gtin);
            }

            return;
        }
        catch (Exception ex)
        {
            await LogErrorAsync($"HandleEventAsync - EntityDeletedEvent - product {product.Id}", ex);
        }
    }

    #endregion
}
