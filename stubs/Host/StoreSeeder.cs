// Part of the host stand-in: seeds a plain store once and installs the plug-in once; on a later start with a newer
// plugin.json version it runs the plug-in's update.
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Affiliates;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Plugins;

namespace Nop.Web
{
    public static class StoreSeeder
    {
        public static async Task SeedAsync(System.IServiceProvider services, IConfiguration configuration)
        {
            using var scope = services.CreateScope();
            var provider = scope.ServiceProvider;
            var pluginService = provider.GetRequiredService<IPluginService>();
            if (!provider.GetRequiredService<IRepository<Store>>().Table.Any())
            {
                await SeedStoreAsync(provider, configuration["Store:Url"] ?? "http://127.0.0.1:5000/");
                foreach (var descriptor in await pluginService.GetPluginDescriptorsAsync<IPlugin>(LoadPluginsMode.NotInstalledOnly))
                    await pluginService.InstallPluginAsync(descriptor);
            }

            await pluginService.UpdatePluginsAsync();
        }

        private static async Task<T> InsertAsync<T>(System.IServiceProvider provider, T entity) where T : Core.BaseEntity
        {
            await provider.GetRequiredService<IRepository<T>>().InsertAsync(entity);
            return entity;
        }

        private static async Task SeedStoreAsync(System.IServiceProvider provider, string storeUrl)
        {
            var english = await InsertAsync(provider, new Language { Name = "English", LanguageCulture = "en-US", UniqueSeoCode = "en", DisplayOrder = 1 });
            var spanish = await InsertAsync(provider, new Language { Name = "Español", LanguageCulture = "es-ES", UniqueSeoCode = "es", DisplayOrder = 2 });
            foreach (var (name, englishText, spanishText) in new[]
            {
                ("Admin.Plugins.Saved", "The plugin settings have been saved.", "La configuración del plugin se ha guardado."),
                ("Admin.Common.Save", "Save", "Guardar"),
                ("Admin.Common.Search", "Search", "Buscar"),
                ("Admin.Common.Delete", "Delete", "Eliminar")
            })
            {
                await InsertAsync(provider, new LocaleStringResource { LanguageId = english.Id, ResourceName = name, ResourceValue = englishText });
                await InsertAsync(provider, new LocaleStringResource { LanguageId = spanish.Id, ResourceName = name, ResourceValue = spanishText });
            }
            await InsertAsync(provider, new Store { Name = "Demo store", Url = storeUrl, Hosts = "127.0.0.1,localhost", DefaultLanguageId = english.Id });

            var administrators = await InsertAsync(provider, new CustomerRole { Name = "Administrators", SystemName = NopCustomerDefaults.AdministratorsRoleName });
            var registered = await InsertAsync(provider, new CustomerRole { Name = "Registered", SystemName = NopCustomerDefaults.RegisteredRoleName });
            // No password is stored for any seeded customer. nopCommerce's install saves a
            // password for its admin.
            var admin = await InsertAsync(provider, new Customer { Email = "admin@example.com", FirstName = "Store", LastName = "Admin" });
            await InsertAsync(provider, new CustomerCustomerRoleMapping { CustomerId = admin.Id, CustomerRoleId = administrators.Id });
            await InsertAsync(provider, new CustomerCustomerRoleMapping { CustomerId = admin.Id, CustomerRoleId = registered.Id });
            foreach (var (first, last) in new[] { ("John", "Smith"), ("Maria", "Garcia"), ("Wei", "Chen"), ("Anna", "Novak") })
            {
                var customer = await InsertAsync(provider, new Customer { Email = $"{first}.{last}@example.com".ToLowerInvariant(), FirstName = first, LastName = last });
                await InsertAsync(provider, new CustomerCustomerRoleMapping { CustomerId = customer.Id, CustomerRoleId = registered.Id });
            }

            var computers = await InsertAsync(provider, new Category { Name = "Computers", DisplayOrder = 1 });
            var books = await InsertAsync(provider, new Category { Name = "Books", DisplayOrder = 2 });
            foreach (var (name, sku, price, cost, category) in new[]
                     {
                         ("Laptop 14\"", "LAPTOP-14", 1200m, 900m, computers), ("Wireless mouse", "MOUSE-01", 25m, 10m, computers),
                         ("C# in practice", "BOOK-CS", 40m, 15m, books), ("Data at scale", "BOOK-DATA", 55m, 20m, books)
                     })
            {
                var product = await InsertAsync(provider, new Product { Name = name, Sku = sku, Price = price, ProductCost = cost });
                await InsertAsync(provider, new ProductCategory { ProductId = product.Id, CategoryId = category.Id });
            }

            var address = await InsertAsync(provider, new Address { FirstName = "Paul", LastName = "Partner", Email = "partner@example.com" });
            await InsertAsync(provider, new Affiliate { AddressId = address.Id, FriendlyUrlName = "partner", Active = true });

            var usd = await InsertAsync(provider, new Currency { Name = "US Dollar", CurrencyCode = "USD", DisplayLocale = "en-US", DisplayOrder = 1 });
            // Only the primary store currency is set here; nopCommerce's install also sets the
            // primary exchange rate currency.
            await provider.GetRequiredService<ISettingService>().SaveSettingAsync(new CurrencySettings { PrimaryStoreCurrencyId = usd.Id });
        }
    }
}
