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
        table.WithColumn(nameof(BestBuyAccount.Name)).AsString(400).NotNullable()
            .WithColumn(nameof(BestBuyAccount.BillingAddress)).AsString(400).Nullable()
            .WithColumn(nameof(BestBuyAccount.BillingCity)).AsString(400).Nullable()
            .WithColumn(nameof(BestBuyAccount.BillingCountry)).AsString(50).Nullable()
            .WithColumn(nameof(BestBuyAccount.BillingDCountry)).AsString(400).Nullable()
            .WithColumn(nameof(BestBuyAccount.BillingPhone)).AsString(20).Nullable()
            .WithColumn(nameof(BestBuyAccount.BillingState)).AsString(3).Nullable()
            .WithColumn(nameof(BestBuyAccount.BuilingZip)).AsString(50).Nullable()
            .WithColumn(nameof(BestBuyAccount.CustomerName)).AsString(20).Nullable()
            .WithColumn(nameof(BestBuyAccount.DiscountCode)).AsString(10).Nullable()
            .WithColumn(nameof(BestBuyAccount.DiscountType)).AsString(50).Nullable()
            .WithColumn(nameof(BestBuyAccount.LastOrderTime)).AsString(2000).Nullable()
            .WithColumn(nameof(BestBuyAccount.Platform)).AsString(50).Nullable()
            .WithColumn(nameof(BestBuyAccount.Secret)).AsString(255).Nullable()
            .WithColumn(nameof(BestBuyAccount.Status)).AsString(50).Nullable();
    }

    #endregion

}
