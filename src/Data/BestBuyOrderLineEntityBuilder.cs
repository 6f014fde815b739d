using FluentMigrator.Builders.Create.Table;
using MelveVo.Plugin.Marketplace.BestBuy.Domain;
using Nop.Data.Mapping.Builders;

namespace MelveVo.Plugin.Marketplace.BestBuy.Data;

/// <summary>
/// Represents a Best Buy order line entity builder
/// </summary>
public class BestBuyOrderLineEntityBuilder : NopEntityBuilder<BestBuyOrderLine>
{
    #region Methods

    /// <summary>
    /// Apply entity configuration
    /// </summary>
    /// <param name="table">Create table expression builder</param>
    public override void MapEntity(CreateTableExpressionBuilder table)
    {
        table.WithColumn(nameof(BestBuyOrderLine.OrderLineId)).AsString(50).NotNullable()
            .WithColumn(nameof(BestBuyOrderLine.MiraklState)).AsString(30).Nullable()
            .WithColumn(nameof(BestBuyOrderLine.OfferSku)).AsString(100).Nullable()
            .WithColumn(nameof(BestBuyOrderLine.ProductSku)).AsString(50).Nullable()
            .WithColumn(nameof(BestBuyOrderLine.ProductTitle)).AsString(400).Nullable();
    }

    #endregion

}
