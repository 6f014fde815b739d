/*
 * Defines the table layout for Best Buy order records. MapEntity chains string columns holding the
 * marketplace order identifiers, state, shipping details, currency, carrier and tracking data, and
 * the last recorded error.
 */
using FluentMigrator.Builders.Create.Table;
using MelveVo.Plugin.Marketplace.BestBuy.Domain;
using Nop.Data.Mapping.Builders;

namespace MelveVo.Plugin.Marketplace.BestBuy.Data;

/// <summary>
/// Represents a Best Buy order entity builder
/// </summary>
public class BestBuyOrderEntityBuilder : NopEntityBuilder<BestBuyOrder>
{
    #region Methods

    /// <summary>
    /// Apply entity configuration
    /// </summary>
    /// <param name="table">Create table expression builder</param>
    public override void MapEntity(CreateTableExpressionBuilder table)
    {
        // BestBuyOrderId is the only required column, so no order row can be stored without the
        // marketplace's order identifier. The other columns may stay empty until state, shipping
        // or tracking data arrives, and LastError holds up to 4000 characters.
        table.WithColumn(nameof(BestBuyOrder.BestBuyOrderId)).AsString(50).NotNullable()
            .WithColumn(nameof(BestBuyOrder.CommercialId)).AsString(50).Nullable()
            .WithColumn(nameof(BestBuyOrder.MiraklState)).AsString(30).Nullable()
            .WithColumn(nameof(BestBuyOrder.ShippingTypeCode)).AsString(50).Nullable()
            .WithColumn(nameof(BestBuyOrder.ShippingTypeLabel)).AsString(100).Nullable()
            .WithColumn(nameof(BestBuyOrder.ShippingZoneCode)).AsString(50).Nullable()
            .WithColumn(nameof(BestBuyOrder.CurrencyCode)).AsString(3).Nullable()
            .WithColumn(nameof(BestBuyOrder.CarrierCode)).AsString(50).Nullable()
            .WithColumn(nameof(BestBuyOrder.TrackingNumber)).AsString(100).Nullable()
            .WithColumn(nameof(BestBuyOrder.LastError)).AsString(4000).Nullable();
    }

    #endregion

}
