/*
 * Registers AcrobatRetreiver as a singleton IDocumentRetreiver, so one shared instance, with its
 * cached last document, answers every lookup from this container.
 */
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.Acrobat
{
    public class AcrobatPluginServiceConfigurator : IServiceConfigurator
    {
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddSingleton<IDocumentRetreiver, AcrobatRetreiver>();
        }
    }
}
