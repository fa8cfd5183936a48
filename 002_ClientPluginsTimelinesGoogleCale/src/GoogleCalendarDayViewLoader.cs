/*
 * Loads Google Calendar events for the day view on a worker thread and reports them through a
 * callback. BeginLoad returns at once. The queued work fetches each timeline's events for the
 * requested local range and calls onLoadComplete once per timeline with a one-entry dictionary, so
 * results arrive one by one, off the calling thread.
 */
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly GoogleCalendarImporter googleCalendarImporter;
        
        public GoogleCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory,
            GoogleCalendarImporter googleCalendarImporter)
        {
            this.timelineEntityFactory = timelineEntityFactory;
            this.googleCalendarImporter = googleCalendarImporter;
        }

        public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps,
            DateTime fromLocalTime, DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            ThreadHelper.QueueUserWorkItem(() =>
            {
                try
                {
                    // Each timeline has its own try block. If one import fails, only that timeline
                    // is reported, with a null result and its exception, and the loop goes on to
                    // the next timeline.
                    foreach (var t in timelinesWithTimestamps.Keys)
                    {
                        try
                        {
                            var timeline = t;

                            Func<Group> groupFactory = () => timelineEntityFactory.Create<Group>(timeline);
                            Func<Activity> activityFactory = () => timelineEntityFactory.Create<Activity>(timeline);

                            // The result holds the events, an empty folder array and null; a
                            // timeline that is not a GoogleCalendarTimeline fails the cast and
                            // lands in the catch below.
                            onLoadComplete(new[] { timeline }.ToDictionary(a => a,
                                a => new DayViewLoadResult(googleCalendarImporter.GetEvents(((GoogleCalendarTimeline)a).TimelineKey, groupFactory, activityFactory,
                                   ((GoogleCalendarTimeline)a).CalendarsToShow, fromLocalTime, toLocalTime), new Folder[0], null)),
                                null);
                        }
                        catch (Exception ex)
                        {
                            // Also reached if onLoadComplete itself throws, so the callback can
                            // run twice for one timeline.
                            onLoadComplete(new[] { t }.ToDictionary(a => a,
                                a => (DayViewLoadResult)null),
                                ex);
                        }
                    }
                }
                catch (Exception exc)
                {
                    // Catches failures outside the per-timeline handler and reports every timeline
                    // with a null result and this exception, including timelines already reported.
                    onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a,
                        a => (DayViewLoadResult)null),
                        exc);
                }
            });
        }
    }
}
