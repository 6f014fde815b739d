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
        table.WithColumn(nameof(BestBuyOrder.OrderId)).AsString(50).NotNullable()
            .WithColumn(nameof(BestBuyOrder.CustomerFirstname)).AsString(50).Nullable()
            .WithColumn(nameof(BestBuyOrder.CustomerLastname)).AsString(30).Nullable()
            .WithColumn(nameof(BestBuyOrder.PaymentCurrencyCode)).AsString(50).Nullable()
            .WithColumn(nameof(BestBuyOrder.SellerName)).AsString(100).Nullable()
            .WithColumn(nameof(BestBuyOrder.ShippingCompany)).AsString(50).Nullable()
            .WithColumn(nameof(BestBuyOrder.ShippingCountry)).AsString(3).Nullable()
            .WithColumn(nameof(BestBuyOrder.OrderLog)).AsString(50).Nullable()
            .WithColumn(nameof(BestBuyOrder.BillingCity)).AsString(100).Nullable()
            .WithColumn(nameof(BestBuyOrder.Error)).AsString(4000).Nullable();
    }

    #endregion

}
