using System;
using Nop.Core;

namespace Nop.Plugin.Misc.SalesCommissions.Domain
{
    /// <summary>
    /// An individualized commission rule for a salesperson.
    /// </summary>
    public class CommissionRule : BaseEntity
    {
        public int SalespersonId { get; set; }

        /// <summary>
        /// Store the rule applies to (0 = all stores)
        /// </summary>
        public int StoreId { get; set; }

        /// <summary>
        /// Persisted integer behind Scope; indexed together with SalespersonId and EntityId.
        /// </summary>
        public int ScopeId { get; set; }

        /// <summary>
        /// EntityId = 0 for StoreDefault; category/manufacturer/product id or CustomerId otherwise
        /// </summary>
        public int EntityId { get; set; }

        public decimal Percent { get; set; }

        /// <summary>
        /// Ordering between competing rules is decided by the code that reads it, not here.
        /// </summary>
        public int Priority { get; set; }

        public bool Active { get; set; }

        public DateTime CreatedOnUtc { get; set; }

        public DateTime UpdatedOnUtc { get; set; }

        /// <summary>
        /// Scope
        /// </summary>
        public CommissionRuleScope Scope
        {
            // Casting does not validate; an unknown ScopeId yields an unnamed enum value.
            get => (CommissionRuleScope)ScopeId;
            set => ScopeId = (int)value;
        }
    }
}
