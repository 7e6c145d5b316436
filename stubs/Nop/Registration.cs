// Stand-in for the host's start-up wiring, written from what the plug-in expects the host to find and register.
using FluentValidation;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Directory;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Data.Migrations;
using Nop.Services.Affiliates;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Events;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Framework;
using Nop.Web.Framework.Validators;

namespace Nop.Web.Framework.Infrastructure.Extensions
{
    public static class ServiceCollectionExtensions
    {
        /// <summary>
        /// Registers the host's services over the SQLite database of "ConnectionStrings:Nop", then what the host finds in
        /// the Nop*.dll assemblies: event consumers, validators and each INopStartup in ascending Order.
        /// </summary>
        public static IServiceCollection AddNopServices(this IServiceCollection services, IConfiguration configuration)
        {
            // Without a "Nop" connection string, the data goes to a nop.db file. nopCommerce
            // itself has no SQLite data provider.
            services.AddSingleton(new NopDataSettings(configuration.GetConnectionString("Nop") ?? "Data Source=nop.db"));
            services.AddScoped<SqliteNopDataProvider>();
            services.AddScoped<INopDataProvider>(provider => provider.GetRequiredService<SqliteNopDataProvider>());
            services.AddScoped(typeof(IRepository<>), typeof(EntityRepository<>));
            services.AddScoped<IMigrationManager, MigrationManager>();

            services.AddHttpContextAccessor();
            services.AddHttpClient();
            services.AddSingleton<IStaticCacheManager, MemoryStaticCacheManager>();
            services.AddSingleton<SettingsCache>();
            services.AddScoped<ISettingService, SettingService>();
            // This stub registers only CurrencySettings and loads it without a store. nopCommerce
            // registers every ISettings class and loads each one for the current store.
            services.AddScoped(provider => provider.GetRequiredService<ISettingService>().LoadSettingAsync<CurrencySettings>().GetAwaiter().GetResult());
            services.AddScoped<IStoreContext, WebStoreContext>();
            services.AddScoped<IWorkContext, WebWorkContext>();
            services.AddScoped<IWebHelper, WebHelper>();
            services.AddScoped<ILanguageService, LanguageService>();
            services.AddScoped<ILocalizationService, LocalizationService>();
            services.AddScoped<IStoreService, StoreService>();
            services.AddScoped<ICustomerService, CustomerService>();
            services.AddScoped<IOrderService, OrderService>();
            services.AddScoped<IProductService, ProductService>();
            services.AddScoped<ICategoryService, CategoryService>();
            services.AddScoped<IAffiliateService, AffiliateService>();
            services.AddScoped<IAddressService, AddressService>();
            services.AddScoped<ICurrencyService, CurrencyService>();
            services.AddScoped<IPriceFormatter, PriceFormatter>();
            services.AddScoped<IDateTimeHelper, DateTimeHelper>();
            services.AddScoped<IPermissionService, PermissionService>();
            services.AddScoped<IScheduleTaskService, ScheduleTaskService>();
            services.AddScoped<ScheduleTaskRunner>();
            services.AddScoped<IEventPublisher, EventPublisher>();
            services.AddScoped<ILogger, DefaultLogger>();
            services.AddScoped<INotificationService, NotificationService>();
            services.AddScoped<IPluginService, PluginService>();
            services.AddScoped(typeof(IPluginManager<>), typeof(PluginManager<>));

            foreach (var type in TypeFinder.FindClassesOfType(typeof(IConsumer<>)))
                foreach (var consumer in type.GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IConsumer<>)))
                    services.AddScoped(consumer, type);

            foreach (var type in TypeFinder.FindClassesOfType(typeof(BaseNopValidator<>)))
                services.AddScoped(type.GetInterfaces().First(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IValidator<>)), type);

            foreach (var startup in GetStartups())
                startup.ConfigureServices(services, configuration);

            return services;
        }

        private static IEnumerable<INopStartup> GetStartups() =>
            TypeFinder.FindClassesOfType<INopStartup>().Select(t => (INopStartup)Activator.CreateInstance(t)).OrderBy(s => s.Order);

        /// <summary>
        /// Creates the host's tables that are missing and remembers the root services for code without a constructor.
        /// </summary>
        public static void InitializeNopDatabase(this IServiceProvider serviceProvider)
        {
            EngineContext.Root = serviceProvider;
            EngineContext.HttpContextAccessor = serviceProvider.GetService<Microsoft.AspNetCore.Http.IHttpContextAccessor>();
            using var scope = serviceProvider.CreateScope();
            scope.ServiceProvider.GetRequiredService<SqliteNopDataProvider>().CreateHostTables();
        }

        /// <summary>
        /// Runs each INopStartup's pipeline configuration in ascending Order.
        /// </summary>
        public static void UseNop(this IApplicationBuilder application)
        {
            foreach (var startup in GetStartups())
                startup.Configure(application);
        }
    }
}
