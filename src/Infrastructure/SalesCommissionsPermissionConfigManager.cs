/*
 * Declares the plugin's five permissions in the "SalesCommissions" category, each granted by
 * default to the administrators role, and exposes the same five system names as a plain list.
 */
using System.Collections.Generic;
using Nop.Core.Domain.Customers;
using Nop.Plugin.Misc.SalesCommissions;
using Nop.Services.Security;

namespace Nop.Plugin.Misc.SalesCommissions.Infrastructure
{
    public class SalesCommissionsPermissionConfigManager : IPermissionConfigManager
    {
        public const string CATEGORY = "SalesCommissions";

        /// <summary>
        /// The admin menu gates its items with the other four names; MANAGE is not used there.
        /// </summary>
        public const string MANAGE = "Misc.SalesCommissions.Manage";
        public const string MANAGE_SALESPEOPLE = "Misc.SalesCommissions.ManageSalespeople";
        public const string MANAGE_PAYOUTS = "Misc.SalesCommissions.ManagePayouts";
        public const string VIEW_REPORTS = "Misc.SalesCommissions.ViewReports";
        public const string CONFIGURATION = "Misc.SalesCommissions.Configuration";

        /// <summary>
        /// Built anew on every read, so callers cannot change the stored configuration through the
        /// returned list.
        /// </summary>
        public IList<PermissionConfig> AllConfigs => new List<PermissionConfig>
        {
            new PermissionConfig("Sales Commissions. Manage order commissions", MANAGE, CATEGORY, NopCustomerDefaults.AdministratorsRoleName),
            new PermissionConfig("Sales Commissions. Manage salespeople and rates", MANAGE_SALESPEOPLE, CATEGORY, NopCustomerDefaults.AdministratorsRoleName),
            new PermissionConfig("Sales Commissions. Manage payouts", MANAGE_PAYOUTS, CATEGORY, NopCustomerDefaults.AdministratorsRoleName),
            new PermissionConfig("Sales Commissions. View reports", VIEW_REPORTS, CATEGORY, NopCustomerDefaults.AdministratorsRoleName),
            new PermissionConfig("Sales Commissions. Manage the configuration", CONFIGURATION, CATEGORY, NopCustomerDefaults.AdministratorsRoleName)
        };

        /// <summary>
        /// Lists the same five names in the same order as AllConfigs. Any permission added there
        /// must be added here as well to keep the two in step.
        /// </summary>
        public static IReadOnlyList<string> AllPermissionSystemNames => new[]
        {
            MANAGE, MANAGE_SALESPEOPLE, MANAGE_PAYOUTS, VIEW_REPORTS, CONFIGURATION
        };
    }
}
