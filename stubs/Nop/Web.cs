// Stand-in for nopCommerce's Nop.Web.Framework and the admin area's bases: models, grids, filters, routing,
// menu, widgets, validators and notifications, over ASP.NET Core MVC.
using FluentValidation;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Web.Framework.Models;

namespace Nop.Web.Framework
{
    /// <summary>
    /// Filters and attributes work from the request's form and services, grid helpers page lists
    /// already held in memory, and notifications wait in TempData as JSON.
    /// </summary>
    public static class AreaNames
    {
        public const string ADMIN = "Admin";
    }
}

namespace Nop.Web.Framework.Models
{
    public record BaseNopModel;

    public record BaseNopEntityModel : BaseNopModel
    {
        public int Id { get; set; }
    }

    public record BaseSearchModel : BaseNopModel
    {
        public int Page { get; set; } = 1;
        public int PageSize { get; set; } = 15;
        public string AvailablePageSizes { get; set; }

        /// <summary>
        /// nopCommerce takes the default size and the choices from the admin area settings. This
        /// stub always uses 15 and "15, 50, 100".
        /// </summary>
        public void SetGridPageSize() => SetGridPageSize(15, "15, 50, 100");

        public void SetGridPageSize(int pageSize, string availablePageSizes)
        {
            Page = 1;
            PageSize = pageSize;
            AvailablePageSizes = availablePageSizes;
        }
    }

    public record BasePagedListModel<T> : BaseNopModel where T : BaseNopModel
    {
        public IEnumerable<T> Data { get; set; }
        public int Draw { get; set; }
        public int RecordsFiltered { get; set; }
        public int RecordsTotal { get; set; }
    }
}

namespace Nop.Web.Framework.Models.Extensions
{
    public static class PagedListExtensions
    {
        public static IPagedList<T> ToPagedList<T>(this IList<T> list, BaseSearchModel searchModel)
        {
            var pageIndex = Math.Max(searchModel.Page - 1, 0);
            return new PagedList<T>(list.Skip(pageIndex * searchModel.PageSize).Take(searchModel.PageSize), pageIndex, searchModel.PageSize, list.Count);
        }

        /// <summary>
        /// Draw is left unset, where nopCommerce copies the search model's Draw into the list
        /// model.
        /// </summary>
        public static async Task<TListModel> PrepareToGridAsync<TListModel, TModel, TObject>(this TListModel listModel,
            BaseSearchModel searchModel, IPagedList<TObject> objectList, Func<IAsyncEnumerable<TModel>> dataFillFunction)
            where TListModel : BasePagedListModel<TModel> where TModel : BaseNopModel
        {
            var data = new List<TModel>();
            await foreach (var item in dataFillFunction())
                data.Add(item);
            listModel.Data = data;
            listModel.RecordsTotal = objectList?.TotalCount ?? 0;
            listModel.RecordsFiltered = objectList?.TotalCount ?? 0;
            return listModel;
        }

        public static async IAsyncEnumerable<TResult> SelectAwait<TSource, TResult>(this IEnumerable<TSource> source, Func<TSource, Task<TResult>> selector)
        {
            foreach (var item in source)
                yield return await selector(item);
        }
    }
}

namespace Nop.Web.Framework.Mvc
{
    [AttributeUsage(AttributeTargets.Property)]
    public class NoTrimAttribute : Attribute { }
}

namespace Nop.Web.Framework.Mvc.ModelBinding
{
    /// <summary>The display name is the locale resource of the key.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class NopResourceDisplayNameAttribute : System.ComponentModel.DisplayNameAttribute
    {
        public NopResourceDisplayNameAttribute(string resourceKey) : base(resourceKey) => ResourceKey = resourceKey;

        public string ResourceKey { get; }

        public override string DisplayName =>
            EngineContext.Current.ServiceProvider == null ? ResourceKey
                : EngineContext.Current.Resolve<ILocalizationService>().GetResourceAsync(ResourceKey).GetAwaiter().GetResult();
    }
}

namespace Nop.Web.Framework.Mvc.Filters
{
    /// <summary>Lets the action run only when the current user holds the permission.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
    public class CheckPermissionAttribute : Attribute, IAsyncAuthorizationFilter
    {
        public CheckPermissionAttribute(string permissionSystemName) => PermissionSystemName = permissionSystemName;

        public string PermissionSystemName { get; }

        public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
        {
            var permissionService = context.HttpContext.RequestServices.GetRequiredService<IPermissionService>();
            if (!await permissionService.AuthorizeAsync(PermissionSystemName))
                context.Result = new ForbidResult();
        }
    }
}

namespace Nop.Web.Framework.Controllers
{
    /// <summary>Validates each action argument with its registered FluentValidation validator, into the model state.</summary>
    public class ValidatorActionFilter : IAsyncActionFilter
    {
        public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            foreach (var argument in context.ActionArguments.Values.Where(a => a != null))
            {
                if (context.HttpContext.RequestServices.GetService(typeof(IValidator<>).MakeGenericType(argument.GetType())) is not IValidator validator)
                    continue;
                var result = await validator.ValidateAsync(new ValidationContext<object>(argument));
                foreach (var error in result.Errors)
                    context.ModelState.AddModelError(error.PropertyName, error.ErrorMessage);
            }

            await next();
        }
    }

    /// <summary>The action is chosen when the form holds one of the named submit buttons.</summary>
    public class FormValueRequiredAttribute : ActionMethodSelectorAttribute
    {
        private readonly string[] _submitButtonNames;

        public FormValueRequiredAttribute(params string[] submitButtonNames) => _submitButtonNames = submitButtonNames;

        public override bool IsValidForRequest(RouteContext routeContext, ActionDescriptor action)
        {
            var request = routeContext.HttpContext.Request;
            return request.HasFormContentType && _submitButtonNames.Any(name => request.Form.ContainsKey(name));
        }
    }

    /// <summary>Binds the action parameter to whether the form holds the named button.</summary>
    public class ParameterBasedOnFormNameAttribute : ActionFilterAttribute
    {
        private readonly string _formButtonName;
        private readonly string _actionParameterName;

        public ParameterBasedOnFormNameAttribute(string formButtonName, string actionParameterName)
        {
            _formButtonName = formButtonName;
            _actionParameterName = actionParameterName;
        }

        public override void OnActionExecuting(ActionExecutingContext context)
        {
            var request = context.HttpContext.Request;
            context.ActionArguments[_actionParameterName] = request.HasFormContentType && request.Form.ContainsKey(_formButtonName);
        }
    }
}

namespace Nop.Web.Framework.Components
{
    public abstract class NopViewComponent : ViewComponent { }
}

namespace Nop.Web.Framework.Infrastructure
{
    public static class AdminWidgetZones
    {
        public static string ProductDetailsBlock => "admin_product_details_block";
        public static string OrderDetailsBlock => "admin_order_details_block";
    }
}

namespace Nop.Web.Framework.Infrastructure.Extensions
{
    public static class HttpClientBuilderExtensions
    {
        /// <summary>nopCommerce's proxy settings; the stand-in has none.</summary>
        public static IHttpClientBuilder WithProxy(this IHttpClientBuilder builder) => builder;
    }
}

namespace Nop.Web.Framework.Mvc.Routing
{
    public interface IRouteProvider
    {
        void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder);
        int Priority { get; }
    }

    public interface INopUrlHelper
    {
        string RouteUrl(string routeName, object values = null);
    }

    public class NopUrlHelper : INopUrlHelper
    {
        private readonly LinkGenerator _linkGenerator;

        public NopUrlHelper(LinkGenerator linkGenerator) => _linkGenerator = linkGenerator;

        public string RouteUrl(string routeName, object values = null) => _linkGenerator.GetPathByRouteValues(routeName, values);
    }
}

namespace Nop.Web.Framework.Events
{
    public class AdminMenuCreatedEvent
    {
        public AdminMenuCreatedEvent(Menu.AdminMenuItem rootMenuItem) => RootMenuItem = rootMenuItem;
        public Menu.AdminMenuItem RootMenuItem { get; }
    }
}

namespace Nop.Web.Framework.Menu
{
    public static class StandardMenuSystemNames
    {
        public const string Plugins = "Plugins";
    }

    public class AdminMenuItem
    {
        public string SystemName { get; set; }
        public string Title { get; set; }
        public string Url { get; set; }
        public string IconClass { get; set; }
        public bool Visible { get; set; } = true;
        public List<string> PermissionNames { get; set; } = new();
        public List<AdminMenuItem> ChildNodes { get; set; } = new();

        public AdminMenuItem GetItemBySystemName(string systemName) =>
            SystemName == systemName ? this : ChildNodes.Select(child => child.GetItemBySystemName(systemName)).FirstOrDefault(item => item != null);

        public bool InsertAfter(string itemSystemName, AdminMenuItem newItem)
        {
            var index = ChildNodes.FindIndex(child => child.SystemName == itemSystemName);
            if (index >= 0)
            {
                ChildNodes.Insert(index + 1, newItem);
                return true;
            }

            return ChildNodes.Any(child => child.InsertAfter(itemSystemName, newItem));
        }
    }
}

namespace Nop.Web.Framework.Validators
{
    public abstract class BaseNopValidator<TModel> : AbstractValidator<TModel> where TModel : class { }

    public static class ValidatorExtensions
    {
        public static IRuleBuilderOptions<T, TProperty> WithMessageAwait<T, TProperty>(this IRuleBuilderOptions<T, TProperty> rule, Task<string> message) =>
            rule.WithMessage(message.GetAwaiter().GetResult());

        public static IRuleBuilderOptions<T, string> IsEmailAddress<T>(this IRuleBuilder<T, string> ruleBuilder) =>
            ruleBuilder.Must(email => string.IsNullOrEmpty(email) || CommonHelper.IsValidEmail(email));
    }
}

namespace Nop.Services
{
    public static class EnumExtensions
    {
        /// <summary>The enum's values with their localized names.</summary>
        public static async Task<IEnumerable<SelectListItem>> ToSelectListAsync<TEnum>(this TEnum enumObj, bool markCurrentAsSelected = true) where TEnum : struct, Enum
        {
            var localizationService = EngineContext.Current.Resolve<ILocalizationService>();
            var items = new List<SelectListItem>();
            foreach (var value in Enum.GetValues<TEnum>().Distinct())
                items.Add(new SelectListItem(await localizationService.GetLocalizedEnumAsync(value), Convert.ToInt32(value).ToString(),
                    markCurrentAsSelected && value.Equals(enumObj)));
            return items;
        }
    }
}

namespace Nop.Services.Messages
{
    public enum NotifyType { Success, Error, Warning }

    public record NotifyData(NotifyType Type, string Message, bool Encode);

    /// <summary>Notifications wait in TempData until the next page shows them.</summary>
    public class NotificationService : INotificationService
    {
        public const string TempDataKey = "NopNotifications";

        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly ITempDataDictionaryFactory _tempDataDictionaryFactory;

        public NotificationService(IHttpContextAccessor httpContextAccessor, ITempDataDictionaryFactory tempDataDictionaryFactory)
        {
            _httpContextAccessor = httpContextAccessor;
            _tempDataDictionaryFactory = tempDataDictionaryFactory;
        }

        private void Add(NotifyType type, string message, bool encode)
        {
            if (_httpContextAccessor.HttpContext is not { } context)
                return;
            var tempData = _tempDataDictionaryFactory.GetTempData(context);
            var list = tempData.TryGetValue(TempDataKey, out var value) && value is string json
                ? JsonConvert.DeserializeObject<List<NotifyData>>(json) : new List<NotifyData>();
            list.Add(new NotifyData(type, message, encode));
            tempData[TempDataKey] = JsonConvert.SerializeObject(list);
        }

        public void SuccessNotification(string message, bool encode = true) => Add(NotifyType.Success, message, encode);
        public void WarningNotification(string message, bool encode = true) => Add(NotifyType.Warning, message, encode);
        public void ErrorNotification(string message, bool encode = true) => Add(NotifyType.Error, message, encode);
    }
}

namespace Nop.Core
{
    public static class MimeTypes
    {
        public const string TextPlain = "text/plain";
    }

    public interface IWorkContext
    {
        Task<Domain.Customers.Customer> GetCurrentCustomerAsync();
    }

    /// <summary>The current user is the store's admin (sign-in is not rebuilt).</summary>
    public class WorkContext : IWorkContext
    {
        private readonly Nop.Data.IRepository<Domain.Customers.Customer> _customerRepository;

        public WorkContext(Nop.Data.IRepository<Domain.Customers.Customer> customerRepository) => _customerRepository = customerRepository;

        /// <summary>
        /// nopCommerce finds the customer from the sign-in or a guest cookie. Here it is the
        /// customer with the lowest Id, or null when the table is empty.
        /// </summary>
        public Task<Domain.Customers.Customer> GetCurrentCustomerAsync() => _customerRepository.Table.OrderBy(c => c.Id).FirstOrDefaultAsync();
    }
}

namespace Nop.Core.Caching
{
    public interface IStaticCacheManager
    {
        Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters);
    }

    /// <summary>The stand-in caches nothing.</summary>
    public class StaticCacheManager : IStaticCacheManager
    {
        public Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters) => Task.CompletedTask;
    }
}

namespace Nop.Web.Areas.Admin.Controllers
{
    [Area(Nop.Web.Framework.AreaNames.ADMIN)]
    public abstract class BaseAdminController : Controller { }
}

namespace Nop.Web.Areas.Admin.Models.Catalog
{
    public record ProductModel : BaseNopEntityModel;
}

namespace Nop.Web.Areas.Admin.Models.Orders
{
    public record OrderModel : BaseNopEntityModel;
}
