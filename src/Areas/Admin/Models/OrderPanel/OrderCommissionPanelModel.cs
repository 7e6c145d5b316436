/*
 * Plain data holder with no logic: the commission fields come as display-ready strings and flags,
 * and only the two Assign properties act as form inputs.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace Nop.Plugin.Misc.SalesCommissions.Areas.Admin.Models.OrderPanel;

/// <summary>
/// Models the "Sales commission" panel on a nopCommerce order page. Combines:
///   - Read-only display of the commission state for this order, if any.
///   - The inputs for assigning a salesperson to the order's commission.
/// </summary>
public record OrderCommissionPanelModel : BaseNopModel
{
    public OrderCommissionPanelModel()
    {
        // The constructor starts the list empty, so a view can enumerate AvailableSalespeople even
        // when no options are added.
        AvailableSalespeople = new List<SelectListItem>();
    }

    public int OrderId { get; set; }

    public bool HasCommission { get; set; }
    public int CommissionId { get; set; }
    public int SalespersonId { get; set; }
    public string? SalespersonName { get; set; }
    public string? StatusText { get; set; }
    public string? StatusTooltip { get; set; }
    public string? StatusBadgeClass { get; set; }
    public string? AttributionSourceText { get; set; }

    /// <summary>
    /// HasPendingAdjustment is the flag that goes with PendingAdjustmentText; nothing here keeps
    /// the two in step.
    /// </summary>
    public bool HasPendingAdjustment { get; set; }
    public string? PendingAdjustmentText { get; set; }

    /// <summary>
    /// Amounts are held as strings, so any number or currency formatting is done before the model
    /// is filled.
    /// </summary>
    public string? BaseText { get; set; }
    public string? PercentText { get; set; }
    public string? AmountText { get; set; }
    public string? ReversedText { get; set; }
    public string? NetText { get; set; }
    public string? Notes { get; set; }

    public bool IsPaidOut { get; set; }
    public bool IsAccrued { get; set; }

    /// <summary>
    /// The label comes from this locale resource key, not from the property name.
    /// </summary>
    [NopResourceDisplayName("Plugins.Misc.SalesCommissions.OrderPanel.AssignSalesperson")]
    public int AssignSalespersonId { get; set; }

    [NopResourceDisplayName("Plugins.Misc.SalesCommissions.OrderPanel.AssignByEmail")]
    public string? AssignCustomerEmail { get; set; }

    /// <summary>
    /// The property is settable, so the constructor's empty list can be swapped for another list.
    /// </summary>
    public IList<SelectListItem> AvailableSalespeople { get; set; }
}
