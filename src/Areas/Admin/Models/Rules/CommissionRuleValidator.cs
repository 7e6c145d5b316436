/*
 * Validates a posted CommissionRuleModel. The percent must lie between 0 and 100 inclusive, and
 * each scope-specific field is required only under its matching scope. Error messages are
 * localized resource strings that are fetched asynchronously.
 */
using FluentValidation;
using Nop.Plugin.Misc.SalesCommissions.Domain;
using Nop.Services.Localization;
using Nop.Web.Framework.Validators;

namespace Nop.Plugin.Misc.SalesCommissions.Areas.Admin.Models.Rules;

public class CommissionRuleValidator : BaseNopValidator<CommissionRuleModel>
{
    public CommissionRuleValidator(ILocalizationService localizationService)
    {
        // Both ends count, so 0 and 100 pass and 100.5 fails.
        RuleFor(model => model.Percent)
            .InclusiveBetween(0, 100)
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.Misc.SalesCommissions.Validation.PercentRange"));

        // Under any other scope, a blank ProductSkuOrId is accepted.
        When(model => model.ScopeId == (int)CommissionRuleScope.Product, () =>
        {
            RuleFor(model => model.ProductSkuOrId)
                .NotEmpty()
                .WithMessageAwait(localizationService.GetResourceAsync("Plugins.Misc.SalesCommissions.Rules.Fields.Product.Required"));
        });

        // For example, ScopeId set to Category with CategoryId 0 fails, and CategoryId 5 passes.
        When(model => model.ScopeId == (int)CommissionRuleScope.Category, () =>
        {
            RuleFor(model => model.CategoryId)
                .GreaterThan(0)
                .WithMessageAwait(localizationService.GetResourceAsync("Plugins.Misc.SalesCommissions.Rules.Fields.Category.Required"));
        });
    }
}
