/*
 * Registers the Outlook calendar source with the host. The plug-in constructor receives its
 * dependencies and registers a timeline type, a factory for new timelines, a source type with its
 * fetcher, wizard view model factory and day view loader, and an entity factory. Every
 * registration is keyed on the same name string. The service configurator registers the loader,
 * the fetcher and the view model factory that the constructor asks for.
 */
using System;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Shared.Utils;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Microsoft.Extensions.DependencyInjection;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using ManicTime;
using Timeline = Finkit.ManicTime.Plugins.Timelines.Timeline;

namespace ClientPlugins.Timelines.OutlookCalendar;

[Plugin]
public class OutlookCalendarPlugin
{
    /// <summary>
    /// Translation key for the display name that both the timeline type and the source type use.
    /// </summary>
    private const string PluginDisplayNameKey = "ManicTime.Plugin.OutlookCalendar.Name";

    /// <summary>
    /// Source and timeline type names are the same string, and each registration below uses one of
    /// them as its key.
    /// </summary>
    public const string SourceTypeName = "ManicTime/OutlookCalendar";
    public const string TimelineTypeName = "ManicTime/OutlookCalendar";

    /// <summary>
    /// Registers the timeline type, its factory, source type, fetcher, wizard, day view loader and
    /// entity factory.
    /// </summary>
    public OutlookCalendarPlugin(
        ITranslator translator,
        ITimelineTypeRegistry timelineTypeRegistry,
        ISourceTypeRegistry sourceTypeRegistry,
        PluginContext pluginContext,
        OutlookCalendarDayViewLoader loader,
        Func<AddOutlookCalendarSourceTimelineViewModel> createAddOutlookCalendarSourceTimelineViewModel,
        OutlookCalendarActivityFetcher outlookCalendarActivityFetcher)
    {
        // The display name is passed as a lambda, so the translator is asked for the name each
        // time it is read rather than once here.
        var timelineType = new TimelineType(
                pluginContext.Spec,
                TimelineTypeName,
                () => translator.GetTranslation(PluginDisplayNameKey))
            .WithAllowMultipleInstances();

        timelineTypeRegistry.RegisterTimeline(timelineType);
        // Timelines created by this factory get empty type name strings and take their display
        // name from the timeline type's default.
        timelineTypeRegistry.RegisterTimelineFactory(
            TimelineTypeName,
            () => new OutlookCalendarTimeline(timelineType, "", "", timeline => timeline.TimelineType.GetDefaultDisplayName()));

        // The source type forces a day view update and points its help link at the Outlook
        // timeline topic.
        sourceTypeRegistry.RegisterSourceType(
            new SourceType(SourceTypeName, () => translator.GetTranslation(PluginDisplayNameKey), forceDayViewUpdate: true)
                .WithHelpTopic(WebTopics.HelpAddOutlookTimeline));
        sourceTypeRegistry.RegisterActivityFetcher(SourceTypeName, outlookCalendarActivityFetcher);
        sourceTypeRegistry.RegisterAddTimelineViewModelFactory(SourceTypeName, createAddOutlookCalendarSourceTimelineViewModel);
        sourceTypeRegistry.RegisterDayViewLoader(SourceTypeName, loader);

        // Entities on this timeline are created as single-group activities.
        timelineTypeRegistry.RegisterTimelineEntityFactory(TimelineTypeName, () => new SingleGroupActivity());
    }
}

public class OutlookCalendarPluginServiceConfigurator : IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services)
    {
        services.AddSingleton<OutlookCalendarDayViewLoader>();
        services.AddSingleton<OutlookCalendarActivityFetcher>();
        // Transient so each add-timeline wizard gets a fresh view model; the plug-in takes its factory.
        services.AddTransient<AddOutlookCalendarSourceTimelineViewModel>();
        // The provider is resolved on every call, so each invocation returns a new transient view
        // model.
        services.AddSingleton<Func<AddOutlookCalendarSourceTimelineViewModel>>(provider =>
            () => provider.GetRequiredService<AddOutlookCalendarSourceTimelineViewModel>());
    }
}
