// Stand-in for the host program's web framework and admin area types (Nop.Web…) that the plug-in uses.
using System.ComponentModel;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace Nop.Web.Framework
{
    public static class AreaNames
    {
        public const string Admin = "Admin";
    }
}

namespace Nop.Web.Framework.Models
{
    public record BaseNopModel;
}

namespace Nop.Web.Framework.Mvc
{
    public class NullJsonResult() : JsonResult(null);
}

namespace Nop.Web.Framework.Mvc.ModelBinding
{
    /// <summary>Display name read from the locale resources</summary>
    public class NopResourceDisplayNameAttribute(string resourceKey) : DisplayNameAttribute(resourceKey)
    {
        public string ResourceKey { get; } = resourceKey;

        public override string DisplayName => EngineContext.Current.Resolve<ILocalizationService>().GetResourceAsync(ResourceKey).Result;
    }
}

namespace Nop.Web.Framework.Controllers
{
    /// <summary>Selects the action when the posted form holds one of the named buttons</summary>
    public class FormValueRequiredAttribute(params string[] submitButtonNames) : ActionMethodSelectorAttribute
    {
        public override bool IsValidForRequest(RouteContext routeContext, ActionDescriptor action)
        {
            var request = routeContext.HttpContext.Request;
            return request.HasFormContentType && submitButtonNames.Any(name => request.Form.ContainsKey(name));
        }
    }
}

namespace Nop.Web.Framework.Mvc.Routing
{
    public interface IRouteProvider
    {
        void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder);
        int Priority { get; }
    }
}

namespace Nop.Web.Framework.Infrastructure.Extensions
{
    /// <summary>
    /// WithProxy here returns the builder unchanged, while nopCommerce's version adds a handler
    /// that uses the configured proxy.
    /// </summary>
    public static class HttpClientBuilderExtensions
    {
        // this machine uses no proxy
        public static IHttpClientBuilder WithProxy(this IHttpClientBuilder httpClientBuilder) => httpClientBuilder;
    }
}

namespace Nop.Web.Areas.Admin.Controllers
{
    /// <summary>
    /// Unlike nopCommerce's class, this one has no admin authorization filter. AccessDeniedView
    /// below answers 403 instead of redirecting to the access-denied page.
    /// </summary>
    [Area(Nop.Web.Framework.AreaNames.Admin)]
    public abstract class BaseAdminController : Controller
    {
        protected virtual IActionResult AccessDeniedView() => StatusCode(403);
    }
}

namespace Nop.Web.Areas.Admin.Models.Common
{
    public enum SystemWarningLevel
    {
        Pass,
        Recommendation,
        Warning,
        Fail
    }

    public record SystemWarningModel
    {
        public SystemWarningLevel Level { get; set; }
        public string Text { get; set; }
        public bool DontEncode { get; set; }
    }

    public class SystemWarningCreatedEvent
    {
        public List<SystemWarningModel> SystemWarnings { get; } = [];
    }
}
