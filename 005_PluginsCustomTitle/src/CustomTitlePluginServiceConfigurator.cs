/*
 * Registers the plugin's services with the dependency injection container. A single jump list
 * retriever is created and shared as a singleton. One title retriever instance is built around it
 * and exposed both as IDocumentRetreiver and as its own type.
 */
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.CustomTitle
{
    public class CustomTitlePluginServiceConfigurator : IServiceConfigurator
    {
        private readonly PluginContext _pluginContext;

        public CustomTitlePluginServiceConfigurator(PluginContext pluginContext)
        {
            _pluginContext = pluginContext;
        }

        public void ConfigureServices(IServiceCollection services)
        {
            var jumpListRecentFileRetriever = new JumpListRecentFileRetriever();
            CustomTitleRetreiver customTitleRetreiver;

            services.AddSingleton<JumpListRecentFileRetriever>(jumpListRecentFileRetriever);
            // Registering the same object under both types lets the plugin constructor receive the
            // instance the host uses as its document retriever.
            services.AddSingleton<IDocumentRetreiver>(customTitleRetreiver =
                new CustomTitleRetreiver(_pluginContext.AssemblyDir, _pluginContext.ContentDir,
                    jumpListRecentFileRetriever));
            services.AddSingleton<CustomTitleRetreiver>(customTitleRetreiver);
        }
    }
}
