/*
 * Turns one Best Buy marketplace order into a nopCommerce order. It filters the order lines down
 * to importable ones and resolves each to a store product. It then picks or creates a customer,
 * converts all marketplace money into the primary store currency, and inserts addresses, the
 * order, notes and items. The Best Buy import record is saved as Skipped when nothing can be
 * imported, or as Imported right after the order row exists, so the record carries the new order
 * id before items are written. Line records from SaveOrderLinesAsync are then linked to the
 * inserted order items, stock is reduced, and placed and paid events are published.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using MelveVo.Plugin.Marketplace.BestBuy.Api;
using MelveVo.Plugin.Marketplace.BestBuy.Domain;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Security;
using Nop.Core.Domain.Shipping;
using Nop.Services.Attributes;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Events;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Marketplace.BestBuy.Services;

/// <summary>
/// Provides Best Buy marketplace operations for account management, API requests, imports, synchronization, and logging
/// </summary>
public partial class BestBuyManager
{
    /// <summary>
    /// Imports a Best Buy order
    /// </summary>
    /// <param name="info">Order information</param>
    /// <param name="account">Marketplace account</param>
    /// <param name="record">Existing order record</param>
    /// <returns>
    /// A task that represents the asynchronous operation
    /// </returns>
    public async Task<BestBuyOrder> CreateOrderAsync(BestBuyAccount account, ShopOrder info, BestBuyOrder record)
    {
        var orderId = info.OrderId.Trim();
        // Only lines with a non-blank id, a state accepted by IsImportedLineState and a positive
        // quantity are kept; a null line list counts as empty.
        var importLines = (info.OrderLines ?? [])
            .Where(line => !string.IsNullOrWhiteSpace(line?.OrderLineId) &&
                IsImportedLineState(line.OrderLineState) && (line.Quantity ?? 0) > 0)
            .ToList();

        // With no importable line, no nop order is created: the record is saved as Skipped with
        // order id 0 and no shipment required, and its line records are still saved.
        if (importLines.Count == 0)
        {
            record = await SaveOrderRecordAsync(account, record, info, BestBuyOrderImportStatus.Skipped, 0,
                BestBuyShipmentStatus.NotRequired, "SkippedNoImportableLines");

            await SaveOrderLinesAsync(record, info);
            return record;
        }

        // Products are resolved for every line before anything is written, so a single
        // unresolvable line skips the whole order instead of importing part of it.
        var importableLines = new List<(OrderLine Line, Product Product, ProductAttributeCombination Combination)>();
        foreach (var line in importLines)
        {
            var (product, combination) = await FindOrderLineProductAsync(account, line);
            if (product is null)
            {
                // The skip reason embeds the offer SKU, product SKU and title of the first
                // unmatched line; this path saves no line records.
                var skippedRecord = await SaveOrderRecordAsync(account, record, info, BestBuyOrderImportStatus.Skipped, 0,
                    BestBuyShipmentStatus.NotRequired,
                    $"SkippedProductNotFound:{line.OfferSku}:{line.ProductSku}:{line.ProductTitle}");
                return skippedRecord;
            }

            importableLines.Add((line, product, combination));
        }

        var virtualCustomerEmail = string.IsNullOrWhiteSpace(account.VirtualCustomerEmail) ?
            BestBuyDefaults.DefaultVirtualCustomerEmail : account.VirtualCustomerEmail.Trim();
        var orderNotificationEmail = info.CustomerNotificationEmail?.Trim();
        // The shared virtual customer is used when the account wants one customer for all orders,
        // or when the order's notification email is missing or invalid.
        var useVirtualCustomer = account.UseOneCustomerForAllOrders || string.IsNullOrEmpty(orderNotificationEmail) ||
            !CommonHelper.IsValidEmail(orderNotificationEmail);

        // When the order email differs from the virtual address, an existing store customer with
        // that email is reused only if IsBestBuyCustomerAsync accepts it. An existing customer
        // that fails that check sends the order to the virtual customer, while no match at all
        // keeps the order email.
        if (!useVirtualCustomer && !string.Equals(orderNotificationEmail, virtualCustomerEmail,
            StringComparison.InvariantCultureIgnoreCase))
        {
            var bestBuyCustomer = await _customerService.GetCustomerByEmailAsync(orderNotificationEmail);
            useVirtualCustomer = bestBuyCustomer is not null && !await IsBestBuyCustomerAsync(bestBuyCustomer);
        }

        // Marketplace first and last names are passed only when getting or creating a per-order
        // customer.
        var customer = useVirtualCustomer ? await GetOrCreateCustomerAsync(virtualCustomerEmail, account.StoreId)
            : await GetOrCreateCustomerAsync(orderNotificationEmail, account.StoreId, info.Customer?.Firstname,
                info.Customer?.Lastname);

        var store = await _storeService.GetStoreByIdAsync(account.StoreId);
        var notes = new List<string>();

        // The primary currency rate is the divisor of the exchange rate below, so a missing
        // currency or a zero rate aborts with an exception before any address or order is written.
        var primaryCurrency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
        if (primaryCurrency is null || primaryCurrency.Rate == decimal.Zero)
            throw new NopException("Primary currency not configured");

        //Currency
        var currencyCode = string.IsNullOrWhiteSpace(info.CurrencyIsoCode) ?
            GetCurrencyCode(account) : info.CurrencyIsoCode.Trim().ToUpperInvariant();

        // The currency comes from the marketplace order, trimmed and uppercased, or from the
        // account default when the order gives none.
        var currency = await _currencyService.GetCurrencyByCodeAsync(currencyCode);
        // A currency that is unknown or has a non-positive rate is dropped. The exchange rate then
        // stays 1 and amounts are stored unconverted. Otherwise the rate is currency.Rate divided
        // by the primary rate: with rates 1.35 and 1, a marketplace amount of 135.00 becomes
        // 100.00 in the primary currency.
        if (currency is null || currency.Rate <= 0)
        {
            currency = null;
            notes.Add($"Currency {currencyCode} not supported in nopCommerce; stored as legacy order currency with exchange rate 1");
        }

        //Marketplace exchange rate = marketplace per 1 primary currency unit
        var marketplaceExchangeRate = currency is null ? 1
            : currency.Rate / primaryCurrency.Rate;

        //marketplace money in the primary store currency
        Task<decimal> ConvertCurrencyAsync(decimal amount) => Task.FromResult(amount / marketplaceExchangeRate);

        // Decides whether marketplace prices and shipping already contain their taxes; the
        // comparison ignores case.
        var taxIncluded = string.Equals(info.OrderTaxMode, BestBuyDefaults.OrderTaxModeIncluded, StringComparison.InvariantCultureIgnoreCase);

        // Per-line amounts stay in marketplace currency here and are converted only when the order
        // and its items are built.
        var orderLinesWithTotals = new List<(OrderLine Line, Product Product, ProductAttributeCombination Combination,
            int Quantity, decimal UnitPriceInclTax, decimal UnitPriceExclTax, decimal PriceExclTax,
            decimal PriceInclTax)>();

        var orderShippingExclTax = 0m;
        var orderShippingInclTax = 0m;
        var orderTax = 0m;

        // Tax amounts in primary currency, grouped by rate. The sorted keys give the TaxRates
        // string an ascending order, e.g. "5:2.50;13:13.00;".
        var taxRatesDictionary = new SortedDictionary<decimal, decimal>();

        foreach (var (line, product, combination) in importableLines)
        {
            // Quantity is never null or zero here because the filter above required a positive
            // value.
            var quantity = line.Quantity ?? 1;
            // Prefers the marketplace line Price, otherwise unit price times quantity; a missing
            // unit price makes the total 0.
            var marketplaceLineTotal = line.Price ?? ((line.PriceUnit ?? 0m) * quantity);
            var lineTaxTotal = SumTaxes(line.Taxes);
            // With tax included, a total of 113.00 and taxes of 13.00 give 100.00 excluding tax
            // and 113.00 including it. With tax excluded, a total of 100.00 and taxes of 13.00
            // give the same two values.
            var linePriceExclTax = taxIncluded ? marketplaceLineTotal - lineTaxTotal : marketplaceLineTotal;
            var linePriceInclTax = taxIncluded ? marketplaceLineTotal : marketplaceLineTotal + lineTaxTotal;

            // The marketplace unit price is used as-is on the side it is quoted on. The other side
            // is derived by dividing by quantity and rounding to 2 decimals, e.g. 100.00 excluding
            // tax over quantity 3 gives 33.33.
            var marketplaceUnitPriceExclTax = !taxIncluded ? line.PriceUnit ?? Math.Round(linePriceExclTax / quantity, 2)
                : Math.Round(linePriceExclTax / quantity, 2);

            var marketplaceUnitPriceInclTax = taxIncluded ? line.PriceUnit ?? Math.Round(linePriceInclTax / quantity, 2)
                : Math.Round(linePriceInclTax / quantity, 2);

            orderLinesWithTotals.Add((line, product, combination, quantity, marketplaceUnitPriceInclTax,
                marketplaceUnitPriceExclTax, linePriceExclTax, linePriceInclTax));

            // Shipping is split into excluding and including amounts the same way as the line
            // price and summed across lines; order tax adds both line and shipping taxes.
            var marketplaceShippingTotal = line.ShippingPrice ?? 0m;
            var shippingTaxTotal = SumTaxes(line.ShippingTaxes);

            orderShippingExclTax += taxIncluded ? marketplaceShippingTotal - shippingTaxTotal : marketplaceShippingTotal;
            orderShippingInclTax += taxIncluded ? marketplaceShippingTotal : marketplaceShippingTotal + shippingTaxTotal;
            orderTax += lineTaxTotal + shippingTaxTotal;

            // Zero or missing tax amounts are skipped so they add no TaxRates entry; a tax with no
            // rate is grouped under rate 0.
            foreach (var tax in (line.Taxes ?? []).Concat(line.ShippingTaxes ?? [])
                .Where(item => (item?.Amount ?? 0m) != 0))
            {
                var taxRate = tax.Rate ?? 0m;

                taxRatesDictionary[taxRate] = taxRatesDictionary.GetValueOrDefault(taxRate) +
                    await ConvertCurrencyAsync(tax.Amount.Value);
            }
        }

        // The subtotals and the computed total stay in marketplace currency; the total is the
        // tax-included subtotal plus tax-included shipping.
        var orderSubtotalIncludingTax = orderLinesWithTotals.Sum(line => line.PriceInclTax);
        var orderSubtotalExcludingTax = orderLinesWithTotals.Sum(line => line.PriceExclTax);
        var calculatedOrderTotal = orderSubtotalIncludingTax + orderShippingInclTax;

        // Takes the reported total, or the computed one when absent. When prices exclude tax, the
        // line and shipping taxes of every line in the payload are added to it, so both totals
        // include tax.
        var marketplaceOrderTotal = (info.TotalPrice ?? calculatedOrderTotal) +
            (taxIncluded ? 0 : (info.OrderLines ?? []).Sum(line => SumTaxes(line?.Taxes) + SumTaxes(line?.ShippingTaxes)));

        // A difference above 0.05 only adds a note, and the order is still created with the
        // computed total: computed 113.00 against a reported 113.10 produces the note.
        if (Math.Abs(marketplaceOrderTotal - calculatedOrderTotal) > 0.05M)
            notes.Add(string.Format(CultureInfo.InvariantCulture, "Order total check: nop calculated = {0}, marketplace = {1} {2}", calculatedOrderTotal, marketplaceOrderTotal, currencyCode));

        // PrepareAddressAsync returns the address and a flag for the country fallback. Addresses
        // are inserted before the order so their ids can be set on it.
        var (shippingAddress, createShippingAddress) = await PrepareAddressAsync(account, info.Customer?.ShippingAddress,
            customer.Email);
        await _addressService.InsertAddressAsync(shippingAddress);

        // Billing uses the shipping address when the marketplace gives no billing address.
        var (billingAddress, createBillingAddress) = await PrepareAddressAsync(account, info.Customer?.BillingAddress ??
            info.Customer?.ShippingAddress, customer.Email);
        await _addressService.InsertAddressAsync(billingAddress);

        if (createBillingAddress || createShippingAddress)
            notes.Add($"Country not supported by nopCommerce ({info.Customer?.ShippingAddress?.CountryIsoCode ?? info.Customer?.BillingAddress?.CountryIsoCode}), fallback to marketplace market country ({GetMarketplaceName(account)})");

        // Order
        var language = await GetOrderLanguageAsync(account.StoreId, info.Customer?.Locale);
        // Missing created or debited dates default to the current UTC time.
        var createdOnUtc = info.CreatedDate ?? DateTime.UtcNow;
        var paidDateUtc = info.CustomerDebitedDate ?? DateTime.UtcNow;

        // An order whose state is in ShippedLineStates is imported as complete and shipped and
        // needs no shipment from the store; any other state leaves it processing and awaiting
        // shipment.
        var isDelivered = BestBuyDefaults.ShippedLineStates.Contains(info.OrderState);

        OrderStatus orderStatus;
        ShippingStatus shippingStatus;
        BestBuyShipmentStatus shipmentStatus;

        if (!isDelivered)
        {
            orderStatus = OrderStatus.Processing;
            shippingStatus = ShippingStatus.NotYetShipped;
            shipmentStatus = BestBuyShipmentStatus.WaitingForShipment;
        }
        else
        {
            orderStatus = OrderStatus.Complete;
            shippingStatus = ShippingStatus.Shipped;
            shipmentStatus = BestBuyShipmentStatus.NotRequired;
        }

        // Create order
        var order = new Order
        {
            StoreId = account.StoreId,
            OrderGuid = Guid.NewGuid(),
            CustomerId = customer.Id,
            CustomerLanguageId = language.Id,
            CustomerTaxDisplayType = _taxSettings.TaxDisplayType,
            CustomerIp = "127.0.0.1",
            OrderSubtotalInclTax = await ConvertCurrencyAsync(orderSubtotalIncludingTax),
            OrderSubtotalExclTax = await ConvertCurrencyAsync(orderSubtotalExcludingTax),
            OrderSubTotalDiscountInclTax = decimal.Zero,
            OrderSubTotalDiscountExclTax = decimal.Zero,
            OrderShippingInclTax = await ConvertCurrencyAsync(orderShippingInclTax),
            OrderShippingExclTax = await ConvertCurrencyAsync(orderShippingExclTax),
            PaymentMethodAdditionalFeeInclTax = decimal.Zero,
            PaymentMethodAdditionalFeeExclTax = decimal.Zero,
            TaxRates = taxRatesDictionary.Aggregate(string.Empty, (current, next) => $"{current}{next.Key.ToString(CultureInfo.InvariantCulture)}:{next.Value.ToString(CultureInfo.InvariantCulture)};"),
            OrderTax = await ConvertCurrencyAsync(orderTax),
            OrderTotal = await ConvertCurrencyAsync(calculatedOrderTotal),
            RefundedAmount = decimal.Zero,
            OrderDiscount = decimal.Zero,
            CheckoutAttributeDescription = string.Empty,
            CheckoutAttributesXml = string.Empty,
            CustomerCurrencyCode = currencyCode,
            CurrencyRate = marketplaceExchangeRate,
            AffiliateId = 0,
            OrderStatus = orderStatus,
            AllowStoringCreditCardNumber = false,
            CardType = string.Empty,
            CardName = string.Empty,
            CardNumber = string.Empty,
            MaskedCreditCardNumber = string.Empty,
            CardCvv2 = string.Empty,
            CardExpirationMonth = string.Empty,
            CardExpirationYear = string.Empty,
            PaymentMethodSystemName = BestBuyDefaults.PaymentMethodSystemName,
            PaymentStatus = PaymentStatus.Paid,
            PaidDateUtc = paidDateUtc,
            BillingAddressId = billingAddress.Id,
            ShippingAddressId = shippingAddress.Id,
            ShippingStatus = shippingStatus,
            ShippingMethod = GetShippingMethod(info.ShippingTypeLabel),
            PickupInStore = false,
            ShippingRateComputationMethodSystemName = BestBuyDefaults.ShippingRateComputationMethodSystemName,
            CustomValuesXml = null,
            VatNumber = string.Empty,
            CreatedOnUtc = createdOnUtc,
            CustomOrderNumber = string.Empty
        };

        // The order is inserted first so order.Id exists both for the Imported record and for
        // generating the custom order number.
        await _orderService.InsertOrderAsync(order);
        record = await SaveOrderRecordAsync(account, record, info, BestBuyOrderImportStatus.Imported, order.Id, shipmentStatus);

        // Update the custom order number
        order.CustomOrderNumber = _customNumberFormatter.GenerateOrderCustomNumber(order);
        await _orderService.UpdateOrderAsync(order);

        // Add order note
        var marketplaceName = GetMarketplaceName(account) + (account.UseTestEnvironment ? " – TEST" : string.Empty);
        // The first note holds the marketplace order id, the commercial id, the marketplace name
        // with any test marker, and the total commission (0 when absent) in the order currency.
        await AddOrderNoteAsync(order.Id, string.Format(CultureInfo.InvariantCulture, "{0} – {1} - {2} - {3} {4}",
            orderId, info.CommercialId, marketplaceName, info.TotalCommission ?? 0, currencyCode));

        // Add shipping due date and delivery date note
        if (info.ShippingDeadline is not null || info.DeliveryDate is not null)
        {
            notes.Add($"Shipping due date (latest): {info.ShippingDeadline?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "n/a"}, Delivery date (earliest/latest): {info.DeliveryDate?.Earliest?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "n/a"} - {info.DeliveryDate?.Latest?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "n/a"}");
        }

        if (!string.IsNullOrWhiteSpace(info.References?.OrderReferenceForCustomer))
            notes.Add($"Customer reference: {info.References.OrderReferenceForCustomer.Trim()}");

        if (!string.IsNullOrWhiteSpace(info.ShippingPudoId))
            notes.Add($"Shipping pudo ID: {info.ShippingPudoId.Trim()}");

        // Add delivered state note
        if (isDelivered)
            notes.Add($"Order state: {info.OrderState} (marketplace order already delivered/received)");

        // Add sundry line note
        var sundryLines = (info.OrderLines ?? []).Where(IsSundryLineItemType).ToList();
        // Sundry lines are only listed in a note and never become order items.
        if (sundryLines.Any())
        {
            notes.Add($"Sundry lines not imported into nopCommerce: {string.Join(", ", sundryLines.Select(line => $"index {line.OrderLineIndex}, offer {line.OfferSku}, type {line.OrderLineState}"))}");
        }

        // Notes collected earlier, such as the currency, address and total warnings, can be
        // written only now that the order id exists.
        foreach (var note in notes)
        {
            await AddOrderNoteAsync(order.Id, note);
        }

        // Save line records
        var (lineRecords, _) = await SaveOrderLinesAsync(record, info);

        // Order items
        foreach (var line in orderLinesWithTotals)
        {
            // A matched attribute combination supplies the attributes XML; without one the item
            // has no attributes and an empty description.
            var attributesXml = line.Combination?.AttributesXml;
            var attributeInfo = string.IsNullOrEmpty(attributesXml) ? string.Empty
                : await _productAttributeFormatter.FormatAttributesAsync(line.Product, attributesXml, customer, store);

            // Item prices are converted with the same exchange rate that is stored on the order.
            var orderItem = new OrderItem
            {
                OrderItemGuid = Guid.NewGuid(),
                OrderId = order.Id,
                ProductId = line.Product.Id,
                UnitPriceInclTax = await ConvertCurrencyAsync(line.UnitPriceInclTax),
                UnitPriceExclTax = await ConvertCurrencyAsync(line.UnitPriceExclTax),
                PriceInclTax = await ConvertCurrencyAsync(line.PriceInclTax),
                PriceExclTax = await ConvertCurrencyAsync(line.PriceExclTax),
                OriginalProductCost = line.Product.ProductCost,
                AttributeDescription = attributeInfo,
                AttributesXml = attributesXml,
                Quantity = line.Quantity,
                DiscountAmountInclTax = decimal.Zero,
                DiscountAmountExclTax = decimal.Zero,
                DownloadCount = 0,
                IsDownloadActivated = false,
                LicenseDownloadId = 0,
                ItemWeight = line.Product.Weight,
                RentalStartDateUtc = null,
                RentalEndDateUtc = null
            };

            await _orderService.InsertOrderItemAsync(orderItem);

            // Add marketplace reference to product order item
            var lineRecord = lineRecords.FirstOrDefault(item =>
                string.Equals(item.OrderLineId, line.Line.OrderLineId, StringComparison.InvariantCultureIgnoreCase) &&
                item.OrderItemId == 0 && item.OfferSku.Equals(line.Line.OfferSku, StringComparison.CurrentCultureIgnoreCase));

            // A line record is linked only when its line id and offer SKU match and it has no
            // order item yet, so repeated line ids still pair one record with one item. The stock
            // adjustment that follows runs whether or not a record matched.
            if (lineRecord is not null)
            {
                lineRecord.OrderItemId = orderItem.Id;
                await _bestBuyOrderService.UpdateLineAsync(lineRecord);
            }

            // Adjust inventory
            await _productService.AdjustInventoryAsync(line.Product, -line.Quantity, attributesXml ?? string.Empty,
                $"Placed via {BestBuyDefaults.MarketplaceName} {orderId}");
        }

        // Raise event
        try
        {
            // Event failures are logged and swallowed, so a failing handler cannot fail an import
            // whose order and items are already saved.
            await _eventPublisher.PublishAsync(new OrderPlacedEvent(order));

            // The order is created as Paid, so the paid event normally follows the placed event.
            if (order.PaymentStatus == PaymentStatus.Paid)
                await _eventPublisher.PublishAsync(new OrderPaidEvent(order));
        }
        catch (Exception exception)
        {
            await _logger.ErrorAsync($"{BestBuyDefaults.SystemName}.OrderPaidEvent - {order.Id} - {exception.Message}", exception);
        }

        // Log
        await _logService.LogAsync(account, BestBuyLogType.Order, BestBuyLogLevel.Information,
            $"Order {orderId} / {order.CustomOrderNumber} - Import {marketplaceName} - {orderLinesWithTotals.Count} imported lines", null,
            order.Id, 0, orderId);

        // Returns the record saved as Imported, carrying the new order id.
        return record;
    }
}
