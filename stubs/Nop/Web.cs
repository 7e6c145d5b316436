// Stand-in for the host's Nop.Web.Framework MVC pieces and the admin order model, written from the plug-in's calls.
using System.ComponentModel;
using FluentValidation;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Security;
using Nop.Web.Framework.Models;

namespace Nop.Web.Framework
{
    public static class AreaNames
    {
        public const string ADMIN = "Admin";
    }

    /// <summary>
    /// The current customer is the host's signed-in admin: the first active customer in the Administrators role.
    /// </summary>
    public class WebWorkContext : IWorkContext
    {
        private readonly ICustomerService _customerService;
        private readonly IRepository<Language> _languageRepository;
        private readonly IStoreContext _storeContext;
        private Customer _customer;
        private Language _language;

        public WebWorkContext(ICustomerService customerService, IRepository<Language> languageRepository, IStoreContext storeContext)
        {
            _customerService = customerService;
            _languageRepository = languageRepository;
            _storeContext = storeContext;
        }

        public async Task<Customer> GetCurrentCustomerAsync()
        {
            if (_customer != null)
                return _customer;

            // Unlike nopCommerce, which takes the signed-in customer from the authentication
            // cookie and falls back to a guest, this stub ignores the request and returns the
            // lowest-Id active administrator, or null when the role or such a customer is missing.
            var role = await _customerService.GetCustomerRoleBySystemNameAsync(NopCustomerDefaults.AdministratorsRoleName);
            return _customer = role == null ? null
                : (await _customerService.GetAllCustomersAsync(customerRoleIds: [role.Id], isActive: true)).OrderBy(c => c.Id).FirstOrDefault();
        }

        /// <summary>
        /// The current store's default language, else the first published one; read once per scope, as every resource
        /// lookup asks for it.
        /// </summary>
        public async Task<Language> GetWorkingLanguageAsync()
        {
            if (_language != null)
                return _language;

            // Unlike nopCommerce, which also weighs the customer's saved language and the URL's
            // language code, this stub looks only at the store's default language and the
            // published languages.
            var store = await _storeContext.GetCurrentStoreAsync();
            var languages = _languageRepository.Table.Where(l => l.Published).OrderBy(l => l.DisplayOrder).ThenBy(l => l.Id).ToList();
            return _language = languages.FirstOrDefault(l => l.Id == store?.DefaultLanguageId) ?? languages.FirstOrDefault();
        }
    }

    /// <summary>
    /// The store whose hosts hold the request's host, else the first; the admin's store scope is kept in a cookie.
    /// </summary>
    public class WebStoreContext : IStoreContext
    {
        public const string StoreScopeCookieName = "Nop.StoreScope";

        private readonly IRepository<Store> _storeRepository;
        private readonly IHttpContextAccessor _httpContextAccessor;

        public WebStoreContext(IRepository<Store> storeRepository, IHttpContextAccessor httpContextAccessor)
        {
            _storeRepository = storeRepository;
            _httpContextAccessor = httpContextAccessor;
        }

        public Task<Store> GetCurrentStoreAsync()
        {
            var stores = _storeRepository.Table.OrderBy(s => s.DisplayOrder).ThenBy(s => s.Id).ToList();
            var host = _httpContextAccessor.HttpContext?.Request.Host.Host;
            return Task.FromResult(stores.FirstOrDefault(s => host != null && (s.Hosts ?? string.Empty)
                .Split([',', ';', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Contains(host, StringComparer.OrdinalIgnoreCase)) ?? stores.FirstOrDefault());
        }

        public Task<int> GetActiveStoreScopeConfigurationAsync()
        {
            if (_storeRepository.Table.Count() < 2)
                return Task.FromResult(0);

            // Unlike nopCommerce, which keeps the admin's store scope in a customer attribute,
            // this stub reads it from a cookie and falls back to 0 when the cookie is missing or
            // names no existing store.
            var cookie = _httpContextAccessor.HttpContext?.Request.Cookies[StoreScopeCookieName];
            var storeId = int.TryParse(cookie, out var id) && _storeRepository.Table.Any(s => s.Id == id) ? id : 0;
            return Task.FromResult(storeId);
        }
    }

    public class WebHelper : IWebHelper
    {
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly IStoreContext _storeContext;

        public WebHelper(IHttpContextAccessor httpContextAccessor, IStoreContext storeContext)
        {
            _httpContextAccessor = httpContextAccessor;
            _storeContext = storeContext;
        }

        /// <summary>
        /// The store's base URL, ending with "/".
        /// </summary>
        public string GetStoreLocation()
        {
            var location = _httpContextAccessor.HttpContext?.Request is { } request
                ? $"{request.Scheme}://{request.Host}{request.PathBase}"
                : _storeContext.GetCurrentStoreAsync().GetAwaiter().GetResult()?.Url ?? string.Empty;
            return location.TrimEnd('/') + "/";
        }
    }
}

namespace Nop.Web.Framework.Controllers
{
    public abstract class BasePluginController : Controller
    {
    }

    /// <summary>
    /// Selects the action only when the posted form holds one of the named fields (e.g. the submit button).
    /// </summary>
    public class FormValueRequiredAttribute : ActionMethodSelectorAttribute
    {
        private readonly string[] _submitButtonNames;

        public FormValueRequiredAttribute(params string[] submitButtonNames) => _submitButtonNames = submitButtonNames;

        public override bool IsValidForRequest(RouteContext routeContext, ActionDescriptor action)
        {
            var request = routeContext.HttpContext.Request;
            return HttpMethods.IsPost(request.Method) && request.HasFormContentType &&
                   _submitButtonNames.Any(name => request.Form.ContainsKey(name));
        }
    }
}

namespace Nop.Web.Framework.Mvc.Filters
{
    /// <summary>
    /// Lets only customers of the Administrators role into the controller.
    /// </summary>
    public class AuthorizeAdminAttribute : TypeFilterAttribute
    {
        public AuthorizeAdminAttribute() : base(typeof(AuthorizeAdminFilter))
        {
        }

        private class AuthorizeAdminFilter : IAsyncAuthorizationFilter
        {
            private readonly IWorkContext _workContext;
            private readonly ICustomerService _customerService;

            public AuthorizeAdminFilter(IWorkContext workContext, ICustomerService customerService)
            {
                _workContext = workContext;
                _customerService = customerService;
            }

            public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
            {
                var customer = await _workContext.GetCurrentCustomerAsync();
                // Unlike nopCommerce, which checks the admin-panel access permission and sends the
                // visitor to sign in or to an access-denied page, this stub checks only the
                // Administrators role and answers with a bare 403.
                if (customer == null || !await _customerService.IsInCustomerRoleAsync(customer, NopCustomerDefaults.AdministratorsRoleName))
                    context.Result = new StatusCodeResult(StatusCodes.Status403Forbidden);
            }
        }
    }

    /// <summary>
    /// Denies the action when the current customer lacks the permission.
    /// </summary>
    public class CheckPermissionAttribute : TypeFilterAttribute
    {
        public CheckPermissionAttribute(string permissionSystemName) : base(typeof(CheckPermissionFilter))
        {
            Arguments = [permissionSystemName];
        }

        private class CheckPermissionFilter : IAsyncAuthorizationFilter
        {
            private readonly string _permissionSystemName;
            private readonly IPermissionService _permissionService;

            public CheckPermissionFilter(string permissionSystemName, IPermissionService permissionService)
            {
                _permissionSystemName = permissionSystemName;
                _permissionService = permissionService;
            }

            public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
            {
                // Unlike nopCommerce, which redirects a denied request to the access-denied page,
                // this stub answers with a plain 403 text.
                if (!await _permissionService.AuthorizeAsync(_permissionSystemName))
                    context.Result = new ContentResult { StatusCode = StatusCodes.Status403Forbidden, Content = "Access denied." };
            }
        }
    }
}

namespace Nop.Web.Framework.Models
{
    public record BaseNopModel
    {
    }

    public record BaseNopEntityModel : BaseNopModel
    {
        public virtual int Id { get; set; }
    }

    /// <summary>
    /// Paging of a grid's request: Page is 1-based.
    /// </summary>
    public record BaseSearchModel : BaseNopModel
    {
        public string Draw { get; set; }
        public int Page { get; set; } = 1;
        public int PageSize { get; set; }

        public void SetGridPageSize(int pageSize = 15)
        {
            Page = 1;
            PageSize = pageSize;
        }
    }

    /// <summary>
    /// A grid's page: the rows and the counts the grid reads.
    /// </summary>
    public record BasePagedListModel<T> : BaseNopModel where T : BaseNopModel
    {
        public IEnumerable<T> Data { get; set; }
        public string Draw { get; set; }
        public int RecordsFiltered { get; set; }
        public int RecordsTotal { get; set; }
    }

    public interface ISettingsModel
    {
        int ActiveStoreScopeConfiguration { get; set; }
    }
}

namespace Nop.Web.Framework.Models.Extensions
{
    public static class PagedListModelExtensions
    {
        /// <summary>
        /// Fills the grid's rows and counts from the paged list and the search model.
        /// </summary>
        public static async Task<TListModel> PrepareToGridAsync<TListModel, TModel, TEntity>(this TListModel listModel,
            BaseSearchModel searchModel, IPagedList<TEntity> pagedList, Func<IAsyncEnumerable<TModel>> dataFillFunction)
            where TListModel : BasePagedListModel<TModel>
            where TModel : BaseNopModel
        {
            var rows = new List<TModel>();
            await foreach (var row in dataFillFunction())
                rows.Add(row);

            listModel.Data = rows;
            listModel.Draw = searchModel?.Draw;
            listModel.RecordsTotal = pagedList?.TotalCount ?? 0;
            listModel.RecordsFiltered = pagedList?.TotalCount ?? 0;
            return listModel;
        }
    }
}

namespace Nop.Web.Framework.Mvc.ModelBinding
{
    /// <summary>
    /// A display name read from the locale resource of that key, in the working language.
    /// </summary>
    public class NopResourceDisplayNameAttribute : DisplayNameAttribute
    {
        public NopResourceDisplayNameAttribute(string resourceKey) => ResourceKey = resourceKey;

        public string ResourceKey { get; }

        public override string DisplayName =>
            EngineContext.Resolve<ILocalizationService>().GetResourceAsync(ResourceKey).GetAwaiter().GetResult();
    }
}

namespace Nop.Web.Framework.Validators
{
    public abstract class BaseNopValidator<TModel> : AbstractValidator<TModel> where TModel : class
    {
    }

    public static class ValidatorExtensions
    {
        /// <summary>
        /// Uses the awaited text (a locale resource) as the rule's message.
        /// </summary>
        public static IRuleBuilderOptions<TModel, TProperty> WithMessageAwait<TModel, TProperty>(this IRuleBuilderOptions<TModel, TProperty> rule, Task<string> message) =>
            rule.WithMessage(_ => message.GetAwaiter().GetResult());
    }

    /// <summary>
    /// Runs the registered validator of each bound action argument, so its errors reach ModelState.
    /// </summary>
    public class ValidationActionFilter : IAsyncActionFilter
    {
        public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            foreach (var argument in context.ActionArguments.Values.Where(a => a != null))
            {
                var validatorType = typeof(IValidator<>).MakeGenericType(argument.GetType());
                if (context.HttpContext.RequestServices.GetService(validatorType) is not IValidator validator)
                    continue;

                var result = await validator.ValidateAsync(new ValidationContext<object>(argument));
                foreach (var error in result.Errors)
                    context.ModelState.AddModelError(error.PropertyName, error.ErrorMessage);
            }

            await next();
        }
    }
}

namespace Nop.Web.Framework.Components
{
    public abstract class NopViewComponent : ViewComponent
    {
    }
}

namespace Nop.Web.Framework.Menu
{
    public class AdminMenuItem
    {
        public string SystemName { get; set; }
        public string Title { get; set; }
        public string Url { get; set; }
        public string IconClass { get; set; }
        public bool Visible { get; set; } = true;
        public IList<string> PermissionNames { get; set; } = new List<string>();
        public IList<AdminMenuItem> ChildNodes { get; set; } = new List<AdminMenuItem>();
    }
}

namespace Nop.Web.Framework.Events
{
    using Nop.Web.Framework.Menu;

    /// <summary>
    /// Published while the admin menu is built, so plug-ins can add their items.
    /// </summary>
    public class AdminMenuCreatedEvent
    {
        public AdminMenuCreatedEvent(AdminMenuItem rootMenuItem) => RootMenuItem = rootMenuItem;

        public AdminMenuItem RootMenuItem { get; }

        public string GetMenuItemUrl(string controllerName, string actionName) => $"/Admin/{controllerName}/{actionName}";
    }
}

namespace Nop.Web.Framework.Infrastructure
{
    public static class AdminWidgetZones
    {
        public const string OrderDetailsBlock = "admin_order_details_block";
    }
}

namespace Nop.Web.Areas.Admin.Models.Orders
{
    /// <summary>
    /// The admin order page's model, handed to the widgets of its zones.
    /// </summary>
    public record OrderModel : BaseNopEntityModel
    {
        public string CustomerEmail { get; set; }
        public string OrderStatus { get; set; }
        public string PaymentStatus { get; set; }
        public decimal OrderTotal { get; set; }
        public decimal RefundedAmount { get; set; }
    }
}
