/*
 * Carries the Sales Commissions settings between the admin configuration page and its handler, as
 * a record built on BaseNopModel. Settings are int, bool or string values grouped into engine,
 * attribution, adjustment and POS sections, and most of them pair with an _OverrideForStore flag
 * that works with ActiveStoreScopeConfiguration from ISettingsModel. The two int ids are chosen
 * from the AvailableAccrualTriggers and AvailableCommissionBases lists, which the constructor
 * creates empty. License, online status and trial members carry further state alongside the
 * settings.
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace Nop.Plugin.Misc.SalesCommissions.Areas.Admin.Models.Configuration;

/// <summary>Admin settings form model for the Sales Commissions plugin.</summary>
public record ConfigurationModel : BaseNopModel, ISettingsModel
{
    /// <summary>
    /// Creating both option lists here means a new model never holds null lists, so code can add
    /// items to them straight away.
    /// </summary>
    public ConfigurationModel()
    {
        AvailableAccrualTriggers = new List<SelectListItem>();
        AvailableCommissionBases = new List<SelectListItem>();
    }

    //----------------------------------------------------------------
    // Store-scope plumbing (required by ISettingsModel)
    //----------------------------------------------------------------
    public int ActiveStoreScopeConfiguration { get; set; }

    //----------------------------------------------------------------
    // Engine settings
    //----------------------------------------------------------------
    [NopResourceDisplayName("Plugins.Misc.SalesCommissions.Settings.AccrualTrigger")]
    public int AccrualTriggerId { get; set; }
    /// <summary>
    /// Each _OverrideForStore flag pairs with the setting declared just above it and marks whether
    /// that value is kept for the store in ActiveStoreScopeConfiguration rather than shared.
    /// </summary>
    public bool AccrualTriggerId_OverrideForStore { get; set; }

    /// <summary>
    /// The id is a plain int, so only the entries put into AvailableCommissionBases limit which
    /// values a form can submit.
    /// </summary>
    [NopResourceDisplayName("Plugins.Misc.SalesCommissions.Settings.CommissionBasis")]
    public int CommissionBasisId { get; set; }
    public bool CommissionBasisId_OverrideForStore { get; set; }

    [NopResourceDisplayName("Plugins.Misc.SalesCommissions.Settings.IncludeShippingInBase")]
    public bool IncludeShippingInBase { get; set; }
    public bool IncludeShippingInBase_OverrideForStore { get; set; }

    [NopResourceDisplayName("Plugins.Misc.SalesCommissions.Settings.DeductOrderLevelDiscount")]
    public bool DeductOrderLevelDiscountProportionally { get; set; }
    public bool DeductOrderLevelDiscountProportionally_OverrideForStore { get; set; }

    //----------------------------------------------------------------
    // Commission Attribution
    //----------------------------------------------------------------
    [NopResourceDisplayName("Plugins.Misc.SalesCommissions.Settings.AutoAttributeStoreDefault")]
    public bool AutoAttributeStoreDefault { get; set; }
    /// <summary>
    /// Both attribution switches are independent bools, so the model allows them to be on at the
    /// same time.
    /// </summary>
    public bool AutoAttributeStoreDefault_OverrideForStore { get; set; }

    [NopResourceDisplayName("Plugins.Misc.SalesCommissions.Settings.MapAffiliateToSalesperson")]
    public bool MapAffiliateToSalesperson { get; set; }
    public bool MapAffiliateToSalesperson_OverrideForStore { get; set; }

    //----------------------------------------------------------------
    // Adjustment handling
    //----------------------------------------------------------------
    [NopResourceDisplayName("Plugins.Misc.SalesCommissions.Settings.ReverseOnCancellation")]
    public bool ReverseOnCancellation { get; set; }
    /// <summary>
    /// Cancellation and refund each get their own switch and their own store override.
    /// </summary>
    public bool ReverseOnCancellation_OverrideForStore { get; set; }

    [NopResourceDisplayName("Plugins.Misc.SalesCommissions.Settings.ReverseOnRefund")]
    public bool ReverseOnRefund { get; set; }
    public bool ReverseOnRefund_OverrideForStore { get; set; }

    //----------------------------------------------------------------
    // POS staff attribution — the order custom-value key.
    //----------------------------------------------------------------
    [NopResourceDisplayName("Plugins.Misc.SalesCommissions.Settings.PosCustomValueKey")]
    public string PosCustomValueKey { get; set; }
    /// <summary>
    /// A string key, unlike the other settings, can come back null or empty from a form.
    /// </summary>
    public bool PosCustomValueKey_OverrideForStore { get; set; }

    //----------------------------------------------------------------
    // Display helpers
    //----------------------------------------------------------------
    [NopResourceDisplayName("Plugins.Misc.SalesCommissions.Settings.DeleteDataOnUninstall")]
    public bool DeleteDataOnUninstall { get; set; }

    /// <summary>
    /// These lists feed the drop-downs for AccrualTriggerId and CommissionBasisId; a selected value
    /// must match one of their entries.
    /// </summary>
    public IList<SelectListItem> AvailableAccrualTriggers { get; set; }
    public IList<SelectListItem> AvailableCommissionBases { get; set; }

    //----------------------------------------------------------------
    // Licensing
    //----------------------------------------------------------------
    [NopResourceDisplayName("Plugins.Misc.SalesCommissions.License.Fields.LicenseKey")]
    public string LicenseKey { get; set; }
    /// <summary>
    /// From here on, only LicenseKey has a NopResourceDisplayName label, and none of the license
    /// members has a store override.
    /// </summary>
    public bool LicenseActivated { get; set; }
    public bool LicenseInGracePeriod { get; set; }
    public bool LicenseIsExpired { get; set; }
    public bool LicenseIsDevelopmentHost { get; set; }
    public bool LicenseEnforcementActive { get; set; }
    public bool LicenseHasSignedLicense { get; set; }
    public bool LicenseIsPerpetual { get; set; }
    public string LicenseCurrentHost { get; set; }
    public string LicensedTo { get; set; }
    public string LicensedDomainsText { get; set; }
    /// <summary>
    /// Nullable, so the model can hold a license with no expiry time at all.
    /// </summary>
    public DateTime? LicenseExpiresAtUtc { get; set; }
    public string LicenseStatusText { get; set; }

    //----------------------------------------------------------------
    // Online status
    //----------------------------------------------------------------
    public string OnlineStatus { get; set; }
    /// <summary>
    /// OnlineObservation is a separate flag, so it is not derived from the OnlineStatus text.
    /// </summary>
    public bool OnlineObservation { get; set; }

    //----------------------------------------------------------------
    // Trial gauge
    //----------------------------------------------------------------
    public bool IsTrial { get; set; }
    /// <summary>
    /// Nothing here keeps TrialUsed within TrialQuota or the quota above zero, so any gauge ratio
    /// built from them has to handle a zero quota.
    /// </summary>
    public int TrialUsed { get; set; }
    public int TrialQuota { get; set; }
    public string PurchaseUrl { get; set; }
}
