/*
 * Adds a Sales Commissions branch to the admin menu whenever the menu is built, but only if the
 * plugin with system name "Misc.SalesCommissions" can be loaded. The root node groups six
 * children. BuildChildAsync builds each one from a localized title, a controller and action URL,
 * an icon, and a single permission name taken from SalesCommissionsPermissionConfigManager.
 * Resource turns a short key into the plugin's full resource name before localization.
 */
using System.Threading.Tasks;
using Nop.Plugin.Misc.SalesCommissions;
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Services.Plugins;
using Nop.Web.Framework.Events;
using Nop.Web.Framework.Menu;

namespace Nop.Plugin.Misc.SalesCommissions.Infrastructure
{
    /// <summary>
    /// Adds the Sales Commissions menu to the admin area.
    /// </summary>
    public class SalesCommissionsMenuEventConsumer : IConsumer<AdminMenuCreatedEvent>
    {
        private readonly ILocalizationService _localizationService;
        private readonly IPluginManager<IPlugin> _pluginManager;

        public SalesCommissionsMenuEventConsumer(
            ILocalizationService localizationService,
            IPluginManager<IPlugin> pluginManager)
        {
            _localizationService = localizationService;
            _pluginManager = pluginManager;
        }

        /// <summary>
        /// Each child's system name is the root's name plus a suffix, so "Salespeople" gives
        /// "Misc.SalesCommissions.Menu.Salespeople". Its URL comes from the event's GetMenuItemUrl
        /// for the given controller and action.
        /// </summary>
        private async Task<AdminMenuItem> BuildChildAsync(
            AdminMenuCreatedEvent eventMessage,
            string systemNameSuffix,
            string resourceKey,
            string controller,
            string action,
            string permission,
            string iconClass)
        {
            return new AdminMenuItem
            {
                SystemName = $"Misc.SalesCommissions.Menu.{systemNameSuffix}",
                Title = await _localizationService.GetResourceAsync(resourceKey),
                Url = eventMessage.GetMenuItemUrl(controller, action),
                Visible = true,
                IconClass = iconClass,
                PermissionNames = new List<string> { permission }
            };
        }

        /// <summary>
        /// "Menu.Root" becomes "Plugins.Misc.SalesCommissions.Menu.Root".
        /// </summary>
        private static string Resource(string key) => $"Plugins.Misc.SalesCommissions.{key}";

        public async Task HandleEventAsync(AdminMenuCreatedEvent eventMessage)
        {
            // Only show the menu when the plugin is installed
            var plugin = await _pluginManager.LoadPluginBySystemNameAsync("Misc.SalesCommissions");
            // With no loaded plugin, the menu is left exactly as the event delivered it.
            if (plugin == null)
                return;

            // The root has no URL or permission list; it only groups the children added below.
            var root = new AdminMenuItem
            {
                SystemName = "Misc.SalesCommissions.Menu",
                Title = await _localizationService.GetResourceAsync(Resource("Menu.Root")),
                Visible = true,
                IconClass = "fas fa-hand-holding-usd"
            };

            // Salespeople, role commissions and rules all require MANAGE_SALESPEOPLE, while
            // report, payouts and configuration each use their own permission.
            root.ChildNodes.Add(await BuildChildAsync(eventMessage, "Salespeople", Resource("Menu.Salespeople"),
                "Salesperson", "List", SalesCommissionsPermissionConfigManager.MANAGE_SALESPEOPLE, "fas fa-user-tie"));

            root.ChildNodes.Add(await BuildChildAsync(eventMessage, "RoleCommissions", Resource("Menu.RoleCommissions"),
                "RoleCommission", "List", SalesCommissionsPermissionConfigManager.MANAGE_SALESPEOPLE, "fas fa-users-cog"));

            root.ChildNodes.Add(await BuildChildAsync(eventMessage, "Rules", Resource("Menu.Rules"),
                "CommissionRule", "List", SalesCommissionsPermissionConfigManager.MANAGE_SALESPEOPLE, "fas fa-percentage"));

            root.ChildNodes.Add(await BuildChildAsync(eventMessage, "Report", Resource("Menu.Report"),
                "CommissionReport", "Index", SalesCommissionsPermissionConfigManager.VIEW_REPORTS, "fas fa-chart-line"));

            root.ChildNodes.Add(await BuildChildAsync(eventMessage, "Payouts", Resource("Menu.Payouts"),
                "CommissionPayout", "List", SalesCommissionsPermissionConfigManager.MANAGE_PAYOUTS, "fas fa-money-check-alt"));

            root.ChildNodes.Add(await BuildChildAsync(eventMessage, "Configuration", Resource("Menu.Configuration"),
                "SalesCommissionsConfiguration", "Configure", SalesCommissionsPermissionConfigManager.CONFIGURATION, "fas fa-cog"));

            // The root is attached only after all six children are built, so an exception while
            // localizing leaves the menu without a partial branch.
            eventMessage.RootMenuItem.ChildNodes.Add(root);
        }
    }
}
