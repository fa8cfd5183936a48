/*
 * Registers the calendar timeline and source with the host, doing all the wiring in the
 * constructor from injected services. It registers a timeline type that allows multiple instances,
 * a factory that builds ExchangeCalendarTimeline objects for it, and a source type with a help
 * topic, an icon, and a translated name and description. Under the source type name it then
 * registers the activity fetcher, the add-timeline wizard factory and the day-view loader. Finally
 * it registers a SingleGroupActivity entity factory for the timeline type. The timeline and source
 * names hold the same string, so each registry is keyed by that one value.
 */
using System;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Shared.Utils;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace ClientPlugins.Timelines.ExchangeCalendar;

[Plugin]
public class ExchangeCalendarPlugin
{
    private const string TitleTranslationKey = "ManicTime.Plugin.ExchangeCalendar.Name";

    public ExchangeCalendarPlugin(
        ITranslator translator,
        ITimelineTypeRegistry timelineTypeRegistry,
        ISourceTypeRegistry sourceTypeRegistry,
        PluginContext pluginContext,
        ExchangeCalendarDayViewLoader loader,
        Func<AddExchangeCalendarSourceTimelineViewModel> createAddExchangeCalendarSourceTimelineViewModel,
        ExchangeCalendarActivityFetcher exchangeCalendarActivityFetcher
    )
    {
        {
            // The timeline type is built first and captured by the factory below, so every
            // timeline the factory makes refers to this registered instance. The display name is
            // looked up through the translator each time the delegate runs.
            var timelineType = new TimelineType(
                    pluginContext.Spec,
                    ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
                    () => translator.GetTranslation("ManicTime.Plugin.ExchangeCalendar.Name")
                )
                .WithAllowMultipleInstances();

            timelineTypeRegistry.RegisterTimeline(timelineType);

            // Each new timeline takes its name from the type's default display name through the
            // last delegate.
            timelineTypeRegistry.RegisterTimelineFactory(
                ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
                () =>
                    new ExchangeCalendarTimeline(
                        timelineType,
                        "",
                        "M 15.8737 3.1063 v 16.4873 h -7.2441 v -16.4873 h 7.2441 z m -1.3833 6.1233 H 9.0153 v 1.1301 H 14.49 v -1.1301 z m 0 -4.775 H 9.0153 V 6.586 H 14.49 V 4.4694 z m 0 2.3792 H 9.0153 v 1.1301 H 14.49 V 6.8486 z m 0 2.3792 H 9.0153 v 1.1311 H 14.49 v -1.1311 z M 24.5266 0 H 9.8791 c -0.4922 0 -0.9248 0.376 -0.9248 0.8053 v 4.3728 h 1.7768 V 2.4419 h 12.8376 v 19.114 H 9.7311 v -3.3387 h -1.777 v 4.7293 c 0 0.4293 0.4325 0.8115 0.9248 0.8115 h 14.6475 c 0.6396 0 1.1736 -0.5347 1.1736 -1.1826 V 1.1826 C 25.7002 0.5347 25.1662 0 24.5266 0 Z",
                        timeline => timeline.TimelineType.GetDefaultDisplayName()
                    )
            );
        }

        {
            // The source type is created with forceDayViewUpdate set to true.
            sourceTypeRegistry.RegisterSourceType(
                new SourceType(
                        ExchangeCalendarLoaderPluginConstants.SourceTypeName,
                        () =>
                            translator.GetTranslation(
                                "ManicTime.Plugin.ExchangeCalendar.Component.Name"
                            ),
                        forceDayViewUpdate: true
                    )
                    .WithHelpTopic(WebTopics.HelpAddExchangeTimeline)
                    .WithIcon32Path("Icon32.png")
                    .WithGetDescription(() =>
                        translator.GetTranslation(
                            "ManicTime.Plugin.ExchangeCalendar.Component.Description"
                        )
                    )
            );
        }

        // The fetcher, the wizard factory and the day-view loader are all keyed by the source type
        // name, so they must match the name registered above.
        sourceTypeRegistry.RegisterActivityFetcher(
            ExchangeCalendarLoaderPluginConstants.SourceTypeName,
            exchangeCalendarActivityFetcher
        );

        {
            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(
                ExchangeCalendarLoaderPluginConstants.SourceTypeName,
                createAddExchangeCalendarSourceTimelineViewModel
            );
        }

        sourceTypeRegistry.RegisterDayViewLoader(
            ExchangeCalendarLoaderPluginConstants.SourceTypeName,
            loader
        );

        // Entities of this timeline type are created as SingleGroupActivity instances.
        timelineTypeRegistry.RegisterTimelineEntityFactory(
            ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
            () => new SingleGroupActivity()
        );
    }
}
