using Nop.Web.Framework.Mvc.Routing;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;

namespace MelveVo.Plugin.Misc.MailChimp.Infrastructure
{
    public class RouteProvider : IRouteProvider
    {
        /// <summary>
        /// Register routes
        /// </summary>
        /// <param name="endpointRouteBuilder">Route builder</param>
        public void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder)
        {
            endpointRouteBuilder.MapControllerRoute(MailChimpDefaults.BatchWebhookRoute, MailChimpDefaults.BatchWebhookPath, new { controller = "MailChimpWebhook", action = "BatchWebhookHandler" });
            endpointRouteBuilder.MapControllerRoute(MailChimpDefaults.WebhookRoute, MailChimpDefaults.WebhookPath, new { controller = "MailChimpWebhook", action = "FullWebhookHandler" });
        }

        /// <summary>
        /// Gets a priority of route provider
        /// </summary>
        public int Priority => 0;
    }
}
