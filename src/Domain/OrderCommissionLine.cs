/*
 * Per-item commission row tied to an OrderCommission through OrderCommissionId, keeping the base,
 * applied percent and rate source used for the item.
 */
using Nop.Core;

namespace Nop.Plugin.Misc.SalesCommissions.Domain
{
    /// <summary>
    /// Commission line for an order item, with full traceability.
    /// </summary>
    public class OrderCommissionLine : BaseEntity
    {
        public int OrderCommissionId { get; set; }

        public int OrderItemId { get; set; }

        public int ProductId { get; set; }

        public decimal LineBase { get; set; }

        public decimal PercentApplied { get; set; }

        public int RateSourceId { get; set; }

        public decimal LineCommission { get; set; }

        /// <summary>
        /// RateSource
        /// </summary>
        public CommissionRateSource RateSource
        {
            // Unchecked cast of RateSourceId; setting RateSource rewrites that integer.
            get => (CommissionRateSource)RateSourceId;
            set => RateSourceId = (int)value;
        }
    }
}
