using System;
using Nop.Core;

namespace Nop.Plugin.Misc.SalesCommissions.Domain
{
    /// <summary>
    /// Salesperson linked to a nopCommerce customer (and optionally an affiliate).
    /// </summary>
    public class Salesperson : BaseEntity
    {
        public int CustomerId { get; set; }

        public string DisplayName { get; set; }

        /// <summary>
        /// 0 = global
        /// </summary>
        public int StoreId { get; set; }

        /// <summary>
        /// Null means no salesperson-level rate is set.
        /// </summary>
        public decimal? DefaultCommissionPercent { get; set; }

        public int AffiliateId { get; set; }

        public bool IsDefaultForStore { get; set; }

        public bool Active { get; set; }

        /// <summary>
        /// Soft delete flag kept alongside Active and included in the store index.
        /// </summary>
        public bool Deleted { get; set; }

        public DateTime CreatedOnUtc { get; set; }

        public DateTime UpdatedOnUtc { get; set; }
    }
}
