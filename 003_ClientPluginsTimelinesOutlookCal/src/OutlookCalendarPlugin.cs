using Finkit.ManicTime.Client.Main.ExceptionHandlers;
using Finkit.ManicTime.Common.Enums;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Presenters;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Configuration;
using Finkit.ManicTime.Shared.ExceptionHandlers;
using Finkit.ManicTime.Shared.Plugins;
using Microsoft.Extensions.DependencyInjection;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using ManicTime;
using ManicTime.Api;
using Timeline = Finkit.ManicTime.Plugins.Timelines.Timeline;

namespace ClientPlugins.Timelines.OutlookCalendar;

[Plugin]
public class OutlookCalendarPlugin
{
    private const string PluginDisplayNameKey = "ManicTime.Plugin.OutlookCalendar.Name";

    /// <summary>
    /// The source type and the timeline type share one string; they are separate constants so
    /// either can change without touching the other.
    /// </summary>
    public const string SourceTypeName = "ManicTime/OutlookCalendar";
    public const string TimelineTypeName = "ManicTime/OutlookCalendar";
}

public class OutlookCalendarPluginServiceConfigurator : IServiceConfigurator
{
    /// <summary>
    /// Both are registered as singletons, so one loader and one fetcher serve every timeline of
    /// this type.
    /// </summary>
    public void ConfigureServices(IServiceCollection services)
    {
        services.AddSingleton<OutlookCalendarDayViewLoader>();
        services.AddSingleton<OutlookCalendarActivityFetcher>();
    }
}
