/*
 * Adds the plugin's collaborators to the dependency injection container so that the plugin
 * constructor can receive them.
 */
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Microsoft.Extensions.DependencyInjection;
#pragma warning disable CS1591

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarPluginServiceConfigurator : ManicTime.IServiceConfigurator
    {
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddSingleton<OutlookCalendarDayViewLoader>();
            services.AddSingleton<OutlookCalendarActivityFetcher>();
            // Each resolution yields a new view model, while the loader and fetcher are shared
            // singletons.
            services.AddTransient<AddOutlookCalendarSourceTimelineViewModel>();
        }
    }
}
