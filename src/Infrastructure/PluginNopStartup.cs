/*
 * Registers the plugin's services with the dependency injection container when the application
 * starts. Every service is scoped, giving one instance per request scope. A named HttpClient is
 * also added for license heartbeat calls. Configure adds nothing to the request pipeline.
 */
using System;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Http.Extensions;
using Nop.Core.Infrastructure;
using Nop.Plugin.Misc.SalesCommissions.Areas.Admin.Factories;
using Nop.Plugin.Misc.SalesCommissions.Licensing;
using Nop.Plugin.Misc.SalesCommissions.Services;

namespace Nop.Plugin.Misc.SalesCommissions.Infrastructure
{
    public class PluginNopStartup : INopStartup
    {
        public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
        {
            // Domain services
            services.AddScoped<ISalespersonService, SalespersonService>();
            services.AddScoped<IRoleCommissionService, RoleCommissionService>();
            services.AddScoped<ICommissionRuleService, CommissionRuleService>();
            services.AddScoped<ICommissionCalculationService, CommissionCalculationService>();

            // Order processing
            services.AddScoped<IOrderCommissionService, OrderCommissionService>();
            services.AddScoped<IOrderAttributionResolver, OrderAttributionResolver>();

            // Payouts and exports
            services.AddScoped<ICommissionPayoutService, CommissionPayoutService>();
            services.AddScoped<ICommissionExportService, CommissionExportService>();

            // License
            services.AddScoped<ISalesCommissionsLicenseService, SalesCommissionsLicenseService>();

            // Consumers get this client from IHttpClientFactory by the exact name string, and a
            // mismatched name yields a client without this timeout. Any request slower than 8
            // seconds is cancelled.
            services.AddHttpClient("sales-commissions-license-heartbeat", client =>
            {
                client.Timeout = TimeSpan.FromSeconds(8);
            });
            services.AddScoped<ILicenseHeartbeatService, LicenseHeartbeatService>();

            // Admin model factories
            services.AddScoped<ISalesCommissionsModelFactory, SalesCommissionsModelFactory>();
        }

        public void Configure(IApplicationBuilder application)
        {
        }

        /// <summary>
        /// Startup classes run in ascending Order, so this one registers after those with lower
        /// values.
        /// </summary>
        public int Order => 3000;
    }
}
