/*
 * Validates the salesperson form and fetches every error message from localized resources.
 */
using FluentValidation;
using Nop.Plugin.Misc.SalesCommissions.Areas.Admin.Models.Salespeople;
using Nop.Services.Localization;
using Nop.Web.Framework.Validators;

namespace Nop.Plugin.Misc.SalesCommissions.Areas.Admin.Validators.Salespeople;

public class SalespersonValidator : BaseNopValidator<SalespersonModel>
{
    public SalespersonValidator(ILocalizationService localizationService)
    {
        // Applies only when Id is 0 (a new record), so an edit that sends no customer still
        // passes.
        RuleFor(model => model.CustomerId)
            .GreaterThan(0)
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.Misc.SalesCommissions.Salespeople.Fields.Customer.NotSelected"))
            .When(model => model.Id == 0);

        // Inclusive bounds: 0, 12.5 and 100 pass, while 100.01 or -1 fail; null skips the rule.
        RuleFor(model => model.DefaultCommissionPercent)
            .InclusiveBetween(0m, 100m)
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.Misc.SalesCommissions.Validation.PercentRange"))
            .When(model => model.DefaultCommissionPercent.HasValue);

        // Rejects only negative ids, so 0 passes.
        RuleFor(model => model.AffiliateId)
            .GreaterThanOrEqualTo(0)
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.Misc.SalesCommissions.Validation.AffiliateRange"));
    }
}
