/*
 * Creates the plugin's six tables and their non-clustered indexes during installation. Any table
 * or index that already exists is skipped, so the migration can run against a database where part
 * of the schema is present. CreateTableIfNotExists resolves each entity's mapped table name and
 * records every table it actually creates in _createdTables. CreateIndexIfNotExists reads that set
 * to decide whether an index may be added. Up must therefore create all tables before any index,
 * and Down leaves the schema untouched.
 */
using System;
using System.Collections.Generic;
using FluentMigrator;
using Nop.Data.Extensions;
using Nop.Data.Migrations;
using Nop.Data.Mapping;
using Nop.Plugin.Misc.SalesCommissions.Domain;

namespace Nop.Plugin.Misc.SalesCommissions.Data.Migrations
{
    [NopMigration("2026/07/20 09:00:00", "Nop.Plugin.Misc.SalesCommissions schema", MigrationProcessType.Installation)]
    public class Migration_0001_Schema : Migration
    {
        /// <summary>Tables created by this migration (used to decide when an index safely may be added)</summary>
        private readonly HashSet<Type> _createdTables = new();

        /// <summary>
        /// Looks up the table name through NameCompatibilityManager, so the migration works against
        /// the mapped table names rather than the entity class names.
        /// </summary>
        private void CreateTableIfNotExists<TEntity>() where TEntity : Nop.Core.BaseEntity
        {
            var tableName = NameCompatibilityManager.GetTableName(typeof(TEntity));
            // An existing table is left as it is and is not recorded, so its indexes are added
            // later only if they are missing.
            if (Schema.Table(tableName).Exists())
                return;

            Create.TableFor<TEntity>();
            // Recording the type lets CreateIndexIfNotExists skip the existence checks for tables
            // built in this run.
            _createdTables.Add(typeof(TEntity));
        }

        /// <summary>
        /// Creates an index only when it cannot already exist: the table was just created,
        /// or the table exists and the index is not yet defined.
        /// </summary>
        private void CreateIndexIfNotExists<TEntity>(string indexName, params string[] columns)
            where TEntity : Nop.Core.BaseEntity
        {
            var tableName = NameCompatibilityManager.GetTableName(typeof(TEntity));
            // There are four cases. If the table was created in this run, the index is built. If
            // the table was not created here and is absent, nothing is done. If the table is
            // present and has the index, nothing is done. If the table is present without the
            // index, the index is built.
            if (!_createdTables.Contains(typeof(TEntity)) &&
                (!Schema.Table(tableName).Exists() || Schema.Table(tableName).Index(indexName).Exists()))
            {
                return;
            }

            // columns[0] is read unconditionally, so at least one column name is required.
            var builder = Create.Index(indexName).OnTable(tableName)
                .OnColumn(columns[0]).Ascending();

            // Later columns are appended in order, so ("StoreId", "Active", "Deleted") gives one
            // composite index keyed first by StoreId.
            for (var i = 1; i < columns.Length; i++)
                builder = builder.OnColumn(columns[i]).Ascending();

            builder.WithOptions().NonClustered();
        }

        public override void Up()
        {
            // Tables come first because every index call below depends on the table either
            // existing or being recorded as created.
            CreateTableIfNotExists<Salesperson>();
            CreateTableIfNotExists<RoleCommission>();
            CreateTableIfNotExists<CommissionRule>();
            CreateTableIfNotExists<OrderCommission>();
            CreateTableIfNotExists<OrderCommissionLine>();
            CreateTableIfNotExists<CommissionPayout>();

            CreateIndexIfNotExists<Salesperson>("IX_SC_Salesperson_Store_Customer", nameof(Salesperson.StoreId), nameof(Salesperson.CustomerId));
            CreateIndexIfNotExists<Salesperson>("IX_SC_Salesperson_Active", nameof(Salesperson.StoreId), nameof(Salesperson.Active), nameof(Salesperson.Deleted));

            CreateIndexIfNotExists<RoleCommission>("IX_SC_RoleCommission_Role_Store", nameof(RoleCommission.CustomerRoleId), nameof(RoleCommission.StoreId), nameof(RoleCommission.Active));

            CreateIndexIfNotExists<CommissionRule>("IX_SC_Rule_Sp_Scope_Entity", nameof(CommissionRule.SalespersonId), nameof(CommissionRule.ScopeId), nameof(CommissionRule.EntityId), nameof(CommissionRule.Active));

            CreateIndexIfNotExists<OrderCommission>("IX_SC_OrderCommission_Order", nameof(OrderCommission.OrderId));
            CreateIndexIfNotExists<OrderCommission>("IX_SC_OrderCommission_Sp_Status", nameof(OrderCommission.SalespersonId), nameof(OrderCommission.StatusId));
            CreateIndexIfNotExists<OrderCommission>("IX_SC_OrderCommission_Store_Status", nameof(OrderCommission.StoreId), nameof(OrderCommission.StatusId));
            CreateIndexIfNotExists<OrderCommission>("IX_SC_OrderCommission_Payout", nameof(OrderCommission.PayoutId));

            CreateIndexIfNotExists<OrderCommissionLine>("IX_SC_OrderCommissionLine_Commission", nameof(OrderCommissionLine.OrderCommissionId));

            CreateIndexIfNotExists<CommissionPayout>("IX_SC_Payout_Sp_Status", nameof(CommissionPayout.SalespersonId), nameof(CommissionPayout.StatusId));
        }

        public override void Down()
        {
        }
    }
}
