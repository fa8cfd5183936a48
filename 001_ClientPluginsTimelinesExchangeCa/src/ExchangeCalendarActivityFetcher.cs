using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.ManicTimeGrammar;


namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>
    /// Supplies calendar events to the activity list, ordered by end time.
    /// </summary>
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
        /// This is an iterator, so nothing runs, sign-in included, until enumeration starts; query
        /// and defaultNodeBehavior are not read.
        /// </summary>
        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
        {
            // Blocks until sign-in completes so the request runs as the current user; exceptions
            // reach whoever enumerates.
            m_credentials.ImpersonateActiveDefaultPrincipal().Wait();
            var activities = m_office365CalenderService.GetActivities(
                (startDate),
                (endDate)).Result;

            // OrderBy is stable, so events sharing an end time keep the order the service
            // returned.
            foreach (var activity in activities.OrderBy(a => a.EndTime))
            {
                yield return activity;
            }
        }
    }
}
