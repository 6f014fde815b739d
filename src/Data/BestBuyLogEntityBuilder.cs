using FluentMigrator.Builders.Create.Table;
using MelveVo.Plugin.Marketplace.BestBuy.Domain;
using Nop.Data.Mapping.Builders;

namespace MelveVo.Plugin.Marketplace.BestBuy.Data;

/// <summary>
/// Represents a Best Buy log entity builder
/// </summary>
public class BestBuyLogEntityBuilder : NopEntityBuilder<BestBuyLog>
{
    #region Methods

    /// <summary>
    /// Apply entity configuration
    /// </summary>
    /// <param name="table">Create table expression builder</param>
    public override void MapEntity(CreateTableExpressionBuilder table)
    {
        table.WithColumn(nameof(BestBuyLog.Sku)).AsString(400).Nullable()
            .WithColumn(nameof(BestBuyLog.Message)).AsString(4000).Nullable()
            .WithColumn(nameof(BestBuyLog.Details)).AsString(int.MaxValue).Nullable();
    }

    #endregion

}
