/*
 * A wizard page that connects a Google Calendar account, lists its calendars and saves the checked
 * ones as a new or edited timeline in the wizard state. When a new timeline is added, OnAuthorize
 * gets a credential under a fresh key, then loads that account's calendars. When an existing
 * timeline is edited, OnViewLoaded loads the calendars for that timeline's key and disables
 * authorization. CanMoveToNextPage saves through SaveTimeline on the UI dispatcher. The fields
 * _credential, _timelineKey and _connectionCancellationSource are shared across these steps, and
 * cancelling only acts while authorization is running.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using ClientPlugins.Timelines.GoogleCalendar;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    public class AddGoogleCalendarTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        #region Private Members

        readonly ITimelineFactory _timelineFactory;
        readonly GoogleCalendarService _googleCalendarService;

        /// <summary>
        /// Fixed once per page instance. The same key goes to GetCredentialsAsync and
        /// GetCalendarList and becomes the new timeline's TimelineKey, which ties the authorized
        /// account to the saved timeline.
        /// </summary>
        readonly string _timelineKey = Guid.NewGuid().ToString();

        #endregion

        #region Public Properties

        DelegateCommand _authorizeCommand;

        public DelegateCommand AuthorizeCommand
        {
            get => _authorizeCommand;
            private set => _authorizeCommand = value;
        }

        string _title;

        public string Title
        {
            get => _title;
            set
            {
                if (_title == value)
                    return;

                _title = value;
                OnPropertyChanged("Title");
            }
        }

        bool _connectionStatusVisible;

        public bool ConnectionStatusVisible
        {
            get => _connectionStatusVisible;
            set
            {
                if (_connectionStatusVisible == value)
                    return;

                _connectionStatusVisible = value;
                OnPropertyChanged("ConnectionStatusVisible");
                // ConnectionSuccessful is computed rather than stored, so its change is raised
                // together with the visibility.
                OnPropertyChanged("ConnectionSuccessful");
            }
        }

        Exception _error;

        public Exception Error
        {
            get => _error;
            set
            {
                if (_error == value)
                    return;

                _error = value;
                // Each new value is passed to ViewHelper.ShowError. OnAuthorize clears the backing
                // field directly to avoid a dialog when resetting.
                OnPropertyChanged("ConnectionStatusVisible");
                ViewHelper.ShowError(WindowHost, _error);
            }
        }

        GoogleCalendarListItem[] _calendarList;

        public GoogleCalendarListItem[] CalendarList
        {
            get => _calendarList;
            set
            {
                if (_calendarList == value)
                    return;

                _calendarList = value;
                OnPropertyChanged("CalendarList");
            }
        }

        bool _calendarListVisible;

        public bool CalendarListVisible
        {
            get => _calendarListVisible;
            set
            {
                if (_calendarListVisible == value)
                    return;

                _calendarListVisible = value;
                OnPropertyChanged("CalendarListVisible");
            }
        }

        string _connectionErrorHelpTopic;

        public string ConnectionErrorHelpTopic
        {
            get => _connectionErrorHelpTopic;
            set
            {
                if (_connectionErrorHelpTopic == value)
                    return;

                _connectionErrorHelpTopic = value;
                OnPropertyChanged("ConnectionErrorHelpTopic");
            }
        }

        UserCredential _credential;
        CancellationTokenSource _connectionCancellationSource;

        public bool ConnectionSuccessful
        {
            get
            {
                // In add mode a credential must exist, while edit mode needs none. In both modes
                // any stored Error makes the result false.
                if (State.EditedTimeline == null && _credential == null)
                    return false;

                return Error == null;
            }
        }

        #endregion

        #region Constructors

        public AddGoogleCalendarTimelineViewModel(ITimelineFactory timelineFactory,
            GoogleCalendarService googleCalendarService)
        {
            _timelineFactory = timelineFactory;
            _googleCalendarService = googleCalendarService;

            // Title starts as the localized proposal and later becomes the timeline's DisplayName
            // unless the user clears it.
            Name = Translation.Current["Timeline.GoogleCalendar.NameProposal"];
            Title = Translation.Current["Timeline.GoogleCalendar.NameProposal"];
            HelpTopic = WebTopics.HelpAddGoogleTimeline;

            AuthorizeCommand = new DelegateCommand(OnAuthorize);
            ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
        }

        #endregion

        /// <summary>
        /// async void because the view calls this as an event-style hook; a failure of
        /// RefreshCalendars is shown through Error, as in OnAuthorize.
        /// </summary>
        public override async void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);

            var isAdd = State.EditedTimeline == null;

            if (isAdd == false)
            {
                Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName) 
                    ? Translation.Current["Timeline.GoogleCalendar.NameProposal"]
                    : State.EditedTimeline.DisplayName;

                try
                {
                    await RefreshCalendars();
                }
                catch (Exception ex)
                {
                    Error = ex;
                }
            }

            // Authorization is offered only when adding, since an edited timeline keeps its
            // existing key.
            AuthorizeCommand.CanExecute = isAdd;
        }

        async void OnAuthorize()
        {
            // An earlier attempt's error is cleared without a dialog, so that a successful retry
            // reads as connected.
            _error = null;

            try
            {
                IsRefreshing = true;
                ShowCancelButton = true;

                // Kept in a field so OnCancel can cancel it. It is nulled in the finally block, so
                // a cancel after authorization ends has no effect.
                _connectionCancellationSource = new CancellationTokenSource();
                // A cancellation is swallowed by the empty catch below, so no error dialog
                // appears.
                await Authorize(_connectionCancellationSource.Token);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Dropping the credential makes ConnectionSuccessful false and makes SaveTimeline
                // refuse to create the timeline.
                _credential = null;
                Error = ex;
            }
            finally 
            {
                ShowCancelButton = false;
                IsRefreshing = false;
                _connectionCancellationSource = null;
            }

            try
            {
                // Runs even after a failed or cancelled authorization. Any failure here is
                // reported through Error.
                await RefreshCalendars();
            }
            catch (Exception ex)
            {
                Error = ex;
            }

            // Raised explicitly because ConnectionStatusVisible only notifies on change. On a
            // second attempt it is already true and would not raise ConnectionSuccessful again.
            OnPropertyChanged("ConnectionSuccessful");
            ConnectionStatusVisible = true;
        }

        async Task RefreshCalendars()
        {
            if (State.EditedTimeline != null)
            {
                // Uses the edited timeline's own key, not this page's new key.
                var timeline = (GoogleCalendarTimeline)State.EditedTimeline;
                var calendarList = await _googleCalendarService.GetCalendarList(timeline.TimelineKey);

                CalendarList = calendarList;

                if (timeline.CalendarsToShow != null)
                {
                    //set timeline calendars checked
                    EnumerableHelper.Each(CalendarList, c =>
                    {
                        // Calendars saved earlier are re-checked by Id. The others keep whatever
                        // IsChecked value the service returned.
                        if (timeline.CalendarsToShow.Contains(c.Id))
                            c.IsChecked = true;
                    });
                }
            }
            else
            {
                var calendarList = await _googleCalendarService.GetCalendarList(_timelineKey);
                CalendarList = calendarList;
            }

            CalendarListVisible = true;
        }

        public override async Task<bool> CanMoveToNextPage()
        {
            // Connect runs on a pool thread and marshals SaveTimeline back to the dispatcher. The
            // result is true only when the timeline was added or updated.
            return await Task.Factory.StartNew(Connect);
        }

        async Task<bool> Authorize(CancellationToken cancellationToken)
        {
            _credential = await _googleCalendarService.GetCredentialsAsync(_timelineKey, cancellationToken);
            // OnAuthorize ignores this result and relies on _credential being set.
            return _credential != null;
        }

        bool SaveTimeline()
        {
            ConnectionStatusVisible = false;

            GoogleCalendarTimeline timeline;
            if (State.EditedTimeline == null)
            {
                // Adding without a credential returns false without any error, so the page stays
                // put.
                if (_credential == null)
                    return false;

                // The cast assumes the factory returns a GoogleCalendarTimeline for these
                // arguments.
                timeline = (GoogleCalendarTimeline)_timelineFactory.Create(
                    "Timeline.GoogleCalendar.NameProposal",
                    "Google.Calendar");
                timeline.SourceAddress = "";
                timeline.SourceTypeName = "Timeline.GoogleCalendar.NameProposal";
                timeline.TimelineKey = _timelineKey;
            }
            else
            {
                timeline = (GoogleCalendarTimeline)State.EditedTimeline;
            }

            //
            // Get timeline name

            if (string.IsNullOrEmpty(Title))
                timeline.DisplayName = Translation.Current["Timeline.GoogleCalendar.NameProposal"];
            else
                timeline.DisplayName = Title;

            // Set on every save, which overwrites any interval an edited timeline had.
            timeline.UpdateInterval = TimeSpan.FromMinutes(30);

            //
            // Get calendars to show

            var checkedCalendars = (CalendarList ?? Array.Empty<GoogleCalendarListItem>()).Where(c => c.IsChecked).ToArray();
            // An empty calendar list, or none when the refresh failed, also stops the save here.
            if (checkedCalendars.Any() == false)
            {
                // For example, if three calendars are listed and none is checked, this shows the
                // error, reveals the status and keeps the wizard open.
                Error = new ArgumentException("At least one calendar must be checked");
                ConnectionStatusVisible = true;
                return false;
            }
            // Only Ids are stored, in CalendarList order. RefreshCalendars reads them back to
            // restore the checks.
            timeline.CalendarsToShow = checkedCalendars.Select(c => c.Id).ToArray();

            // An edit replaces the existing entry and an add inserts a new one, keyed by the
            // edited-or-not state checked earlier.
            if (State.EditedTimeline == null)
                State.AddTimeline(timeline);
            else
                State.UpdateTimeline(timeline);

            return true;
        }

        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            // This is the only page, so saving in CanMoveToNextPage acts as the finish step.
            return null;
        }

        public override bool IsLastPage => true;

        protected override void OnCancel()
        {
            // Acts only while Authorize is awaiting. Otherwise this override does nothing.
            if (_connectionCancellationSource != null)
            {
                _connectionCancellationSource.Cancel();
                _connectionCancellationSource.Dispose();
                // The dialog closes with Cancel after the pending authorization is cancelled.
                // OnAuthorize then ends in its empty cancellation catch.
                OnCloseRequested(MessageButtons.Cancel);
            }
        }

        bool Connect()
        {
            // Invoke blocks the pool thread until SaveTimeline has finished on the UI thread,
            // where its property changes and error dialog must run, and returns its bool.
            return Application.Current.Dispatcher.Invoke(() => SaveTimeline());
        }
    }
}
