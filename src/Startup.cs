/*
 * Concrete startup that registers the shared WebKDS services with the V9 status mapper and the
 * host's kitchen order change stream. It then replaces two of those registrations with newer
 * implementations.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Brarovo.Front.Api.WebKDS.Converters;
using Brarovo.Front.Api.WebKDS.Hubs;
using Brarovo.Front.Api.WebKDS.Infrastructure.Certificate;
using Brarovo.Front.Api.WebKDS.Log;
using Brarovo.Front.Api.WebKDS.Services;
using Brarovo.Front.Api.WebKDS.Services.Balancing;
using Brarovo.Front.Api.WebKDS.Services.Sorting;
using Brarovo.Front.Api.WebKDS.Settings;
using Brarovo.Front.Api.WebKDS.Storage;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Common;

namespace Brarovo.Front.Api.WebKDS
{
    public class Startup : StartupBase
    {
        public Startup(IConfiguration configuration) : base(configuration)
        {
        }

        /// <inheritdoc />
        public override void ConfigureServices(IServiceCollection services)
        {
            var statusMapperV9 = new StatusMappingServiceV9();
            var filteredKitchenOrderChanged = PluginContext.Notifications.GetKitchenOrderChanged(true);
            services.AddWebKDSCommonServices(statusMapperV9, filteredKitchenOrderChanged);


            services.AddSingleton<AssemblyChartService>();
            // Forwards the interface to the same AssemblyChartService singleton, so calls made
            // through IAssemblyChartCacheReset act on the instance that other code resolves.
            services.AddSingleton<IAssemblyChartCacheReset>(provider => provider.GetRequiredService<AssemblyChartService>());

            // This is registered after the common V9 dispatcher. Resolving a single service
            // returns the last registration, so IKitchenOperationDispatcher resolves to V10, while
            // an IEnumerable resolution returns both.
            services.AddSingleton<IKitchenOperationDispatcher, KitchenOperationDispatcherV10>();
            // The same ordering rule applies here: ProductKitchenCookingTimeProvider replaces the
            // default provider whenever a single provider is resolved.
            services.AddSingleton<IKitchenCookingTimeProvider, ProductKitchenCookingTimeProvider>();
        }
    }
}
