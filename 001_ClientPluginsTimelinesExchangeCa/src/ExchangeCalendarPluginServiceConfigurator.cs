/*
 * Registers the plug-in's services with the dependency injection container. The wizard view model
 * is transient, so each call of the registered factory yields a new one, while the other services,
 * including authentication, the calendar service and the fetcher, are single shared instances.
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
        services.AddSingleton<ExchangeCalendarDayViewLoader>();
        services.AddTransient<AddExchangeCalendarSourceTimelineViewModel>();
        // The plug-in takes the wizard's factory, which the service provider can't make by itself.
        services.AddSingleton<Func<AddExchangeCalendarSourceTimelineViewModel>>(provider =>
            () => provider.GetRequiredService<AddExchangeCalendarSourceTimelineViewModel>());
        services.AddSingleton<DataAccessApi>();
        services.AddSingleton<Office365CalendarService>();
        services.AddSingleton<ExchangeCalendarActivityFetcher>();
        services.AddSingleton<Office365Credentials>();
    }
}
