/*
 * Maps each of the plugin's six entity types to a table name with the "SC_" prefix, and supplies
 * no column renames.
 */
using System;
using System.Collections.Generic;
using Nop.Data.Mapping;
using Nop.Plugin.Misc.SalesCommissions.Domain;

namespace Nop.Plugin.Misc.SalesCommissions.Data
{
    /// <summary>
    /// Table name compatibility
    /// </summary>
    public class SalesCommissionsNameCompatibility : INameCompatibility
    {
        /// <summary>
        /// The expression body builds a new dictionary on every read, so changes made to a returned
        /// instance are not kept.
        /// </summary>
        public Dictionary<Type, string> TableNames => new()
        {
            [typeof(Salesperson)] = "SC_Salesperson",
            [typeof(RoleCommission)] = "SC_RoleCommission",
            [typeof(CommissionRule)] = "SC_CommissionRule",
            [typeof(OrderCommission)] = "SC_OrderCommission",
            [typeof(OrderCommissionLine)] = "SC_OrderCommissionLine",
            [typeof(CommissionPayout)] = "SC_CommissionPayout"
        };

        public Dictionary<(Type, string), string> ColumnName => new();
    }
}
