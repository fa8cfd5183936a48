/*
 * Loads calendar activities for several timelines over one local time range in the background and
 * reports them through a callback. BeginLoad queues a work item and returns at once. The work item
 * reads the day-start shift, then for each timeline applies its stored token to the shared
 * credentials, asks the importer for the range's events and wraps them in a load result with no
 * folders. On success the whole dictionary goes to the callback with a null exception; on failure
 * the exception is logged and passed on with a null dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory m_timelineEntityFactory;
        private readonly Office365Credentials m_credentials;
        private readonly Office365CalendarService m_office365CalenderService;
        private readonly IPE m_iIpe;
        private readonly GlobalAppSettings m_globalAppSettings;

        public ExchangeCalendarDayViewLoader(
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
        /// The callback runs on the queued worker, not on the caller's thread. The importer gets
        /// fromLocalTime and toLocalTime as one span, unlike the activity fetcher, which splits its
        /// range into separate days.
        /// </summary>
        public void BeginLoad(
            Dictionary<Timeline, object> timelinesWithTimestamps,
            DateTime fromLocalTime,
            DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            ThreadHelper.QueueUserWorkItem(
                () =>
                {
                    try
                    {
                        m_iIpe.Trace(
                            "ExchangeCalendarExt: DayViewLoader.Converting data end times {0} {1}",
                            fromLocalTime,
                            toLocalTime
                        );

                        var dayStartShift = m_globalAppSettings.GetSnapshot().GetDayStartShift();

                        // Each timeline is read with its own stored credentials; the timestamp
                        // values in the dictionary are not read.
                        var loadResults = timelinesWithTimestamps.Keys
                            .ToDictionary(
                                t => t,
                                t =>
                                {
                                    // A timeline of any other type throws here and, through the
                                    // catch below, fails the whole load.
                                    var timeline = (ExchangeCalendarTimeline)t;
                                    // The timeline's stored token becomes the shared credentials, as
                                    // the wizard does when a timeline has one.
                                    if (timeline.AccessToken != null)
                                        m_credentials.SetGlobalCredentialsFromTimelineOptions(timeline);

                                    // ToDictionary runs this lambda eagerly, one timeline after
                                    // another, so each timeline's credentials are set just before
                                    // its own importer call and are then replaced by the next
                                    // timeline's.
                                    var activities = ExchangeCalendarImporter.GetEvents(
                                        timeline,
                                        () => m_timelineEntityFactory.Create<Group>(timeline),
                                        () => m_timelineEntityFactory.Create<Activity>(timeline),
                                        fromLocalTime,
                                        toLocalTime,
                                        m_office365CalenderService,
                                        CryptoHelper.DecryptPassword,
                                        dayStartShift
                                    );

                                    m_iIpe.Trace(
                                        "ExchangeCalendarExt: Got {0} activities for {1} to {2}",
                                        activities.Length,
                                        fromLocalTime.AddDays(-1),
                                        toLocalTime.AddDays(2)
                                    );

                                    // The folder list is empty and the third argument is null for
                                    // every timeline.
                                    return new DayViewLoadResult(activities, new Folder[0], null);
                                }
                            );

                        // Reached only after every timeline has loaded.
                        onLoadComplete(loadResults, null);
                    }
                    catch (Exception ex)
                    {
                        // One failing timeline discards the results already gathered for the
                        // others, since the callback then receives only null and the exception.
                        m_iIpe.Exception(ex);
                        onLoadComplete(null, ex);
                    }
                } 
           );
        }
      }
}
