/*
 * Re-applies the plugin's localized strings for every language during an update, picking Spanish
 * or English text per language and replacing any stored row with a freshly inserted one. Down is
 * empty, so rolling back leaves the new texts in place.
 */
using FluentMigrator;
using Nop.Core.Domain.Localization;
using Nop.Data;
using Nop.Data.Migrations;

namespace Nop.Plugin.Misc.SalesCommissions.Data.Migrations;

/// <summary>
/// Re-applies the plugin's locale resources for every language,
/// using the Spanish texts for Spanish catalogs and the English texts otherwise.
/// </summary>
[NopMigration("2026/07/23 09:00:00", "Nop.Plugin.Misc.SalesCommissions localized audit notes and plain status chips", MigrationProcessType.Update)]
public class Migration_0004_Resources : Migration
{
    private readonly INopDataProvider _dataProvider;

    public Migration_0004_Resources(INopDataProvider dataProvider)
    {
        _dataProvider = dataProvider;
    }

    public override void Down()
    {
    }

    public override void Up()
    {
        // Materialized up front so the loop runs over a fixed list of languages while resource
        // rows are deleted and inserted.
        var languages = _dataProvider.GetTable<Language>().ToList();
        // Left as a queryable, so each lookup below runs its own query and sees rows changed
        // earlier in the loop.
        var existingResources = _dataProvider.GetTable<LocaleStringResource>();

        foreach (var language in languages)
        {
            var cultureCode = language.LanguageCulture ?? string.Empty;
            var seoCode = language.UniqueSeoCode ?? string.Empty;
            // Culture "es-MX" or SEO code "mx" selects Spanish; "en-US" with SEO code "en" gets
            // English. Nulls were replaced above so these calls cannot throw.
            var isSpanishCatalog = cultureCode.StartsWith("es", StringComparison.OrdinalIgnoreCase) ||
                                   seoCode.Equals("mx", StringComparison.OrdinalIgnoreCase) ||
                                   seoCode.Equals("es", StringComparison.OrdinalIgnoreCase);

            foreach (var item in SalesCommissionsLocaleResources.Resources)
            {
                var resourceName = item.Key;
                var value = isSpanishCatalog ? item.Value.SpanishValue : item.Value.EnglishValue;

                // Names match case-insensitively, and at most one existing row per name and
                // language is removed before the insert.
                var existing = existingResources.FirstOrDefault(x =>
                    x.ResourceName.ToLower() == resourceName.ToLower() && x.LanguageId == language.Id);

                if (existing != null)
                    _dataProvider.DeleteEntity(existing);

                _dataProvider.InsertEntity(new LocaleStringResource
                {
                    ResourceName = resourceName,
                    ResourceValue = value,
                    LanguageId = language.Id
                });
            }
        }
    }
}
