/*
 * Turns a calendar timeline into a lazy stream of activities for a range of day numbers, asking
 * the importer for each day's events in turn. Enumerate first applies the timeline's stored token
 * to the shared credentials and reads the day-start shift once from a settings snapshot. Then, for
 * each day, it converts the day number to shifted start and end times and passes the entity
 * factories, the calendar service and the password decryptor to the importer.
 */
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.ManicTimeGrammar;


namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarActivityFetcher : IActivityFetcher
    {

        private readonly ITimelineEntityFactory m_timelineEntityFactory;
        private readonly Office365Credentials m_credentials;
        private readonly Office365CalendarService m_office365CalenderService;
        private readonly IPE m_iIpe;
        private readonly GlobalAppSettings m_globalAppSettings;

        public ExchangeCalendarActivityFetcher(
            ITimelineEntityFactory timelineEntityFactory,
            Office365Credentials credentials,
            Office365CalendarService office365CalenderService,
            IPE iIpe,
            GlobalAppSettings globalAppSettings
        ) {
            m_timelineEntityFactory = timelineEntityFactory;
            m_credentials = credentials;
            m_office365CalenderService = office365CalenderService;
            m_iIpe = iIpe;
            m_globalAppSettings = globalAppSettings;
        }

        /// <summary>
        /// As an iterator, nothing here runs, not even the credential update, until the caller
        /// starts enumerating. A range with startDate 5 and endDate 7 makes three importer calls,
        /// and a startDate above endDate yields nothing.
        /// </summary>
        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
        {
            // Throws InvalidCastException for any timeline that is not an
            // ExchangeCalendarTimeline.
            var exchangeTimeline = (ExchangeCalendarTimeline)timeline;
            // The timeline's stored token becomes the shared credentials, as the wizard does when a
            // timeline has one.
            if (exchangeTimeline.AccessToken != null)
                m_credentials.SetGlobalCredentialsFromTimelineOptions(exchangeTimeline);

            var dayStartShift = m_globalAppSettings.GetSnapshot().GetDayStartShift();
            // One day at a time from startDate up to endDate, so the list runs in end-time order and
            // an all-day event shows on its own day.
            for (var day = startDate; day <= endDate; day++)
            {
                var activities = ExchangeCalendarImporter.GetEvents(
                    exchangeTimeline,
                    () => m_timelineEntityFactory.Create<Group>(timeline),
                    () => m_timelineEntityFactory.Create<Activity>(timeline),
                    day.AsStartDateTime(dayStartShift),
                    day.AsEndDateTime(dayStartShift),
                    m_office365CalenderService,
                    CryptoHelper.DecryptPassword,
                    dayStartShift);

                // Sorting happens within one day only; across days the order follows the loop, so
                // all of day 5's events come before any of day 6's.
                foreach (var activity in activities.OrderBy(a => a.EndTime))
                {
                    yield return activity;
                }
            }
        }
    }
}
