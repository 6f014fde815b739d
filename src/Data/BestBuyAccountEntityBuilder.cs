/*
 * Defines the database table layout for Best Buy account records by overriding MapEntity, which
 * receives the table-creation builder and chains one column definition per account property. Each
 * listed property gets an explicit string length and nullability. Properties not named here are
 * left to the framework's default mapping.
 */
using FluentMigrator.Builders.Create.Table;
using MelveVo.Plugin.Marketplace.BestBuy.Domain;
using Nop.Data.Mapping.Builders;

namespace MelveVo.Plugin.Marketplace.BestBuy.Data;

/// <summary>
/// Represents a Best Buy account entity builder
/// </summary>
public class BestBuyAccountEntityBuilder : NopEntityBuilder<BestBuyAccount>
{
    #region Methods

    /// <summary>
    /// Apply entity configuration
    /// </summary>
    /// <param name="table">Create table expression builder</param>
    public override void MapEntity(CreateTableExpressionBuilder table)
    {
        // Name is the only required column, so an account row can be saved with just a name and
        // filled in later. The three-character CurrencyCode fits a code such as "USD", and any
        // code writing these properties must keep values within the sizes given.
        table.WithColumn(nameof(BestBuyAccount.Name)).AsString(400).NotNullable()
            .WithColumn(nameof(BestBuyAccount.ApiKey)).AsString(400).Nullable()
            .WithColumn(nameof(BestBuyAccount.CustomApiUrl)).AsString(400).Nullable()
            .WithColumn(nameof(BestBuyAccount.ShopId)).AsString(50).Nullable()
            .WithColumn(nameof(BestBuyAccount.ShopName)).AsString(400).Nullable()
            .WithColumn(nameof(BestBuyAccount.ShopState)).AsString(20).Nullable()
            .WithColumn(nameof(BestBuyAccount.CurrencyCode)).AsString(3).Nullable()
            .WithColumn(nameof(BestBuyAccount.ReferencePrefix)).AsString(50).Nullable()
            .WithColumn(nameof(BestBuyAccount.ProductIdType)).AsString(20).Nullable()
            .WithColumn(nameof(BestBuyAccount.OfferStateCode)).AsString(10).Nullable()
            .WithColumn(nameof(BestBuyAccount.LogisticClass)).AsString(50).Nullable()
            .WithColumn(nameof(BestBuyAccount.OfferDescription)).AsString(2000).Nullable()
            .WithColumn(nameof(BestBuyAccount.ProductTaxCode)).AsString(50).Nullable()
            .WithColumn(nameof(BestBuyAccount.DefaultCarrierCode)).AsString(50).Nullable();
    }

    #endregion

}
