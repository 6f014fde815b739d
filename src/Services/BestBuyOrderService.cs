/*
 * Stores and queries marketplace order records and their order lines through nopCommerce
 * repositories, filtered by account wherever the caller passes one. The lookup methods map
 * marketplace order ids or store order ids to stored records. The batch queries pick records that
 * are due for shipment, reconciliation or personal-data cleanup, each capped by a caller-supplied
 * count and sorted so repeated runs walk records in a fixed order. Updates and line writes stamp
 * UpdatedOnUtc before saving, and deletion removes a record's lines before the record itself.
 */
using MelveVo.Plugin.Marketplace.BestBuy.Domain;
using Nop.Core;
using Nop.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Marketplace.BestBuy.Services;

public class BestBuyOrderService
{
    protected readonly IRepository<BestBuyOrder> _bestBuyOrderRepository;
    protected readonly IRepository<BestBuyOrderLine> _bestBuyOrderLineRepository;
    /// <summary>
    /// Only the cleanup query uses this repository, to join each record to its store order.
    /// </summary>
    protected readonly IRepository<Nop.Core.Domain.Orders.Order> _orderRepository;

    public BestBuyOrderService(
        IRepository<BestBuyOrder> bestBuyOrderRepository,
        IRepository<BestBuyOrderLine> bestBuyOrderLineRepository,
        IRepository<Nop.Core.Domain.Orders.Order> orderRepository)
    {
        _bestBuyOrderRepository = bestBuyOrderRepository;
        _bestBuyOrderLineRepository = bestBuyOrderLineRepository;
        _orderRepository = orderRepository;
    }

    public virtual async Task<BestBuyOrder> GetByIdAsync(int id)
    {
        // Ids of zero or below return null without touching the database.
        return id > 0
            ? await _bestBuyOrderRepository.GetByIdAsync(id)
            : null;
    }

    public virtual async Task<IList<BestBuyOrder>> GetByIdsAsync(IList<int> ids)
    {
        // A null or empty list returns an empty list, and duplicate ids are dropped before the
        // contains query.
        if (ids == null || !ids.Any())
            return new List<BestBuyOrder>();

        var distinctIds = ids.Distinct().ToArray();

        return await _bestBuyOrderRepository.Table
            .Where(x => distinctIds.Contains(x.Id))
            .ToListAsync();
    }

    public virtual async Task<IDictionary<string, BestBuyOrder>> GetByBestBuyOrderIdsAsync(
        int accountId,
        IList<string> bestBuyOrderIds)
    {
        // Keys compare case-insensitively, so a caller looking up "ab-1" finds a record stored as
        // "AB-1".
        var result = new Dictionary<string, BestBuyOrder>(StringComparer.InvariantCultureIgnoreCase);

        // Blank ids are skipped and the rest trimmed, so " AB-1 " and "AB-1" become one query
        // value.
        var distinctIds = (bestBuyOrderIds ?? new List<string>())
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Select(id => id.Trim())
            .Distinct()
            .ToArray();

        if (!distinctIds.Any())
            return result;

        // Querying in groups of 500 keeps each contains list bounded; 1200 ids run as three
        // queries of 500, 500 and 200.
        foreach (var chunk in distinctIds.Chunk(500))
        {
            var orders = await _bestBuyOrderRepository.Table
                .Where(x => x.AccountId == accountId && chunk.Contains(x.BestBuyOrderId))
                .ToListAsync();

            foreach (var order in orders)
                result.TryAdd(order.BestBuyOrderId, order);
        }

        return result;
    }

    public virtual async Task<BestBuyOrder> GetByOrderIdAsync(int orderId)
    {
        // No ordering is applied, so if several records share an OrderId the one returned is not
        // fixed.
        return orderId > 0
            ? await _bestBuyOrderRepository.Table.FirstOrDefaultAsync(x => x.OrderId == orderId)
            : null;
    }

    public virtual async Task InsertAsync(BestBuyOrder record)
    {
        await _bestBuyOrderRepository.InsertAsync(record);
    }

    public virtual async Task UpdateAsync(BestBuyOrder record)
    {
        record.UpdatedOnUtc = DateTime.UtcNow;
        await _bestBuyOrderRepository.UpdateAsync(record);
    }

    public virtual async Task DeleteAsync(BestBuyOrder record)
    {
        var recordId = record.Id;
        // Lines are matched to the record through its Id and removed first, so none is left
        // pointing at a deleted record.
        await _bestBuyOrderLineRepository.DeleteAsync(x => x.BestBuyOrderId == recordId);
        await _bestBuyOrderRepository.DeleteAsync(record);
    }

    public virtual async Task<IPagedList<BestBuyOrder>> SearchAsync(
        int? accountId = null,
        int? importStatusId = null,
        int? shipmentStatusId = null,
        string bestBuyOrderId = null,
        int? orderId = null,
        DateTime? placedFromUtc = null,
        DateTime? placedToUtc = null,
        int pageIndex = 0,
        int pageSize = int.MaxValue)
    {
        var query = _bestBuyOrderRepository.Table;

        if (accountId.HasValue)
            query = query.Where(x => x.AccountId == accountId.Value);

        if (importStatusId.HasValue)
            query = query.Where(x => x.ImportStatusId == importStatusId.Value);

        if (shipmentStatusId.HasValue)
            query = query.Where(x => x.ShipmentStatusId == shipmentStatusId.Value);

        if (!string.IsNullOrWhiteSpace(bestBuyOrderId))
        {
            // The trimmed text is a substring match against either the marketplace order id or the
            // commercial id.
            var text = bestBuyOrderId.Trim();
            query = query.Where(x =>
                x.BestBuyOrderId.Contains(text) ||
                x.CommercialId.Contains(text));
        }

        if (orderId.HasValue)
            query = query.Where(x => x.OrderId == orderId.Value);

        // Both date bounds are inclusive.
        if (placedFromUtc.HasValue)
            query = query.Where(x =>
                x.OrderPlacedUtc >= placedFromUtc.Value);

        if (placedToUtc.HasValue)
            query = query.Where(x =>
                x.OrderPlacedUtc <= placedToUtc.Value);

        // Newest placement first, with Id breaking ties so paging stays stable between calls.
        query = query
            .OrderByDescending(x => x.OrderPlacedUtc)
            .ThenByDescending(x => x.Id);

        // With the default pageSize of int.MaxValue every match comes back in one page.
        return await query.ToPagedListAsync(pageIndex, pageSize);
    }

    public virtual async Task<IList<BestBuyOrder>> GetOrdersForShipmentAsync(
        int accountId,
        DateTime utcNow,
        int maxCount)
    {
        // Picks records linked to a store order that are Acknowledged, or Failed with no retry
        // time or one already reached. A Failed record due at 10:05 is skipped when utcNow is
        // 10:00 and returned from 10:05 on. Oldest Id first.
        var query = _bestBuyOrderRepository.Table
            .Where(x =>
                x.AccountId == accountId &&
                x.OrderId > 0 &&
                (
                    x.ShipmentStatusId == (int)BestBuyShipmentStatus.Acknowledged
                    ||
                    (
                        x.ShipmentStatusId == (int)BestBuyShipmentStatus.Failed &&
                        (
                            x.NextShipmentAttemptOnUtc == null ||
                            x.NextShipmentAttemptOnUtc <= utcNow
                        )
                    )
                )
            )
            .OrderBy(x => x.Id);

        return await query
            .Take(maxCount)
            .ToListAsync();
    }

    public virtual async Task<IList<BestBuyOrder>> GetOrdersToReconcileAsync(
        int accountId,
        DateTime seenBeforeUtc,
        int maxCount)
    {
        // Accepted records qualify in any shipment status, while Imported ones qualify only while
        // Pending, Acknowledged or Failed. A null LastSeenOnUtc counts as not seen, so such
        // records always match the time filter. The least recently updated come first.
        var records = await _bestBuyOrderRepository.Table
            .Where(x =>
                x.AccountId == accountId &&
                (
                    x.ImportStatusId == (int)BestBuyOrderImportStatus.Accepted ||
                    (
                        x.ImportStatusId == (int)BestBuyOrderImportStatus.Imported &&
                        (
                            x.ShipmentStatusId == (int)BestBuyShipmentStatus.Pending ||
                            x.ShipmentStatusId == (int)BestBuyShipmentStatus.Acknowledged ||
                            x.ShipmentStatusId == (int)BestBuyShipmentStatus.Failed
                        )
                    )
                ) &&
                (
                    x.LastSeenOnUtc == null ||
                    x.LastSeenOnUtc < seenBeforeUtc
                )
            )
            .OrderBy(x => x.UpdatedOnUtc)
            .ThenBy(x => x.Id)
            .Take(maxCount)
            .ToListAsync();

        return records;
    }

    public virtual async Task<IList<BestBuyOrder>> GetOrdersForPiiCleanupAsync(
        DateTime updatedBeforeUtc,
        int maxCount)
    {
        // The record's age is LastSeenOnUtc when set and CreatedOnUtc otherwise, and it must be
        // strictly before the cutoff. A null PiiDeletedOnUtc keeps already cleaned records out.
        // The store order must be complete, cancelled, shipped or delivered.
        var query =
            from record in _bestBuyOrderRepository.Table
            join order in _orderRepository.Table on record.OrderId equals order.Id
            where record.OrderId > 0 &&
                record.PiiDeletedOnUtc == null &&
                (
                    record.LastSeenOnUtc ??
                    record.CreatedOnUtc
                ) < updatedBeforeUtc &&
                (
                    order.OrderStatusId == (int)Nop.Core.Domain.Orders.OrderStatus.Complete ||
                    order.OrderStatusId == (int)Nop.Core.Domain.Orders.OrderStatus.Cancelled ||
                    order.ShippingStatusId == (int)Nop.Core.Domain.Shipping.ShippingStatus.Shipped ||
                    order.ShippingStatusId == (int)Nop.Core.Domain.Shipping.ShippingStatus.Delivered
                )
            orderby record.Id
            select record;

        return await query.Take(maxCount).ToListAsync();
    }

    public virtual async Task<IList<BestBuyOrderLine>> GetLinesAsync(int bestBuyOrderRecordId)
    {
        // Lines come back in OrderLineIndex order, with Id breaking ties between equal indexes.
        return await _bestBuyOrderLineRepository.Table
            .Where(x => x.BestBuyOrderId == bestBuyOrderRecordId)
            .OrderBy(x => x.OrderLineIndex)
            .ThenBy(x => x.Id)
            .ToListAsync();
    }

    public virtual async Task InsertLineAsync(BestBuyOrderLine line)
    {
        // Unlike InsertAsync for order records, inserting a line stamps UpdatedOnUtc.
        line.UpdatedOnUtc = DateTime.UtcNow;
        await _bestBuyOrderLineRepository.InsertAsync(line);
    }

    public virtual async Task UpdateLineAsync(BestBuyOrderLine line)
    {
        line.UpdatedOnUtc = DateTime.UtcNow;
        await _bestBuyOrderLineRepository.UpdateAsync(line);
    }
}
