using System;
using Nop.Core;

namespace Nop.Plugin.Misc.SalesCommissions.Domain
{
    /// <summary>
    /// Generic commission rate by customer role; store 0 = all stores.
    /// </summary>
    public class RoleCommission : BaseEntity
    {
        public int CustomerRoleId { get; set; }

        public int StoreId { get; set; }

        public decimal Percent { get; set; }

        /// <summary>
        /// Lets several active rows for one role and store be ranked.
        /// </summary>
        public int Priority { get; set; }

        public bool Active { get; set; }

        public DateTime CreatedOnUtc { get; set; }

        public DateTime UpdatedOnUtc { get; set; }
    }
}
