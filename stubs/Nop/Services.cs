// Stand-in for the host's Nop.Services, written from the plug-in's calls: each service does its work over the
// stand-in's SQLite tables.
using System.ComponentModel;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Core.Domain.Affiliates;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Configuration;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Core.Domain.Security;
using Nop.Core.Domain.Stores;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Plugins;

namespace Nop.Services
{
    public static class EnumExtensions
    {
        /// <summary>
        /// One item per enum member: the value is the member's number, the text its localized name.
        /// </summary>
        public static async Task<SelectList> ToSelectListAsync<TEnum>(this TEnum enumObj, bool markCurrentAsSelected = true, int[] valuesToExclude = null, bool useLocalization = true)
            where TEnum : struct, Enum
        {
            var localizationService = EngineContext.Resolve<ILocalizationService>();
            var items = new List<SelectListItem>();
            foreach (var value in Enum.GetValues<TEnum>())
            {
                var number = Convert.ToInt32(value);
                if (valuesToExclude?.Contains(number) == true)
                    continue;

                items.Add(new SelectListItem
                {
                    Value = number.ToString(),
                    Text = useLocalization ? await localizationService.GetLocalizedEnumAsync(value) : value.ToString()
                });
            }

            return new SelectList(items, "Value", "Text", markCurrentAsSelected ? Convert.ToInt32(enumObj).ToString() : null);
        }
    }
}

namespace Nop.Services.Affiliates
{
    public interface IAffiliateService
    {
        Task<Affiliate> GetAffiliateByIdAsync(int affiliateId);
        Task<IPagedList<Affiliate>> GetAllAffiliatesAsync(int pageIndex = 0, int pageSize = int.MaxValue, bool showHidden = false);
    }

    public class AffiliateService : IAffiliateService
    {
        private readonly IRepository<Affiliate> _affiliateRepository;

        public AffiliateService(IRepository<Affiliate> affiliateRepository) => _affiliateRepository = affiliateRepository;

        public Task<Affiliate> GetAffiliateByIdAsync(int affiliateId) => _affiliateRepository.GetByIdAsync(affiliateId);

        public Task<IPagedList<Affiliate>> GetAllAffiliatesAsync(int pageIndex = 0, int pageSize = int.MaxValue, bool showHidden = false) =>
            _affiliateRepository.GetAllPagedAsync(query => query.Where(a => !a.Deleted && (showHidden || a.Active)).OrderBy(a => a.Id), pageIndex, pageSize);
    }
}

namespace Nop.Services.Catalog
{
    public interface ICategoryService
    {
        Task<Category> GetCategoryByIdAsync(int categoryId);
        Task<IList<Category>> GetAllCategoriesAsync(int storeId = 0, bool showHidden = false);
        Task<IList<ProductCategory>> GetProductCategoriesByProductIdAsync(int productId, bool showHidden = false);
        Task<string> GetFormattedBreadCrumbAsync(Category category, IList<Category> allCategories = null, string separator = ">>", int languageId = 0);
    }

    public class CategoryService : ICategoryService
    {
        private readonly IRepository<Category> _categoryRepository;
        private readonly IRepository<ProductCategory> _productCategoryRepository;

        public CategoryService(IRepository<Category> categoryRepository, IRepository<ProductCategory> productCategoryRepository)
        {
            _categoryRepository = categoryRepository;
            _productCategoryRepository = productCategoryRepository;
        }

        public Task<Category> GetCategoryByIdAsync(int categoryId) => _categoryRepository.GetByIdAsync(categoryId);

        /// <summary>
        /// storeId is ignored here and no store mapping or ACL filter is applied, unlike
        /// nopCommerce, whose category service also filters by store when storeId is above zero and
        /// by ACL when showHidden is false.
        /// </summary>
        public Task<IList<Category>> GetAllCategoriesAsync(int storeId = 0, bool showHidden = false) =>
            _categoryRepository.GetAllAsync(query => query.Where(c => !c.Deleted && (showHidden || c.Published)).OrderBy(c => c.DisplayOrder).ThenBy(c => c.Id));

        public Task<IList<ProductCategory>> GetProductCategoriesByProductIdAsync(int productId, bool showHidden = false) =>
            _productCategoryRepository.GetAllAsync(query =>
                from pc in query
                join c in _categoryRepository.Table on pc.CategoryId equals c.Id
                where pc.ProductId == productId && !c.Deleted && (showHidden || c.Published)
                select pc);

        /// <summary>
        /// "Parent >> Child" path of the category.
        /// </summary>
        public async Task<string> GetFormattedBreadCrumbAsync(Category category, IList<Category> allCategories = null, string separator = ">>", int languageId = 0)
        {
            var names = new List<string>();
            var seen = new HashSet<int>();
            for (var current = category; current != null && seen.Add(current.Id);)
            {
                // Each part is the category's raw Name, and languageId is ignored; nopCommerce
                // builds the breadcrumb from each category's localized name for the given
                // language.
                names.Insert(0, current.Name);
                current = current.ParentCategoryId == 0 ? null
                    : allCategories?.FirstOrDefault(c => c.Id == current.ParentCategoryId) ?? await GetCategoryByIdAsync(current.ParentCategoryId);
            }

            return string.Join($" {separator} ", names);
        }
    }

    public interface IProductService
    {
        Task<Product> GetProductByIdAsync(int productId);
        Task<Product> GetProductBySkuAsync(string sku);
        Task<IPagedList<Product>> SearchProductsAsync(int pageIndex = 0, int pageSize = int.MaxValue, string keywords = null, bool searchSku = true, bool visibleIndividuallyOnly = false, bool showHidden = false);
    }

    public class ProductService : IProductService
    {
        private readonly IRepository<Product> _productRepository;

        public ProductService(IRepository<Product> productRepository) => _productRepository = productRepository;

        public Task<Product> GetProductByIdAsync(int productId) => _productRepository.GetByIdAsync(productId);

        public Task<Product> GetProductBySkuAsync(string sku)
        {
            if (string.IsNullOrWhiteSpace(sku))
                return Task.FromResult<Product>(null);

            sku = sku.Trim();
            return Task.FromResult(_productRepository.Table.Where(p => !p.Deleted && p.Sku == sku).OrderBy(p => p.Id).FirstOrDefault());
        }

        public Task<IPagedList<Product>> SearchProductsAsync(int pageIndex = 0, int pageSize = int.MaxValue, string keywords = null, bool searchSku = true, bool visibleIndividuallyOnly = false, bool showHidden = false) =>
            _productRepository.GetAllPagedAsync(query => query
                .Where(p => !p.Deleted && (showHidden || p.Published) && (!visibleIndividuallyOnly || p.VisibleIndividually))
                .Where(p => string.IsNullOrEmpty(keywords) || p.Name.Contains(keywords) || searchSku && p.Sku.Contains(keywords))
                .OrderBy(p => p.Name), pageIndex, pageSize);
    }

    public interface IPriceFormatter
    {
        Task<string> FormatPriceAsync(decimal price, bool showCurrency, Currency targetCurrency, int languageId, bool priceIncludesTax, bool showTax);
    }

    public class PriceFormatter : IPriceFormatter
    {
        /// <summary>
        /// Money text in the currency's custom format or its display culture.
        /// </summary>
        public Task<string> FormatPriceAsync(decimal price, bool showCurrency, Currency targetCurrency, int languageId, bool priceIncludesTax, bool showTax)
        {
            // priceIncludesTax, showTax and languageId are ignored in this stub, so no tax suffix
            // is ever added; nopCommerce appends a localized incl/excl tax text when showTax is
            // set.
            price = Math.Round(price, 2);
            string text;
            if (!string.IsNullOrEmpty(targetCurrency?.CustomFormatting))
                text = price.ToString(targetCurrency.CustomFormatting, CultureInfo.InvariantCulture);
            else if (showCurrency && !string.IsNullOrEmpty(targetCurrency?.DisplayLocale))
                text = price.ToString("C", new CultureInfo(targetCurrency.DisplayLocale));
            else
                text = price.ToString("N2", CultureInfo.InvariantCulture) + (showCurrency && targetCurrency != null ? $" ({targetCurrency.CurrencyCode})" : string.Empty);

            return Task.FromResult(text);
        }
    }
}

namespace Nop.Services.Cms
{
    /// <summary>
    /// A plug-in that renders a view component in widget zones of the host's pages.
    /// </summary>
    public interface IWidgetPlugin : IPlugin
    {
        Task<IList<string>> GetWidgetZonesAsync();
        Type GetWidgetViewComponent(string widgetZone);
        bool HideInWidgetList { get; }
    }
}

namespace Nop.Services.Common
{
    public interface IAddressService
    {
        Task<Address> GetAddressByIdAsync(int addressId);
    }

    public class AddressService : IAddressService
    {
        private readonly IRepository<Address> _addressRepository;

        public AddressService(IRepository<Address> addressRepository) => _addressRepository = addressRepository;

        public Task<Address> GetAddressByIdAsync(int addressId) => _addressRepository.GetByIdAsync(addressId);
    }

    /// <summary>
    /// Marker of a plug-in of the Misc group.
    /// </summary>
    public interface IMiscPlugin : IPlugin
    {
    }
}

namespace Nop.Services.Configuration
{
    public interface ISettingService
    {
        Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new();
        Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new();
        Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new();
        Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new();
        Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new();
        Task DeleteSettingAsync<T>() where T : ISettings, new();
        Task SetSettingAsync<T>(string key, T value, int storeId = 0, bool clearCache = true);
        Task ClearCacheAsync();
    }

    /// <summary>
    /// The settings cache, shared by every scope of one host.
    /// </summary>
    public class SettingsCache
    {
        public IList<Setting> Settings { get; set; }
    }

    /// <summary>
    /// Settings stored one property a row as "{class}.{property}" (lower case) per store; store 0 holds the values
    /// every store inherits.
    /// </summary>
    public class SettingService : ISettingService
    {
        private readonly IRepository<Setting> _settingRepository;
        private readonly SettingsCache _cache;

        public SettingService(IRepository<Setting> settingRepository, SettingsCache cache)
        {
            _settingRepository = settingRepository;
            _cache = cache;
        }

        private IList<Setting> AllSettings
        {
            get
            {
                lock (_cache)
                    return _cache.Settings ??= _settingRepository.Table.ToList();
            }
        }

        private static string GetKey<T>(string propertyName) => $"{typeof(T).Name}.{propertyName}".ToLowerInvariant();

        private static string GetKey<T, TPropType>(Expression<Func<T, TPropType>> keySelector) =>
            GetKey<T>(((MemberExpression)keySelector.Body).Member.Name);

        private Setting Find(string key, int storeId) =>
            AllSettings.FirstOrDefault(s => s.Name == key && s.StoreId == storeId);

        private static object Convert(string value, Type type)
        {
            if (type == typeof(List<string>))
                return value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

            var underlying = Nullable.GetUnderlyingType(type);
            if (underlying != null)
                return string.IsNullOrEmpty(value) ? null : Convert(value, underlying);

            return TypeDescriptor.GetConverter(type).ConvertFromInvariantString(value);
        }

        private static string ToText(object value) => value switch
        {
            null => string.Empty,
            IEnumerable<string> list => string.Join(",", list),
            IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString()
        };

        public Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new()
        {
            var settings = new T();
            foreach (var property in typeof(T).GetProperties().Where(p => p.CanRead && p.CanWrite))
            {
                var key = GetKey<T>(property.Name);
                var setting = (storeId > 0 ? Find(key, storeId) : null) ?? Find(key, 0);
                if (setting != null)
                    property.SetValue(settings, Convert(setting.Value, property.PropertyType));
            }

            return Task.FromResult(settings);
        }

        public async Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new()
        {
            foreach (var property in typeof(T).GetProperties().Where(p => p.CanRead && p.CanWrite))
                await SetSettingAsync(GetKey<T>(property.Name), property.GetValue(settings), storeId, false);

            await ClearCacheAsync();
        }

        public Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new() =>
            SetSettingAsync(GetKey(keySelector), keySelector.Compile()(settings), storeId, clearCache);

        public async Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new()
        {
            if (overrideForStore || storeId == 0)
            {
                await SaveSettingAsync(settings, keySelector, storeId, clearCache);
                return;
            }

            if (Find(GetKey(keySelector), storeId) is { } setting)
                await _settingRepository.DeleteAsync(setting);
            if (clearCache)
                await ClearCacheAsync();
        }

        public Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new() =>
            Task.FromResult(Find(GetKey(keySelector), storeId) != null);

        public async Task DeleteSettingAsync<T>() where T : ISettings, new()
        {
            var prefix = typeof(T).Name.ToLowerInvariant() + ".";
            await _settingRepository.DeleteAsync(AllSettings.Where(s => s.Name.StartsWith(prefix)).ToList());
            await ClearCacheAsync();
        }

        public async Task SetSettingAsync<T>(string key, T value, int storeId = 0, bool clearCache = true)
        {
            key = key.Trim().ToLowerInvariant();
            var text = ToText(value);
            if (_settingRepository.Table.FirstOrDefault(s => s.Name == key && s.StoreId == storeId) is { } setting)
            {
                setting.Value = text;
                await _settingRepository.UpdateAsync(setting);
            }
            else
                await _settingRepository.InsertAsync(new Setting { Name = key, Value = text, StoreId = storeId });

            if (clearCache)
                await ClearCacheAsync();
        }

        public Task ClearCacheAsync()
        {
            lock (_cache)
                _cache.Settings = null;
            return Task.CompletedTask;
        }
    }
}

namespace Nop.Services.Customers
{
    public interface ICustomerService
    {
        Task<Customer> GetCustomerByIdAsync(int customerId);
        Task<Customer> GetCustomerByEmailAsync(string email);
        Task<string> GetCustomerFullNameAsync(Customer customer);
        Task<IList<CustomerRole>> GetCustomerRolesAsync(Customer customer, bool showHidden = false);
        Task<CustomerRole> GetCustomerRoleByIdAsync(int customerRoleId);
        Task<CustomerRole> GetCustomerRoleBySystemNameAsync(string systemName);
        Task<IList<CustomerRole>> GetAllCustomerRolesAsync(bool showHidden = false);
        Task<IPagedList<Customer>> GetAllCustomersAsync(int[] customerRoleIds = null, string email = null, string firstName = null, string lastName = null, bool? isActive = null, int pageIndex = 0, int pageSize = int.MaxValue);
        Task<bool> IsInCustomerRoleAsync(Customer customer, string customerRoleSystemName);
    }

    public class CustomerService : ICustomerService
    {
        private readonly IRepository<Customer> _customerRepository;
        private readonly IRepository<CustomerRole> _customerRoleRepository;
        private readonly IRepository<CustomerCustomerRoleMapping> _mappingRepository;

        public CustomerService(IRepository<Customer> customerRepository, IRepository<CustomerRole> customerRoleRepository, IRepository<CustomerCustomerRoleMapping> mappingRepository)
        {
            _customerRepository = customerRepository;
            _customerRoleRepository = customerRoleRepository;
            _mappingRepository = mappingRepository;
        }

        public Task<Customer> GetCustomerByIdAsync(int customerId) => _customerRepository.GetByIdAsync(customerId);

        public Task<Customer> GetCustomerByEmailAsync(string email) =>
            Task.FromResult(string.IsNullOrWhiteSpace(email) ? null
                : _customerRepository.Table.Where(c => c.Email.ToLower() == email.Trim().ToLower()).OrderBy(c => c.Id).FirstOrDefault());

        public Task<string> GetCustomerFullNameAsync(Customer customer) =>
            Task.FromResult(customer == null ? string.Empty : $"{customer.FirstName} {customer.LastName}".Trim());

        public Task<IList<CustomerRole>> GetCustomerRolesAsync(Customer customer, bool showHidden = false) =>
            _customerRoleRepository.GetAllAsync(query =>
                from role in query
                join mapping in _mappingRepository.Table on role.Id equals mapping.CustomerRoleId
                where mapping.CustomerId == customer.Id && (showHidden || role.Active)
                select role);

        public Task<CustomerRole> GetCustomerRoleByIdAsync(int customerRoleId) => _customerRoleRepository.GetByIdAsync(customerRoleId);

        public Task<CustomerRole> GetCustomerRoleBySystemNameAsync(string systemName) =>
            Task.FromResult(_customerRoleRepository.Table.FirstOrDefault(r => r.SystemName == systemName));

        public Task<IList<CustomerRole>> GetAllCustomerRolesAsync(bool showHidden = false) =>
            _customerRoleRepository.GetAllAsync(query => query.Where(r => showHidden || r.Active).OrderBy(r => r.Name));

        public Task<IPagedList<Customer>> GetAllCustomersAsync(int[] customerRoleIds = null, string email = null, string firstName = null, string lastName = null, bool? isActive = null, int pageIndex = 0, int pageSize = int.MaxValue) =>
            _customerRepository.GetAllPagedAsync(query =>
            {
                query = query.Where(c => !c.Deleted && (isActive == null || c.Active == isActive));
                if (customerRoleIds?.Length > 0)
                    query = query.Where(c => _mappingRepository.Table.Any(m => m.CustomerId == c.Id && customerRoleIds.Contains(m.CustomerRoleId)));
                if (!string.IsNullOrWhiteSpace(email))
                    query = query.Where(c => c.Email.Contains(email));
                if (!string.IsNullOrWhiteSpace(firstName))
                    query = query.Where(c => c.FirstName.Contains(firstName));
                if (!string.IsNullOrWhiteSpace(lastName))
                    query = query.Where(c => c.LastName.Contains(lastName));
                return query.OrderByDescending(c => c.CreatedOnUtc).ThenBy(c => c.Id);
            }, pageIndex, pageSize);

        public async Task<bool> IsInCustomerRoleAsync(Customer customer, string customerRoleSystemName) =>
            (await GetCustomerRolesAsync(customer)).Any(r => r.SystemName == customerRoleSystemName);
    }
}

namespace Nop.Services.Directory
{
    public interface ICurrencyService
    {
        Task<Currency> GetCurrencyByIdAsync(int currencyId);
        Task<IList<Currency>> GetAllCurrenciesAsync(bool showHidden = false);
    }

    public class CurrencyService : ICurrencyService
    {
        private readonly IRepository<Currency> _currencyRepository;

        public CurrencyService(IRepository<Currency> currencyRepository) => _currencyRepository = currencyRepository;

        public Task<Currency> GetCurrencyByIdAsync(int currencyId) => _currencyRepository.GetByIdAsync(currencyId);

        public Task<IList<Currency>> GetAllCurrenciesAsync(bool showHidden = false) =>
            _currencyRepository.GetAllAsync(query => query.Where(c => showHidden || c.Published).OrderBy(c => c.DisplayOrder).ThenBy(c => c.Id));
    }
}

namespace Nop.Services.Events
{
    public interface IConsumer<T>
    {
        Task HandleEventAsync(T eventMessage);
    }

    public interface IEventPublisher
    {
        Task PublishAsync<TEvent>(TEvent @event);
    }

    /// <summary>
    /// Hands the event to every registered consumer of its type; a consumer's failure is logged and the rest still run.
    /// </summary>
    public class EventPublisher : IEventPublisher
    {
        private readonly IServiceProvider _serviceProvider;

        public EventPublisher(IServiceProvider serviceProvider) => _serviceProvider = serviceProvider;

        public async Task PublishAsync<TEvent>(TEvent @event)
        {
            foreach (var consumer in _serviceProvider.GetServices<IConsumer<TEvent>>())
            {
                try
                {
                    await consumer.HandleEventAsync(@event);
                }
                catch (Exception exception)
                {
                    await _serviceProvider.GetRequiredService<ILogger>().ErrorAsync(exception.Message, exception);
                }
            }
        }
    }
}

namespace Nop.Services.Helpers
{
    public interface IDateTimeHelper
    {
        Task<TimeZoneInfo> GetCurrentTimeZoneAsync();
        DateTime ConvertToUtcTime(DateTime dateTime, TimeZoneInfo sourceTimeZone);
        Task<DateTime> ConvertToUserTimeAsync(DateTime dateTime, DateTimeKind sourceDateTimeKind);
    }

    /// <summary>
    /// Converts between UTC and the store's time zone, the machine's own.
    /// </summary>
    public class DateTimeHelper : IDateTimeHelper
    {
        /// <summary>
        /// This stub always returns the machine's local zone; nopCommerce returns the customer's
        /// chosen time zone when that is allowed, otherwise the store's default time zone from its
        /// settings.
        /// </summary>
        public Task<TimeZoneInfo> GetCurrentTimeZoneAsync() => Task.FromResult(TimeZoneInfo.Local);

        public DateTime ConvertToUtcTime(DateTime dateTime, TimeZoneInfo sourceTimeZone) =>
            dateTime.Kind == DateTimeKind.Utc ? dateTime : TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(dateTime, DateTimeKind.Unspecified), sourceTimeZone);

        public async Task<DateTime> ConvertToUserTimeAsync(DateTime dateTime, DateTimeKind sourceDateTimeKind)
        {
            dateTime = DateTime.SpecifyKind(dateTime, sourceDateTimeKind);
            return sourceDateTimeKind == DateTimeKind.Utc
                ? TimeZoneInfo.ConvertTimeFromUtc(dateTime, await GetCurrentTimeZoneAsync())
                : dateTime.ToLocalTime();
        }
    }
}

namespace Nop.Services.Localization
{
    public interface ILocalizationService
    {
        Task<string> GetResourceAsync(string resourceKey);
        Task<string> GetResourceAsync(string resourceKey, int languageId, bool logIfNotFound = true, string defaultValue = "", bool returnEmptyIfNotFound = false);
        Task<string> GetLocalizedEnumAsync<TEnum>(TEnum enumValue, int? languageId = null) where TEnum : struct;
        Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null);
        Task DeleteLocaleResourcesAsync(string resourceNamePrefix, int? languageId = null);
    }

    /// <summary>
    /// Texts from the locale resources of each language; a missing key comes back as the key itself.
    /// </summary>
    public class LocalizationService : ILocalizationService
    {
        private readonly IRepository<LocaleStringResource> _resourceRepository;
        private readonly ILanguageService _languageService;
        private readonly IWorkContext _workContext;

        public LocalizationService(IRepository<LocaleStringResource> resourceRepository, ILanguageService languageService, IWorkContext workContext)
        {
            _resourceRepository = resourceRepository;
            _languageService = languageService;
            _workContext = workContext;
        }

        public async Task<string> GetResourceAsync(string resourceKey) =>
            await GetResourceAsync(resourceKey, (await _workContext.GetWorkingLanguageAsync())?.Id ?? 0);

        public async Task<string> GetResourceAsync(string resourceKey, int languageId, bool logIfNotFound = true, string defaultValue = "", bool returnEmptyIfNotFound = false)
        {
            if (languageId == 0)
                languageId = (await _workContext.GetWorkingLanguageAsync())?.Id ?? 0;

            var key = (resourceKey ?? string.Empty).Trim().ToLowerInvariant();
            var value = _resourceRepository.Table
                .Where(r => r.LanguageId == languageId && r.ResourceName.ToLower() == key)
                .Select(r => r.ResourceValue)
                .FirstOrDefault();
            if (value != null)
                return value;

            // logIfNotFound is ignored here, so a missing key is never logged; nopCommerce writes
            // a warning naming the key and language when logIfNotFound is true.
            if (!string.IsNullOrEmpty(defaultValue))
                return defaultValue;

            return returnEmptyIfNotFound ? string.Empty : resourceKey;
        }

        public async Task<string> GetLocalizedEnumAsync<TEnum>(TEnum enumValue, int? languageId = null) where TEnum : struct
        {
            var key = $"Enums.{typeof(TEnum).FullName}.{enumValue}";
            var text = await GetResourceAsync(key, languageId ?? 0, false, string.Empty, true);
            // The fallback here is the bare member name, such as "OnHold"; nopCommerce falls back
            // to a split form of that name, such as "On hold".
            return string.IsNullOrEmpty(text) ? enumValue.ToString() : text;
        }

        public async Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null)
        {
            var languageIds = languageId.HasValue
                ? [languageId.Value]
                : (await _languageService.GetAllLanguagesAsync(true)).Select(l => l.Id).ToArray();

            foreach (var id in languageIds)
            {
                var existing = _resourceRepository.Table.Where(r => r.LanguageId == id).ToList()
                    .GroupBy(r => r.ResourceName.ToLowerInvariant()).ToDictionary(g => g.Key, g => g.First());
                foreach (var (name, value) in resources)
                {
                    if (existing.TryGetValue(name.ToLowerInvariant(), out var resource))
                    {
                        resource.ResourceValue = value;
                        await _resourceRepository.UpdateAsync(resource);
                    }
                    else
                        await _resourceRepository.InsertAsync(new LocaleStringResource { LanguageId = id, ResourceName = name, ResourceValue = value });
                }
            }
        }

        public async Task DeleteLocaleResourcesAsync(string resourceNamePrefix, int? languageId = null)
        {
            var prefix = resourceNamePrefix.ToLowerInvariant();
            await _resourceRepository.DeleteAsync(_resourceRepository.Table
                .Where(r => r.ResourceName.ToLower().StartsWith(prefix) && (languageId == null || r.LanguageId == languageId))
                .ToList());
        }
    }

    public interface ILanguageService
    {
        Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false, int storeId = 0);
    }

    public class LanguageService : ILanguageService
    {
        private readonly IRepository<Language> _languageRepository;

        public LanguageService(IRepository<Language> languageRepository) => _languageRepository = languageRepository;

        /// <summary>
        /// storeId is ignored in this stub; nopCommerce limits the list to languages mapped to that
        /// store when storeId is above zero.
        /// </summary>
        public Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false, int storeId = 0) =>
            _languageRepository.GetAllAsync(query => query.Where(l => showHidden || l.Published).OrderBy(l => l.DisplayOrder).ThenBy(l => l.Id));
    }
}

namespace Nop.Services.Logging
{
    public interface ILogger
    {
        Task InformationAsync(string message, Exception exception = null, Customer customer = null);
        Task WarningAsync(string message, Exception exception = null, Customer customer = null);
        Task ErrorAsync(string message, Exception exception = null, Customer customer = null);
    }

    /// <summary>
    /// Writes log rows; never throws, because callers log from catch blocks.
    /// </summary>
    public class DefaultLogger : ILogger
    {
        private readonly IRepository<Log> _logRepository;

        public DefaultLogger(IRepository<Log> logRepository) => _logRepository = logRepository;

        private async Task InsertLogAsync(string level, string message, Exception exception)
        {
            try
            {
                await _logRepository.InsertAsync(new Log
                {
                    LogLevel = level,
                    ShortMessage = message,
                    FullMessage = exception?.ToString() ?? string.Empty,
                    CreatedOnUtc = DateTime.UtcNow
                });
            }
            catch
            {
                // Logging must never break the caller.
            }
        }

        /// <summary>
        /// The customer argument is dropped in every method here; nopCommerce stores the customer
        /// with each log row, along with the request's IP address, page URL and referrer.
        /// </summary>
        public Task InformationAsync(string message, Exception exception = null, Customer customer = null) => InsertLogAsync("Information", message, exception);

        public Task WarningAsync(string message, Exception exception = null, Customer customer = null) => InsertLogAsync("Warning", message, exception);

        public Task ErrorAsync(string message, Exception exception = null, Customer customer = null) => InsertLogAsync("Error", message, exception);
    }
}

namespace Nop.Services.Messages
{
    public enum NotifyType
    {
        Success,
        Error,
        Warning
    }

    public record NotifyData(NotifyType Type, string Message, bool Encode);

    public interface INotificationService
    {
        void SuccessNotification(string message, bool encode = true);
        void WarningNotification(string message, bool encode = true);
        void ErrorNotification(string message, bool encode = true);
    }

    /// <summary>
    /// Queues admin messages in TempData, so they survive the following redirect.
    /// </summary>
    public class NotificationService : INotificationService
    {
        public const string TempDataKey = "nop.notifications";

        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly ITempDataDictionaryFactory _tempDataDictionaryFactory;

        public NotificationService(IHttpContextAccessor httpContextAccessor, ITempDataDictionaryFactory tempDataDictionaryFactory)
        {
            _httpContextAccessor = httpContextAccessor;
            _tempDataDictionaryFactory = tempDataDictionaryFactory;
        }

        private void Notify(NotifyType type, string message, bool encode)
        {
            if (_httpContextAccessor.HttpContext is not { } context)
                return;

            var tempData = _tempDataDictionaryFactory.GetTempData(context);
            var messages = Read(tempData);
            messages.Add(new NotifyData(type, message, encode));
            tempData[TempDataKey] = JsonSerializer.Serialize(messages);
        }

        /// <summary>
        /// The queued messages; reading them removes them from TempData.
        /// </summary>
        public static IList<NotifyData> Read(ITempDataDictionary tempData) =>
            tempData[TempDataKey] is string json ? JsonSerializer.Deserialize<List<NotifyData>>(json) : new List<NotifyData>();

        public void SuccessNotification(string message, bool encode = true) => Notify(NotifyType.Success, message, encode);

        public void WarningNotification(string message, bool encode = true) => Notify(NotifyType.Warning, message, encode);

        public void ErrorNotification(string message, bool encode = true) => Notify(NotifyType.Error, message, encode);
    }
}

namespace Nop.Services.Orders
{
    public interface IOrderService
    {
        Task<Order> GetOrderByIdAsync(int orderId);
        Task<IList<OrderItem>> GetOrderItemsAsync(int orderId);
    }

    public class OrderService : IOrderService
    {
        private readonly IRepository<Order> _orderRepository;
        private readonly IRepository<OrderItem> _orderItemRepository;

        public OrderService(IRepository<Order> orderRepository, IRepository<OrderItem> orderItemRepository)
        {
            _orderRepository = orderRepository;
            _orderItemRepository = orderItemRepository;
        }

        public Task<Order> GetOrderByIdAsync(int orderId) => _orderRepository.GetByIdAsync(orderId);

        public Task<IList<OrderItem>> GetOrderItemsAsync(int orderId) =>
            _orderItemRepository.GetAllAsync(query => query.Where(i => i.OrderId == orderId).OrderBy(i => i.Id));
    }
}

namespace Nop.Services.ScheduleTasks
{
    public interface IScheduleTask
    {
        Task ExecuteAsync();
    }

    public interface IScheduleTaskService
    {
        Task<ScheduleTask> GetTaskByIdAsync(int taskId);
        Task<ScheduleTask> GetTaskByTypeAsync(string type);
        Task<IList<ScheduleTask>> GetAllTasksAsync(bool showHidden = false);
        Task InsertTaskAsync(ScheduleTask task);
        Task UpdateTaskAsync(ScheduleTask task);
        Task DeleteTaskAsync(ScheduleTask task);
    }

    public class ScheduleTaskService : IScheduleTaskService
    {
        private readonly IRepository<ScheduleTask> _taskRepository;

        public ScheduleTaskService(IRepository<ScheduleTask> taskRepository) => _taskRepository = taskRepository;

        public Task<ScheduleTask> GetTaskByIdAsync(int taskId) => _taskRepository.GetByIdAsync(taskId);

        public Task<ScheduleTask> GetTaskByTypeAsync(string type) =>
            Task.FromResult(string.IsNullOrWhiteSpace(type) ? null : _taskRepository.Table.Where(t => t.Type == type).OrderByDescending(t => t.Id).FirstOrDefault());

        public Task<IList<ScheduleTask>> GetAllTasksAsync(bool showHidden = false) =>
            _taskRepository.GetAllAsync(query => query.Where(t => showHidden || t.Enabled).OrderBy(t => t.Seconds));

        public Task InsertTaskAsync(ScheduleTask task) => _taskRepository.InsertAsync(task);

        public Task UpdateTaskAsync(ScheduleTask task) => _taskRepository.UpdateAsync(task);

        public Task DeleteTaskAsync(ScheduleTask task) => _taskRepository.DeleteAsync(task);
    }

    /// <summary>
    /// Runs one schedule task: creates the type its record names and records the start, end and success.
    /// </summary>
    public class ScheduleTaskRunner
    {
        private readonly IScheduleTaskService _scheduleTaskService;
        private readonly IServiceProvider _serviceProvider;
        private readonly ILogger _logger;

        public ScheduleTaskRunner(IScheduleTaskService scheduleTaskService, IServiceProvider serviceProvider, ILogger logger)
        {
            _scheduleTaskService = scheduleTaskService;
            _serviceProvider = serviceProvider;
            _logger = logger;
        }

        public async Task ExecuteAsync(ScheduleTask scheduleTask)
        {
            scheduleTask.LastStartUtc = DateTime.UtcNow;
            await _scheduleTaskService.UpdateTaskAsync(scheduleTask);
            try
            {
                var type = Type.GetType(scheduleTask.Type) ?? throw new InvalidOperationException($"Schedule task type {scheduleTask.Type} not found.");
                await ((IScheduleTask)ActivatorUtilities.CreateInstance(_serviceProvider, type)).ExecuteAsync();
                scheduleTask.LastSuccessUtc = DateTime.UtcNow;
            }
            catch (Exception exception)
            {
                await _logger.ErrorAsync($"Error while running the '{scheduleTask.Name}' schedule task. {exception.Message}", exception);
                if (scheduleTask.StopOnError)
                    scheduleTask.Enabled = false;
            }

            scheduleTask.LastEndUtc = DateTime.UtcNow;
            await _scheduleTaskService.UpdateTaskAsync(scheduleTask);
        }
    }
}

namespace Nop.Services.Security
{
    public class PermissionConfig
    {
        public PermissionConfig(string name, string systemName, string category, params string[] defaultCustomerRoles)
        {
            Name = name;
            SystemName = systemName;
            Category = category;
            DefaultCustomerRoles = defaultCustomerRoles;
        }

        public string Name { get; }
        public string SystemName { get; }
        public string Category { get; }
        public string[] DefaultCustomerRoles { get; }
    }

    /// <summary>
    /// Declares permissions; the host finds every implementation.
    /// </summary>
    public interface IPermissionConfigManager
    {
        IList<PermissionConfig> AllConfigs { get; }
    }

    public interface IPermissionService
    {
        Task<bool> AuthorizeAsync(string permissionSystemName);
        Task<bool> AuthorizeAsync(string permissionSystemName, Customer customer);
        Task InsertPermissionsAsync();
        Task DeletePermissionAsync(string permissionSystemName);
    }

    public class PermissionService : IPermissionService
    {
        private readonly IRepository<PermissionRecord> _permissionRepository;
        private readonly IRepository<PermissionRecordCustomerRoleMapping> _mappingRepository;
        private readonly Customers.ICustomerService _customerService;
        private readonly ILocalizationService _localizationService;
        private readonly IWorkContext _workContext;

        public PermissionService(IRepository<PermissionRecord> permissionRepository, IRepository<PermissionRecordCustomerRoleMapping> mappingRepository,
            Customers.ICustomerService customerService, ILocalizationService localizationService, IWorkContext workContext)
        {
            _permissionRepository = permissionRepository;
            _mappingRepository = mappingRepository;
            _customerService = customerService;
            _localizationService = localizationService;
            _workContext = workContext;
        }

        public async Task<bool> AuthorizeAsync(string permissionSystemName) =>
            await AuthorizeAsync(permissionSystemName, await _workContext.GetCurrentCustomerAsync());

        public async Task<bool> AuthorizeAsync(string permissionSystemName, Customer customer)
        {
            if (customer == null || string.IsNullOrEmpty(permissionSystemName))
                return false;

            var roleIds = (await _customerService.GetCustomerRolesAsync(customer)).Select(r => r.Id).ToArray();
            return (from mapping in _mappingRepository.Table
                    join permission in _permissionRepository.Table on mapping.PermissionRecordId equals permission.Id
                    where permission.SystemName == permissionSystemName && roleIds.Contains(mapping.CustomerRoleId)
                    select mapping.Id).Any();
        }

        /// <summary>
        /// Adds the permissions declared by every permission config manager that are missing, grants them to their
        /// default roles and names them in the locale resources.
        /// </summary>
        public async Task InsertPermissionsAsync()
        {
            var configs = TypeFinder.FindClassesOfType<IPermissionConfigManager>()
                .SelectMany(t => ((IPermissionConfigManager)Activator.CreateInstance(t)).AllConfigs);
            foreach (var config in configs)
            {
                if (_permissionRepository.Table.Any(p => p.SystemName == config.SystemName))
                    continue;

                var permission = new PermissionRecord { Name = config.Name, SystemName = config.SystemName, Category = config.Category };
                await _permissionRepository.InsertAsync(permission);
                foreach (var roleName in config.DefaultCustomerRoles)
                {
                    if (await _customerService.GetCustomerRoleBySystemNameAsync(roleName) is { } role)
                        await _mappingRepository.InsertAsync(new PermissionRecordCustomerRoleMapping { PermissionRecordId = permission.Id, CustomerRoleId = role.Id });
                }

                await _localizationService.AddOrUpdateLocaleResourceAsync(new Dictionary<string, string> { [$"Security.Permission.{config.SystemName}"] = config.Name });
            }
        }

        public async Task DeletePermissionAsync(string permissionSystemName)
        {
            foreach (var permission in _permissionRepository.Table.Where(p => p.SystemName == permissionSystemName).ToList())
            {
                await _mappingRepository.DeleteAsync(_mappingRepository.Table.Where(m => m.PermissionRecordId == permission.Id).ToList());
                await _permissionRepository.DeleteAsync(permission);
            }
        }
    }
}

namespace Nop.Services.Stores
{
    public interface IStoreService
    {
        Task<Store> GetStoreByIdAsync(int storeId);
        Task<IList<Store>> GetAllStoresAsync();
    }

    public class StoreService : IStoreService
    {
        private readonly IRepository<Store> _storeRepository;

        public StoreService(IRepository<Store> storeRepository) => _storeRepository = storeRepository;

        public Task<Store> GetStoreByIdAsync(int storeId) => _storeRepository.GetByIdAsync(storeId);

        public Task<IList<Store>> GetAllStoresAsync() =>
            _storeRepository.GetAllAsync(query => query.OrderBy(s => s.DisplayOrder).ThenBy(s => s.Id));
    }
}
