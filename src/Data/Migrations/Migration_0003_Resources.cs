/*
 * Reapplies the same per-language delete-then-insert of every entry in
 * SalesCommissionsLocaleResources.Resources, then deletes a fixed list of retired keys for that
 * language. Spanish text goes to languages whose culture starts with "es" or whose SEO code is
 * "mx" or "es"; all others get English. Removal runs after insertion within each language, so a
 * key listed both in Resources and in _retiredResourceNames ends up absent. Down restores nothing.
 */
using System.Linq;
using FluentMigrator;
using LinqToDB;
using Nop.Core.Domain.Localization;
using Nop.Data;
using Nop.Data.Migrations;

namespace Nop.Plugin.Misc.SalesCommissions.Data.Migrations
{
    /// <summary>
    /// UX improvements batch: new/changed locale resources for the admin pages.
    /// </summary>
    [NopMigration("2026/07/22 09:00:00", "Nop.Plugin.Misc.SalesCommissions locale resources for the 1.02 UX batch", MigrationProcessType.Update)]
    public class Migration_0003_Resources : Migration
    {
        private readonly INopDataProvider _dataProvider;

        public Migration_0003_Resources(INopDataProvider dataProvider)
        {
            _dataProvider = dataProvider;
        }

        /// <summary>Resource keys retired by the 1.02 UX batch</summary>
        private static readonly string[] _retiredResourceNames = new[]
        {
            "Plugins.Misc.SalesCommissions.Salespeople.Fields.CustomerEmail.Hint",
            "Plugins.Misc.SalesCommissions.Salespeople.Fields.CustomerEmail.Required",
            "Plugins.Misc.SalesCommissions.Salespeople.Fields.CustomerEmail.NotFound",
            "Plugins.Misc.SalesCommissions.Salespeople.Fields.CustomerEmail.Duplicate",
            "Plugins.Misc.SalesCommissions.Settings.AccrualTrigger.Hint"
        };

        public override void Down()
        {
        }

        public override void Up()
        {
            // Languages are loaded into a list once, while resources stays a queryable table. Each
            // FirstOrDefault below therefore queries the database and sees rows deleted or
            // inserted earlier in the loop.
            var languages = _dataProvider.GetTable<Language>().ToList();
            var resources = _dataProvider.GetTable<LocaleStringResource>();

            foreach (var language in languages)
            {
                var culture = language.LanguageCulture ?? string.Empty;
                var uniqueSeoCode = language.UniqueSeoCode ?? string.Empty;

                var isSpanish = culture.StartsWith("es", System.StringComparison.OrdinalIgnoreCase) ||
                                uniqueSeoCode.Equals("mx", System.StringComparison.OrdinalIgnoreCase) ||
                                uniqueSeoCode.Equals("es", System.StringComparison.OrdinalIgnoreCase);

                // Upsert: delete then insert so re-running reinstalls cleanly
                foreach (var entry in SalesCommissionsLocaleResources.Resources)
                {
                    var resourceName = entry.Key;
                    var resourceValue = isSpanish ? entry.Value.SpanishValue : entry.Value.EnglishValue;

                    // Matching ignores letter case by lowercasing both sides, and is limited to
                    // the current language so rows of other languages stay untouched.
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

                // Remove strings retired by the 1.02 UX batch
                foreach (var retiredName in _retiredResourceNames)
                {
                    // FirstOrDefault deletes at most one row per retired name and language; a key
                    // that is not stored is skipped without error.
                    var retired = resources.FirstOrDefault(x =>
                        x.ResourceName.ToLower() == retiredName.ToLower() &&
                        x.LanguageId == language.Id);

                    if (retired != null)
                        _dataProvider.DeleteEntity(retired);
                }
            }
        }
    }
}
