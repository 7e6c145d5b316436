/*
 * Validates the admin configuration model with FluentValidation. It rejects a missing POS custom
 * value key and reports a localized error message.
 */
using FluentValidation;
using Nop.Services.Localization;
using Nop.Web.Framework.Validators;

namespace Nop.Plugin.Misc.SalesCommissions.Areas.Admin.Models.Configuration;

public class ConfigurationValidator : BaseNopValidator<ConfigurationModel>
{
    public ConfigurationValidator(ILocalizationService localizationService)
    {
        // NotEmpty fails on null, empty or whitespace-only strings.
        RuleFor(model => model.PosCustomValueKey)
            .NotEmpty()
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.Misc.SalesCommissions.Settings.PosCustomValueKey.Required"));
    }
}
