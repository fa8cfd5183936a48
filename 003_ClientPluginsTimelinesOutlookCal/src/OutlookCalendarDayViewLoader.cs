/*
 * Loads Outlook calendar events for the day view on a queued work item and reports results through
 * onLoadComplete. Each timeline is loaded on its own and reported with a separate callback holding
 * a one-entry dictionary. A failure while loading one timeline is logged and reported as a null
 * result with its exception, and the loop then moves on to the next timeline. An exception that
 * escapes the loop reports null for every requested timeline. The timestamp values in the
 * dictionary are not read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly GlobalAppSettings globalAppSettings;

        public OutlookCalendarDayViewLoader(
            ITimelineEntityFactory timelineEntityFactory,
            GlobalAppSettings globalAppSettings)
        {
            this.timelineEntityFactory = timelineEntityFactory;
            this.globalAppSettings = globalAppSettings;
        }

        public void BeginLoad(
            Dictionary<Timeline, object> timelinesWithTimestamps,
            DateTime fromLocalTime,
            DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>,
                Exception> onLoadComplete)
        {
            // BeginLoad returns at once, and every onLoadComplete call is made from inside this
            // queued work item.
            ThreadHelper.QueueUserWorkItem(() =>
            {
                try
                {
                    foreach (var timeline in timelinesWithTimestamps.Keys)
                    {
                        try
                        {
                            // A timeline of another type throws here, so it is caught below and
                            // reported with a null result.
                            var typedTimeline = (OutlookCalendarTimeline)timeline;
                            // The events cover the whole fromLocalTime to toLocalTime range, no
                            // folders are returned, and the day start shift is re-read for each
                            // timeline. If onLoadComplete itself throws, the catch below reports
                            // this timeline a second time, as failed.
                            onLoadComplete(
                                new List<Timeline> { timeline }
                                    .ToDictionary(
                                        t => t,
                                        t => new DayViewLoadResult(
                                            OutlookCalendarImporter.GetEvents(
                                                typedTimeline.OutlookCalendars,
                                                typedTimeline.UseCategories,
                                                () => timelineEntityFactory.Create<Group>(typedTimeline),
                                                () => timelineEntityFactory.Create<Activity>(typedTimeline),
                                                fromLocalTime,
                                                toLocalTime,
                                                globalAppSettings.GetSnapshot().GetDayStartShift()),
                                            new Folder[0])),
                                null);
                        }
                        catch (Exception e)
                        {
                            ApplicationLog.WriteError(e);
                            // If this callback throws, the exception reaches the outer catch,
                            // which reports every timeline as failed.
                            onLoadComplete(
                                new List<Timeline> { timeline }
                                    .ToDictionary(t => t,
                                        t => (DayViewLoadResult)null),
                                e);
                        }
                    }
                }
                catch (Exception e)
                {
                    ApplicationLog.WriteError(e);
                    // This can report timelines again, including ones that were already delivered
                    // successfully.
                    onLoadComplete(
                        timelinesWithTimestamps.Keys
                            .ToDictionary(t => t,
                                t => (DayViewLoadResult)null),
                        e);
                }
            });
        }
    }
}
