/*
 * Creates the plugin's five tables and their indexes on installation, and drops the tables again
 * on rollback. Up first creates any table that is not there yet, then adds each index through a
 * helper that skips indexes already present, so rerunning it adds only what is missing. Down drops
 * the tables in the reverse of their creation order, skipping any that are absent.
 */
using FluentMigrator;
using Nop.Data.Extensions;
using Nop.Data.Migrations;

namespace MelveVo.Plugin.Marketplace.BestBuy.Data;

/// <summary>
/// Migration that creates the BestBuy Marketplace tables and indexes.
/// </summary>
[NopMigration("2026/10/12 20:30:00:0000000", "MelveVo.BestBuyMarketplace base schema", MigrationProcessType.Installation)]
public class SchemaMigration : Migration
{
    /// <summary>
    /// Up and Down use these names to check whether a table exists, to attach indexes and to drop
    /// tables, so they must match the names that TableFor gives each table.
    /// </summary>
    public const string AccountTableName    = "ZENDATRA_BestBuyMarketplace_Account";
    public const string OfferTableName      = "ZENDATRA_BestBuyMarketplace_Offer";
    public const string OrderTableName      = "ZENDATRA_BestBuyMarketplace_Order";
    public const string OrderLineTableName  = "ZENDATRA_BestBuyMarketplace_OrderLine";
    public const string LogTableName        = "ZENDATRA_BestBuyMarketplace_Log";

    // Index names
    private const string OfferUniqueGtinIndex  = "IX_ZENDATRA_BestBuyMarketplace_Offer_AccountId_Gtin";
    /// <summary>
    /// Unlike the GTIN index above it, this unique index covers AccountId and Reference, so an
    /// offer's reference must be unique within an account but may repeat across accounts.
    /// </summary>
    private const string OfferUniqueRefIndex   = "IX_ZENDATRA_BestBuyMarketplace_Offer_AccountId_Reference";
    private const string OfferStatusIndex      = "IX_ZENDATRA_BestBuyMarketplace_Offer_AccountId_StatusId";
    private const string OfferProductIndex     = "IX_ZENDATRA_BestBuyMarketplace_Offer_ProductId";
    private const string OfferImportIndex      = "IX_ZENDATRA_BestBuyMarketplace_Offer_AccountId_ImportId";
    private const string OrderUniqueBbIndex    = "IX_ZENDATRA_BestBuyMarketplace_Order_AccountId_BestBuyOrderId";
    private const string OrderOrderIndex       = "IX_ZENDATRA_BestBuyMarketplace_Order_OrderId";
    private const string OrderShipmentIndex    = "IX_ZENDATRA_BestBuyMarketplace_Order_AccountId_ShipmentStatusId";
    private const string OrderImportStatusIdx  = "IX_ZENDATRA_BestBuyMarketplace_Order_AccountId_ImportStatusId";
    private const string LineBbOrderIndex      = "IX_ZENDATRA_BestBuyMarketplace_OrderLine_BestBuyOrderId_OrderLineId";
    private const string LineOrderItemIndex    = "IX_ZENDATRA_BestBuyMarketplace_OrderLine_OrderItemId";
    private const string LogDateIndex          = "IX_ZENDATRA_BestBuyMarketplace_Log_CreatedOnUtc";
    private const string LogOrderIndex         = "IX_ZENDATRA_BestBuyMarketplace_Log_OrderId";
    private const string LogProductIndex       = "IX_ZENDATRA_BestBuyMarketplace_Log_ProductId";

    #region Helpers

    /// <summary>
    /// Creates the named index with the supplied column list (in order) only if it does not yet exist.
    /// </summary>
    private void CreateIndexIfMissing(string tableName, string indexName, bool unique, params string[] columns)
    {
        // If an index with this name already exists, the helper returns without comparing its
        // columns or uniqueness with the requested ones.
        if (Schema.Table(tableName).Index(indexName).Exists())
            return;

        // Each OnColumn call adds one more column to the same index, in the order given. For
        // example, columns ("AccountId", "Gtin") give an index keyed first on AccountId and then
        // on Gtin, both ascending.
        var builder = Create.Index(indexName).OnTable(tableName);
        foreach (var column in columns)
            builder.OnColumn(column).Ascending();

        // A unique index is also made nonclustered, so none of the indexes created here is
        // clustered.
        if (unique)
            builder.WithOptions().Unique().WithOptions().NonClustered();
        else
            builder.WithOptions().NonClustered();
    }

    #endregion

    #region Methods

    /// <summary>
    /// Every create step checks first, so a partly installed schema is finished rather than failing
    /// on objects that already exist.
    /// </summary>
    public override void Up()
    {
        // A table counts as present when its Id column exists.
        if (!Schema.Table(AccountTableName).Column("Id").Exists())
            Create.TableFor<Domain.BestBuyAccount>();

        if (!Schema.Table(OfferTableName).Column("Id").Exists())
            Create.TableFor<Domain.BestBuyOffer>();

        if (!Schema.Table(OrderTableName).Column("Id").Exists())
            Create.TableFor<Domain.BestBuyOrder>();

        if (!Schema.Table(OrderLineTableName).Column("Id").Exists())
            Create.TableFor<Domain.BestBuyOrderLine>();

        if (!Schema.Table(LogTableName).Column("Id").Exists())
            Create.TableFor<Domain.BestBuyLog>();

        // Offer indexes (per-account unique GTIN/reference + supporting indexes)
        CreateIndexIfMissing(OfferTableName, OfferUniqueGtinIndex,  true,  nameof(Domain.BestBuyOffer.AccountId), nameof(Domain.BestBuyOffer.Gtin));
        CreateIndexIfMissing(OfferTableName, OfferUniqueRefIndex,   true,  nameof(Domain.BestBuyOffer.AccountId), nameof(Domain.BestBuyOffer.Reference));
        CreateIndexIfMissing(OfferTableName, OfferStatusIndex,      false, nameof(Domain.BestBuyOffer.AccountId), nameof(Domain.BestBuyOffer.StatusId));
        CreateIndexIfMissing(OfferTableName, OfferProductIndex,     false, nameof(Domain.BestBuyOffer.ProductId));
        CreateIndexIfMissing(OfferTableName, OfferImportIndex,      false, nameof(Domain.BestBuyOffer.AccountId), nameof(Domain.BestBuyOffer.ImportId));

        // Order indexes
        CreateIndexIfMissing(OrderTableName, OrderUniqueBbIndex,    true,  nameof(Domain.BestBuyOrder.AccountId), nameof(Domain.BestBuyOrder.BestBuyOrderId));
        // These three indexes are non-unique; they support lookups by store order and filtering an
        // account's orders by shipment or import status.
        CreateIndexIfMissing(OrderTableName, OrderOrderIndex,       false, nameof(Domain.BestBuyOrder.OrderId));
        CreateIndexIfMissing(OrderTableName, OrderShipmentIndex,    false, nameof(Domain.BestBuyOrder.AccountId), nameof(Domain.BestBuyOrder.ShipmentStatusId));
        CreateIndexIfMissing(OrderTableName, OrderImportStatusIdx,  false, nameof(Domain.BestBuyOrder.AccountId), nameof(Domain.BestBuyOrder.ImportStatusId));

        // Order line indexes
        CreateIndexIfMissing(OrderLineTableName, LineBbOrderIndex,   true,  nameof(Domain.BestBuyOrderLine.BestBuyOrderId), nameof(Domain.BestBuyOrderLine.OrderLineId));
        // The unique index above keeps each pair of BestBuyOrderId and OrderLineId to a single
        // row; this one supports lookups by order item.
        CreateIndexIfMissing(OrderLineTableName, LineOrderItemIndex, false, nameof(Domain.BestBuyOrderLine.OrderItemId));

        // Log indexes
        if (!Schema.Table(LogTableName).Index(LogDateIndex).Exists())
            Create.Index(LogDateIndex).OnTable(LogTableName).OnColumn(nameof(Domain.BestBuyLog.CreatedOnUtc)).Descending().WithOptions().NonClustered();
        // The CreatedOnUtc index above is built directly rather than through the helper, because
        // the helper only makes ascending columns and that one sorts descending. The order and
        // product indexes use the helper as usual.
        CreateIndexIfMissing(LogTableName, LogOrderIndex,   false, nameof(Domain.BestBuyLog.OrderId));
        CreateIndexIfMissing(LogTableName, LogProductIndex, false, nameof(Domain.BestBuyLog.ProductId));
    }

    /// <summary>
    /// Down removes only tables and never touches indexes on their own; they go away with the
    /// tables they belong to.
    /// </summary>
    public override void Down()
    {
        // The array lists the tables in the reverse of the order in which Up creates them.
        foreach (var tableName in new[]
        {
            LogTableName,
            OrderLineTableName,
            OrderTableName,
            OfferTableName,
            AccountTableName
        })
        {
            // A table whose Id column is missing is skipped, so Down does not fail when some
            // tables were never created.
            if (Schema.Table(tableName).Column("Id").Exists())
                Delete.Table(tableName);
        }
    }

    #endregion
}
