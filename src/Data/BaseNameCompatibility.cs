using System;
using System.Collections.Generic;
using MelveVo.Plugin.Marketplace.BestBuy.Domain;
using Nop.Data;
using Nop.Data.Mapping;

namespace MelveVo.Plugin.Marketplace.BestBuy.Data
{
    /// <summary>
    /// Represents plugin name compatibility
    /// </summary>
    public class BaseNameCompatibility : INameCompatibility
    {
        /// <summary>
        /// Gets entity to table mapping
        /// </summary>
        public Dictionary<Type, string> TableNames => new()
        {
            { typeof(BestBuyAccount), SchemaMigration.AccountTableName },
            { typeof(BestBuyOffer), SchemaMigration.OfferTableName },
            { typeof(BestBuyOrder), SchemaMigration.OrderTableName },
            { typeof(BestBuyOrderLine), SchemaMigration.OrderLineTableName },
            { typeof(BestBuyLog), SchemaMigration.LogTableName },
        };

        /// <summary>
        /// Gets column name mapping
        /// </summary>
        public Dictionary<(Type, string), string> ColumnName => new();
    }
}
