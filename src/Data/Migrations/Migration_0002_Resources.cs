/*
 * Writes the plugin's locale strings for every language in the database, choosing the Spanish or
 * English text of each entry in SalesCommissionsLocaleResources.Resources for each language. For
 * each pair of language and key, any row with the same name for that language is deleted and a new
 * one is inserted. A rerun therefore replaces values instead of adding duplicates.
 */
using System.Linq;
using FluentMigrator;
using LinqToDB;
using Nop.Core.Domain.Localization;
using Nop.Data;
using Nop.Data.Migrations;

namespace Nop.Plugin.Misc.SalesCommissions.Data.Migrations
{
    [NopMigration("2026/07/20 10:00:00", "Nop.Plugin.Misc.SalesCommissions locale resources (en-US base and es-MX override)", MigrationProcessType.Update)]
    public class Migration_0002_Resources : Migration
    {
        private readonly INopDataProvider _dataProvider;

        public Migration_0002_Resources(INopDataProvider dataProvider)
        {
            _dataProvider = dataProvider;
        }

        public override void Down()
        {
        }

        public override void Up()
        {
            var languages = _dataProvider.GetTable<Language>().ToList();
            var resources = _dataProvider.GetTable<LocaleStringResource>();

            foreach (var language in languages)
            {
                var culture = language.LanguageCulture ?? string.Empty;
                var uniqueSeoCode = language.UniqueSeoCode ?? string.Empty;

                // A culture such as "es-MX", or an SEO code of "mx" or "es" in any letter case,
                // selects Spanish. Every other language gets English, including one whose culture
                // and code are both null.
                var isSpanish = culture.StartsWith("es", System.StringComparison.OrdinalIgnoreCase) ||
                                uniqueSeoCode.Equals("mx", System.StringComparison.OrdinalIgnoreCase) ||
                                uniqueSeoCode.Equals("es", System.StringComparison.OrdinalIgnoreCase);

                foreach (var entry in SalesCommissionsLocaleResources.Resources)
                {
                    var resourceName = entry.Key;
                    var resourceValue = isSpanish ? entry.Value.SpanishValue : entry.Value.EnglishValue;

                    // Names are compared lowercased, so a stored row that differs only in letter
                    // case is replaced too.
                    var existing = resources.FirstOrDefault(x =>
                        x.ResourceName.ToLower() == resourceName.ToLower() &&
                        x.LanguageId == language.Id);

                    if (existing != null)
                        _dataProvider.DeleteEntity(existing);

                    _dataProvider.InsertEntity(new LocaleStringResource
                    {
                        ResourceName = resourceName,
                        ResourceValue = resourceValue,
                        LanguageId = language.Id
                    });
                }
            }
        }
    }
}
