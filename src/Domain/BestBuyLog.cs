/*
 * Records one plugin log entry tied to an account and store, with optional order, product and SKU
 * context. Type and level are stored as integer Ids behind enum views.
 */
using System;
using Nop.Core;

namespace MelveVo.Plugin.Marketplace.BestBuy.Domain;

public class BestBuyLog : BaseEntity
{
    public int AccountId { get; set; }
    public int StoreId { get; set; }

    public int LogTypeId { get; set; }
    /// <summary>
    /// An unchecked cast, so undefined LogTypeId values pass through unchanged.
    /// </summary>
    public BestBuyLogType LogType
    {
        get => (BestBuyLogType)LogTypeId;
        set => LogTypeId = (int)value;
    }

    public int LogLevelId { get; set; }
    public BestBuyLogLevel LogLevel
    {
        get => (BestBuyLogLevel)LogLevelId;
        set => LogLevelId = (int)value;
    }

    public int OrderId { get; set; }
    public int ProductId { get; set; }
    public string Sku { get; set; }
    public string Message { get; set; }
    public string Details { get; set; }
    public DateTime CreatedOnUtc { get; set; }
}
