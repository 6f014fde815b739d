using FluentMigrator.Builders.Create.Table;
using MelveVo.Plugin.Marketplace.BestBuy.Domain;
using Nop.Data.Mapping.Builders;

namespace MelveVo.Plugin.Marketplace.BestBuy.Data;

/// <summary>
/// Represents a Best Buy offer entity builder
/// </summary>
public class BestBuyOfferEntityBuilder : NopEntityBuilder<BestBuyOffer>
{
    #region Methods

    /// <summary>
    /// Apply entity configuration
    /// </summary>
    /// <param name="table">Create table expression builder</param>
    public override void MapEntity(CreateTableExpressionBuilder table)
    {
        table.WithColumn(nameof(BestBuyOffer.SKU)).AsString(20).NotNullable()
            .WithColumn(nameof(BestBuyOffer.State)).AsString(100).NotNullable()
            .WithColumn(nameof(BestBuyOffer.DiscountExDate)).AsString(50).Nullable()
            .WithColumn(nameof(BestBuyOffer.DiscountPriority)).AsString(400).Nullable()
            .WithColumn(nameof(BestBuyOffer.DiscountRangeType)).AsString(64).Nullable()
            .WithColumn(nameof(BestBuyOffer.Error)).AsString(4000).Nullable();
    }

    #endregion

}
