/*
 * Drives the single page of a wizard that creates or edits an Outlook calendar timeline. When the
 * view loads, it lists the calendar folders the importer returns and, for an edited timeline,
 * pre-checks its calendars and copies its title, interval and category setting. Moving on goes
 * through CanMoveToNextPage, which runs on the UI dispatcher, repairs an unparsable interval and
 * calls SaveTimeline. SaveTimeline builds the timeline, runs a trial import for the current day
 * and only then adds or updates it in the shared wizard State. A failed save keeps the page open
 * with ConnectionStatusVisible set, and any exception is kept in Error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.TimeProviders;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    public class AddOutlookCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory _timelineFactory;
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly GlobalAppSettings _globalAppSettings;
        /// <summary>
        /// Kept as text for the bound input; it holds seconds and is parsed only when saving.
        /// </summary>
        private string _updateInterval;
        private string _title;
        /// <summary>
        /// Null until OnViewLoaded succeeds, and stays null if listing the folders throws.
        /// </summary>
        private List<OutlookCalendarModelItem> _outlookCalendars;
        private bool _connectionStatusVisible;
        private Exception _error;
        private bool _useCategories;

        public string UpdateInterval
        {
            get => _updateInterval;
            set
            {
                if (_updateInterval == value)
                    return;

                _updateInterval = value;
                OnPropertyChanged(nameof(UpdateInterval));
            }
        }

        public string Title
        {
            get => _title;
            set
            {
                if (_title == value)
                    return;

                _title = value;
                OnPropertyChanged(nameof(Title));
            }
        }

        public List<OutlookCalendarModelItem> OutlookCalendars
        {
            get => _outlookCalendars;
            set
            {
                if (_outlookCalendars == value)
                    return;

                _outlookCalendars = value;
                OnPropertyChanged(nameof(OutlookCalendars));
            }
        }

        public bool ConnectionStatusVisible
        {
            get => _connectionStatusVisible;
            set
            {
                if (_connectionStatusVisible == value)
                    return;

                _connectionStatusVisible = value;
                OnPropertyChanged(nameof(ConnectionStatusVisible));
            }
        }

        public Exception Error
        {
            get => _error;
            set
            {
                if (_error == value)
                    return;

                _error = value;
                OnPropertyChanged(nameof(Error));
            }
        }

        /// <summary>
        /// False while the list is null, because a lifted comparison with null is false; one folder
        /// gives false and two give true.
        /// </summary>
        public bool MultipleCalendars => OutlookCalendars?.Count > 1;

        public bool UseCategories
        {
            get => _useCategories;
            set
            {
                if (_useCategories == value)
                    return;

                _useCategories = value;
                OnPropertyChanged(nameof(UseCategories));
            }
        }

        public AddOutlookCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory, ITimelineEntityFactory timelineEntityFactory,
            GlobalAppSettings globalAppSettings)
        {
            _timelineFactory = timelineFactory;
            _timelineEntityFactory = timelineEntityFactory;
            _globalAppSettings = globalAppSettings;
            Name = Translation.Current["AddTimelineTool_Caption"];
            Title = Translation.Current["AddTimelineTool_Caption"];
            // Seconds. CanMoveToNextPage also falls back to this value when the text does not
            // parse as an integer.
            UpdateInterval = "20";
            HelpTopic = WebTopics.HelpAddOutlookTimeline;
            UseCategories = true;
        }

        /// <summary>
        /// If the folder lookup throws, the error is shown, the wizard is asked to close with
        /// Cancel, and the method returns before the list is used. The later Count access therefore
        /// only runs once the list is populated.
        /// </summary>
        public override void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);

            try
            {
                var folders = OutlookCalendarImporter.GetAllCalendarFolders();
                OutlookCalendars = folders.Select(d => new OutlookCalendarModelItem
                {
                    OutlookCalendarFolder = d
                }).ToList();
            }
            catch (Exception ex)
            {
                ViewHelper.ShowError(WindowHost, ex);
                OnCloseRequested(MessageButtons.Cancel);
                return;
            }

            // A lone calendar is pre-checked so it can be saved without selecting it; the edited
            // timeline's selection below only adds checks and never clears them.
            if (OutlookCalendars.Count == 1)
                OutlookCalendars[0].IsChecked = true;

            if (State.EditedTimeline != null)
            {
                // Checks each listed folder whose Id matches a calendar stored on the edited
                // timeline. Stored calendars that Outlook no longer returns are absent from the
                // list, so they are dropped on save.
                OutlookCalendars
                    .Where(d => ((OutlookCalendarTimeline) State.EditedTimeline).OutlookCalendars.Any(s => s.OutlookCalendarId == d.OutlookCalendarFolder.Id))
                    .Each(d => d.IsChecked = true);

                Title =
                    string.IsNullOrEmpty(State.EditedTimeline.DisplayName)
                        ? Translation.Current["TimelineDefaultTitle"]
                        : State.EditedTimeline.DisplayName;

                // A fractional value such as 1.5 seconds gives text that int.TryParse rejects, so
                // CanMoveToNextPage resets it to "20".
                UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString();
                UseCategories = ((OutlookCalendarTimeline) State.EditedTimeline).UseCategories;
            }

            OnPropertyChanged();
        }

        /// <summary>
        /// Keeps the color already stored for a calendar when editing, so re-saving does not reset
        /// it; new calendars and new timelines get the default. SingleOrDefault throws if the
        /// timeline holds the same id twice, and SaveTimeline catches that into Error.
        /// </summary>
        private int GetCalendarColor(string calendarId)
        {
            if (State.EditedTimeline != null)
            {
                var calendar = ((OutlookCalendarTimeline)State.EditedTimeline).OutlookCalendars.SingleOrDefault(d => d.OutlookCalendarId == calendarId);
                if (calendar != null)
                    return calendar.Color;
            }

            // Return default blue color if calendar doesn't exist
            return ColorHelper.RgbValuesToColor(18, 154, 248);
        }

        /// <summary>
        /// Returns false without setting Error when no calendar is checked. Other failures,
        /// including int.Parse, the factory or the trial import, are stored in Error. An edited
        /// timeline is changed in place before the import runs, so a failure there leaves those
        /// changes on the object.
        /// </summary>
        private bool SaveTimeline()
        {
            try
            {
                var calendars = OutlookCalendars.Where(d => d.IsChecked).Select(d => new OutlookCalendar
                {
                    Name = d.OutlookCalendarFolder.Name,
                    OutlookCalendarId = d.OutlookCalendarFolder.Id,
                    Color = GetCalendarColor(d.OutlookCalendarFolder.Id)
                }).ToList();

                if (calendars.Count == 0)
                    return false;

                OutlookCalendarTimeline timeline;

                if (State.EditedTimeline == null)
                {
                    timeline = (OutlookCalendarTimeline) _timelineFactory.Create(OutlookCalendarPlugin.TimelineTypeName, OutlookCalendarPlugin.TimelineTypeName);
                    timeline.SourceTypeName = OutlookCalendarPlugin.SourceTypeName;
                }
                else
                {
                    timeline = (OutlookCalendarTimeline)State.EditedTimeline;
                }

                timeline.DisplayName = string.IsNullOrEmpty(Title) ? Translation.Current["TimelineDefaultTitle"] : Title;
                // An empty interval means 60 seconds; non-numeric text makes int.Parse throw into
                // the catch below.
                timeline.UpdateInterval =
                    TimeSpan.FromSeconds(string.IsNullOrEmpty(UpdateInterval) ? 60 : int.Parse(UpdateInterval));

                timeline.OutlookCalendars = calendars;
                timeline.UseCategories = UseCategories;
                timeline.SourceAddress = "";

                // Trial import of events from midnight today to midnight tomorrow, with groups and
                // activities created for this timeline and the configured day start shift applied.
                // If Outlook access fails here, the exception skips the add or update below.
                OutlookCalendarImporter.GetEvents(calendars, UseCategories,
                    () => _timelineEntityFactory.Create<Group>(timeline),
                    () => _timelineEntityFactory.Create<Activity>(timeline),
                    Clock.Now().Date,
                    Clock.Now().AddDays(1).Date,
                    (TimeSpan)_globalAppSettings.GetSnapshot().GetDayStartShift());

                // A timeline created above is added to State; an edited one is passed back as an
                // update.
                if (State.EditedTimeline == null)
                    State.AddTimeline(timeline);
                else
                    State.UpdateTimeline(timeline);
            }
            catch (Exception ex)
            {
                Error = ex;
                return false;
            }

            return true;
        }

        /// <summary>
        /// This wizard has only this page, so there is no following page.
        /// </summary>
        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            return null;
        }

        public override bool IsLastPage => true;

        /// <summary>
        /// Task.Run only gives the caller a task to await. The work runs synchronously on the
        /// application dispatcher because it sets bound properties and calls SaveTimeline.
        /// </summary>
        public override Task<bool> CanMoveToNextPage()
        {
            return Task.Run(() => Application.Current.Dispatcher.Invoke(() =>
                {
                    // Empty or non-integer text is reset first, so the int.Parse in SaveTimeline
                    // does not throw for it.
                    if (string.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out _))
                        UpdateInterval = "20";

                    if (SaveTimeline())
                        return true;

                    // Set on every failed save, including the case where no calendar is checked.
                    ConnectionStatusVisible = true;
                    return false;
                }
            ));
        }

    }
}
