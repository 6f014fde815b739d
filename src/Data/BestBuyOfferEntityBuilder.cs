/*
 * Defines the table layout for Best Buy offer records. MapEntity chains explicit string columns
 * for the offer's reference, product identifiers, title, data hash and last error.
 */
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
        // Every column here is nullable, so an offer row can exist before its reference, GTIN or
        // hash is known. DataHash values must fit 64 characters.
        table.WithColumn(nameof(BestBuyOffer.Reference)).AsString(100).Nullable()
            .WithColumn(nameof(BestBuyOffer.Gtin)).AsString(100).Nullable()
            .WithColumn(nameof(BestBuyOffer.ProductSku)).AsString(50).Nullable()
            .WithColumn(nameof(BestBuyOffer.ProductTitle)).AsString(400).Nullable()
            .WithColumn(nameof(BestBuyOffer.DataHash)).AsString(64).Nullable()
            .WithColumn(nameof(BestBuyOffer.LastError)).AsString(4000).Nullable();
    }

    #endregion

}
