/*
 * Adds the plugin's services to the dependency-injection container; these are the types that
 * GoogleCalendarPlugin's constructor takes.
 */
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime.GoogleCalendar;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarPluginServiceConfigurator : ManicTime.IServiceConfigurator
{
    private readonly PluginContext pluginContext;

    public GoogleCalendarPluginServiceConfigurator(PluginContext pluginContext)
    {
        this.pluginContext = pluginContext;
    }

    public void ConfigureServices(IServiceCollection services)
    {
        // The service is built here with the plugin's content directory, and that one instance is
        // shared.
        services.AddSingleton(new GoogleCalendarService(pluginContext.ContentDir));
        services.AddSingleton<GoogleCalendarDayViewLoader>();
        services.AddSingleton<GoogleCalendarActivityFetcher>();
        services.AddSingleton<GoogleCalendarImporter>();
        // Transient, so each resolution yields a new view model, while the other services are
        // single shared instances.
        services.AddTransient<AddGoogleCalendarTimelineViewModel>();
    }
}
