/*
 * Commission record for one order and salesperson. Integer columns sit behind the typed Status and
 * AttributionSource properties, and NetAmount is derived from Amount and ReversedAmount.
 */
using System;
using Nop.Core;

namespace Nop.Plugin.Misc.SalesCommissions.Domain
{
    /// <summary>
    /// Commission generated for a given order and salesperson.
    /// </summary>
    public class OrderCommission : BaseEntity
    {
        public int OrderId { get; set; }

        public int StoreId { get; set; }

        public int SalespersonId { get; set; }

        public decimal CommissionableBase { get; set; }

        public decimal CommissionPercentEffective { get; set; }

        public decimal Amount { get; set; }

        /// <summary>
        /// Subtracted from Amount in NetAmount: an Amount of 100 with a ReversedAmount of 30 gives
        /// a net of 70.
        /// </summary>
        public decimal ReversedAmount { get; set; }

        public decimal ReversedAmountSettled { get; set; }

        public int StatusId { get; set; }

        public int AttributionSourceId { get; set; }

        /// <summary>
        /// Null while the commission belongs to no payout; the schema migration indexes this
        /// column.
        /// </summary>
        public int? PayoutId { get; set; }

        public DateTime? AccruedOnUtc { get; set; }

        public string Notes { get; set; }

        public DateTime CreatedOnUtc { get; set; }

        public DateTime UpdatedOnUtc { get; set; }

        /// <summary>
        /// Net accrued amount (excluding refunds)
        /// </summary>
        public decimal NetAmount => Amount - ReversedAmount;

        /// <summary>
        /// Status
        /// </summary>
        public CommissionStatus Status
        {
            // Like AttributionSource below, this cast accepts any integer, whether or not a
            // CommissionStatus member has that value.
            get => (CommissionStatus)StatusId;
            set => StatusId = (int)value;
        }

        /// <summary>
        /// Attribution source
        /// </summary>
        public AttributionSource AttributionSource
        {
            get => (AttributionSource)AttributionSourceId;
            set => AttributionSourceId = (int)value;
        }
    }
}
