/*
 * Supplies Outlook calendar activities for a timeline by walking days backwards from endDate to
 * startDate. For each day it asks OutlookCalendarImporter.GetEvents for that day's span, passing
 * factory callbacks so that new groups and activities are created for this timeline. It then
 * yields that day's events with the latest end time first. Because the method is an iterator, no
 * day is queried until the caller enumerates that far.
 */
using System.Collections.Generic;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Time;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    using Finkit.ManicTime.Common;
    using System.Linq;

    public class OutlookCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly GlobalAppSettings globalAppSettings;

        public OutlookCalendarActivityFetcher(
            ITimelineEntityFactory timelineEntityFactory,
            GlobalAppSettings globalAppSettings)
        {
            this.timelineEntityFactory = timelineEntityFactory;
            this.globalAppSettings = globalAppSettings;
        }

        public IEnumerable<Activity> Enumerate(
            Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
        {            
            // The shift is read once, when enumeration starts, and is used for every day's start
            // and end times.
            DayStartShift dayStartShift = globalAppSettings.GetSnapshot().GetDayStartShift();
            // Dates are integer day numbers, and both ends are included. For example, startDate 10
            // and endDate 12 visit days 12, 11 and 10. If startDate is greater than endDate,
            // nothing is yielded.
            for (int date = endDate; date >= startDate; date--)
            {
                // The cast throws InvalidCastException for any other timeline type, but only once
                // at least one day is visited.
                var outlookCalendarTimeline = ((OutlookCalendarTimeline)timeline);
                IEnumerable<Activity> events = OutlookCalendarImporter.GetEvents(
                    outlookCalendarTimeline.OutlookCalendars,
                    outlookCalendarTimeline.UseCategories,
                    () => this.timelineEntityFactory.Create<Group>(outlookCalendarTimeline),
                    () => this.timelineEntityFactory.Create<Activity>(outlookCalendarTimeline),
                    date.AsStartDateTime(dayStartShift),
                    date.AsEndDateTime(dayStartShift),
                    dayStartShift);

                // Within a day, events are ordered newest end first, matching the backwards day
                // loop.
                foreach (Activity activity in events.OrderByDescending(a => a.EndTime))
                {
                    yield return activity;
                }
            }
        }
    }
}
