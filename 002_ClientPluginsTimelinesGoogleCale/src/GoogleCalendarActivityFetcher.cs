/*
 * Lazily produces a Google Calendar timeline's activities, newest day first. For each day from
 * endDate down to startDate, it shifts that day by the app's day-start setting, asks the shared
 * GoogleCalendarImporter for its events and yields them sorted by end time, latest first.
 */
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly GoogleCalendarImporter googleCalendarImporter;
        private readonly GlobalAppSettings globalAppSettings;

        public GoogleCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory,
            GoogleCalendarImporter googleCalendarImporter,
            GlobalAppSettings globalAppSettings)
        {
            this.timelineEntityFactory = timelineEntityFactory;
            this.googleCalendarImporter = googleCalendarImporter;
            this.globalAppSettings = globalAppSettings;
        }

        public System.Collections.Generic.IEnumerable<Activity> Enumerate(
            Finkit.ManicTime.Plugins.Timelines.Timeline timeline, int startDate, int endDate, string query,
            DefaultNodeBehavior defaultNodeBehavior)
        {
            // Pairs the timeline with factories that create groups and activities belonging to it,
            // which the importer uses to build its entities.
            var eventsTimestamps = new
            {
                Timeline = timeline,
                GroupFactory = (System.Func<Finkit.ManicTime.Plugins.Groups.Group>)(() => timelineEntityFactory.Create<Finkit.ManicTime.Plugins.Groups.Group>(timeline)),
                ActivityFactory = (System.Func<Activity>)(() => timelineEntityFactory.Create<Activity>(timeline))
            };

            // Read once when enumeration starts, so every day in this pass uses the same shift.
            var dayStartShift = globalAppSettings.GetSnapshot(null, false).GetDayStartShift();
            // Inclusive and counting down: with startDate 5 and endDate 7, days 7, 6 and 5 are
            // queried in that order, and if endDate is below startDate nothing is yielded.
            for (var ts = endDate; ts >= startDate; ts--)
            {
                // Throws InvalidCastException when the next item is requested if the timeline is
                // not a GoogleCalendarTimeline.
                var events = googleCalendarImporter.GetEvents(((GoogleCalendarTimeline)eventsTimestamps.Timeline).TimelineKey, eventsTimestamps.GroupFactory,
                    eventsTimestamps.ActivityFactory, ((GoogleCalendarTimeline)eventsTimestamps.Timeline).CalendarsToShow,
                    WindowsDayStartShiftHelper.AsStartDateTime(ts, (System.TimeSpan)dayStartShift),
                    WindowsDayStartShiftHelper.AsEndDateTime(ts, (System.TimeSpan)dayStartShift));

                foreach (var e in events.OrderByDescending(a => a.EndTime))
                {
                    yield return e;
                }
            }
        }
    }
}
