/*
 * Validates a role commission entry: a customer role must be set and the percent must lie between
 * 0 and 100. Each rule's error text is fetched from localized resources.
 */
using FluentValidation;
using Nop.Plugin.Misc.SalesCommissions.Areas.Admin.Models.RoleCommissions;
using Nop.Services.Localization;
using Nop.Web.Framework.Validators;

namespace Nop.Plugin.Misc.SalesCommissions.Areas.Admin.Validators.RoleCommissions;

public class RoleCommissionValidator : BaseNopValidator<RoleCommissionModel>
{
    public RoleCommissionValidator(ILocalizationService localizationService)
    {
        // Rejects 0 and negative ids, so a valid role id is at least 1.
        RuleFor(model => model.CustomerRoleId)
            .GreaterThan(0)
            .WithMessageAwait(localizationService.GetResourceAsync(
                "Plugins.Misc.SalesCommissions.RoleCommissions.Fields.Role.Required"));

        // Both bounds are accepted: 0 and 100 pass, while 100.01 or -0.5 fails.
        RuleFor(model => model.Percent)
            .InclusiveBetween(0m, 100m)
            .WithMessageAwait(localizationService.GetResourceAsync(
                "Plugins.Misc.SalesCommissions.Validation.PercentRange"));
    }
}
