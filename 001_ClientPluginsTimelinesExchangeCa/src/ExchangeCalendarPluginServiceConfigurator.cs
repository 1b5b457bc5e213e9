/*
 * Registers the Exchange calendar plugin's services with the dependency injection container. The
 * authentication, data access, calendar, fetching, day-view loading and credential types are each
 * shared as one instance, while the add-source wizard view model is created fresh for each
 * request.
 */
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using ManicTime;
using ManicTime.Office365Calendar;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class ExchangeCalendarPluginServiceConfigurator : IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services)
    {
        services.AddSingleton<Office365Authentication>();
        services.AddSingleton<DataAccessApi>();
        services.AddSingleton<Office365CalendarService>();
        services.AddSingleton<ExchangeCalendarActivityFetcher>();
        services.AddSingleton<ExchangeCalendarDayViewLoader>();
        services.AddSingleton<Office365Credentials>();
        services.AddTransient<AddExchangeCalendarSourceTimelineViewModel>();
    }
}
