/*
 * Payout record for one salesperson and store over a period, storing its state as the integer
 * StatusId with Status as a typed view.
 */
using System;
using Nop.Core;

namespace Nop.Plugin.Misc.SalesCommissions.Domain
{
    /// <summary>
    /// A payout over a period for a salesperson.
    /// </summary>
    public class CommissionPayout : BaseEntity
    {
        public int SalespersonId { get; set; }

        public int StoreId { get; set; }

        public DateTime PeriodStartUtc { get; set; }

        public DateTime PeriodEndUtc { get; set; }

        public decimal TotalAmount { get; set; }

        public int StatusId { get; set; }

        public string Reference { get; set; }

        /// <summary>
        /// Stays null until a payment time is recorded.
        /// </summary>
        public DateTime? PaidOnUtc { get; set; }

        public int CreatedByCustomerId { get; set; }

        public DateTime CreatedOnUtc { get; set; }

        /// <summary>
        /// Status
        /// </summary>
        public PayoutStatus Status
        {
            // The cast does not check the value, so an integer with no matching PayoutStatus
            // member still converts.
            get => (PayoutStatus)StatusId;
            set => StatusId = (int)value;
        }
    }
}
