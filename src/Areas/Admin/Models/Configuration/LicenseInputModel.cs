/*
 * Holds an optional license key from the admin configuration, with its field label taken from a
 * localized resource.
 */
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace Nop.Plugin.Misc.SalesCommissions.Areas.Admin.Models.Configuration;

public record LicenseInputModel : BaseNopModel
{
    [NopResourceDisplayName("Plugins.Misc.SalesCommissions.License.Fields.LicenseKey")]
    public string? LicenseKey { get; set; }
}
