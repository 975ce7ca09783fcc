using MelveVo.Plugin.Misc.MailChimp.Logger;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;
using Nop.Web.Framework.Infrastructure.Extensions;

using MelveVo.Plugin.Misc.MailChimp.Services;
using Microsoft.AspNetCore.Builder;


namespace MelveVo.Plugin.Misc.MailChimp.Infrastructure
{
    /// <summary>
    /// Represents object for the configuring services on application startup
    /// </summary>
    public class NopStartup : INopStartup
    {
        /// <summary>
        /// Add and configure any of the middleware
        /// </summary>
        /// <param name="services">Collection of service descriptors</param>
        /// <param name="configuration">Configuration of the application</param>
        public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
        {

            services.AddHttpClient(MailChimpDefaults.HttpClientName).WithProxy();

            //manager
            services.AddScoped<MailChimpManager>();

            //services
            services.AddScoped<ISynchronizationRecordService, SynchronizationRecordService>();
            services.AddScoped<IMailChimpQueryService, MailChimpQueryService>();
            services.AddScoped<TestDataPlugin>();

            services.AddScoped(_ => new ZENDATRALogger(true));
        }

        /// <summary>
        /// Configure the using of added middleware
        /// </summary>
        /// <param name="application">Builder for configuring an application's request pipeline</param>
        public void Configure(IApplicationBuilder application)
        {
        }

        /// <summary>
        /// Gets order of this startup configuration implementation
        /// </summary>
        public int Order => 3000;
    }
}
