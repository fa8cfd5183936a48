/*
 * Drives a single wizard page that creates or edits a calendar timeline fed from Office 365. When
 * an existing timeline is edited, OnViewLoaded restores its title, interval and stored
 * credentials, then starts a connection test. That test refreshes the token silently, loads the
 * calendar list and re-checks the calendars saved before. Moving past the page runs validation and
 * saving on the UI dispatcher, and a save needs at least one checked calendar. OnCancel shares
 * _connectionTestTokenSource with TestConnection and acts only while that field is set.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Globalization;
using System.Windows;
using Finkit.ManicTime.Client.Main;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using ManicTime.Office365Calendar;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
    /// <summary>
    /// The setters raise change notifications only when the value actually differs, so bindings
    /// refresh only on real changes.
    /// </summary>
    public class AddExchangeCalendarSourceTimelineViewModel :
        WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory _timelineFactory;
        private readonly Office365Authentication _office365Authentication;
        private readonly Office365Credentials _office365Credentials;
        private readonly Office365CalendarService _office365CalenderService;
        /// <summary>
        /// True only during the synchronous start of the test launched by OnViewLoaded;
        /// TestConnection passes its negation to RefreshTokenSilentlyAsync.
        /// </summary>
        private bool _refreshWasStartedWithCache;
        private DelegateCommand _testConnectionCommand;
        private string _updateInterval;
        private string _title;
        private bool _connectionStatusVisible;
        private bool _isAuthSuccess;
        private Exception _error;
        private bool _noCalendarsSelectedMessageVisible;
        private string _connectionErrorHelpTopic;
        private bool _calendarListVisible;
        /// <summary>
        /// Stays null until GetCalendarList completes. If SaveTimelineData runs without a fetched
        /// list, its Where call throws and the catch records the exception as Error.
        /// </summary>
        private Office365CalendarViewModelItem[]? _calendarList;
        /// <summary>
        /// A fresh source is made for each test and cleared in TestConnection's finally block.
        /// </summary>
        private CancellationTokenSource? _connectionTestTokenSource;

        public DelegateCommand TestConnectionCommand
        {
            get => _testConnectionCommand;
            set => _testConnectionCommand = value;
        }

        /// <summary>
        /// Holds seconds as text. The constructor default "60" matches the fallback used when
        /// saving.
        /// </summary>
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

        public bool IsAuthSuccess
        {
            get => _isAuthSuccess;
            set
            {
                if (_isAuthSuccess == value)
                    return;
                
                _isAuthSuccess = value;
                OnPropertyChanged(nameof(IsAuthSuccess));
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

        public bool NoCalendarsSelectedMessageVisible
        {
            get => _noCalendarsSelectedMessageVisible;
            set
            {
                if (_noCalendarsSelectedMessageVisible == value)
                    return;
                
                _noCalendarsSelectedMessageVisible = value;
                OnPropertyChanged(nameof(NoCalendarsSelectedMessageVisible));
            }
        }

        public string ConnectionErrorHelpTopic
        {
            get => _connectionErrorHelpTopic;
            set
            {
                if (_connectionErrorHelpTopic == value)
                    return;
                
                _connectionErrorHelpTopic = value;
                OnPropertyChanged(nameof(ConnectionErrorHelpTopic));
            }
        }

        public bool CalendarListVisible
        {
            get => _calendarListVisible;
            set
            {
                if (_calendarListVisible == value)
                    return;
                
                _calendarListVisible = value;
                OnPropertyChanged(nameof(CalendarListVisible));
            }
        }

        public Office365CalendarViewModelItem[]? CalendarList
        {
            get => _calendarList;
            // Arrays compare by reference, so assigning any newly fetched array always raises the
            // notification.
            set
            {
                if (_calendarList == value)
                    return;
                
                _calendarList = value;
                OnPropertyChanged(nameof(CalendarList));
            }
        }

        public AddExchangeCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory, Office365Credentials credentials, Office365Authentication authentication, Office365CalendarService office365CalenderService)
        {
            _timelineFactory = timelineFactory;
            _office365Credentials = credentials;
            _office365Authentication = authentication;
            _office365CalenderService = office365CalenderService;

            Name = Translation.Current["TimelineType.OfficeCalendar.Name"];
            Title = Translation.Current["TimelineType.OfficeCalendar.Name"];
            // Sixty seconds; SaveTimelineData turns this into a one-minute TimeSpan.
            UpdateInterval = "60";
            HelpTopic = WebTopics.HelpAddExchangeTimeline;

            IsAuthSuccess = false;
            // Enabled from the start, so a new timeline can be tested at once. OnViewLoaded
            // disables it only when editing.
            TestConnectionCommand = new DelegateCommand(TestConnection)
            {
                CanExecute = true,
            };
            ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
        }

        public override void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);

            if (State.EditedTimeline != null)
            {
                // The cast throws if the edited timeline is not an ExchangeCalendarTimeline.
                var timeline = (ExchangeCalendarTimeline)State.EditedTimeline;

                Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName) ?
                    Translation.Current["TimelineName.DefaultOffice"] :
                    State.EditedTimeline.DisplayName;
                // Written with the invariant culture, so five minutes gives "300". A fractional
                // value such as 90.5 seconds gives "90.5", which int.TryParse rejects, and
                // validation then resets it to "60".
                UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString(CultureInfo.InvariantCulture);

                // Global credentials are seeded from the timeline only when it stores a token.
                // Otherwise whatever credentials are already set are used.
                if (timeline.AccessToken != null)
                    _office365Credentials.SetGlobalCredentialsFromTimelineOptions(timeline);

                _refreshWasStartedWithCache = true;
                // Set before TestConnection starts, so that its failure path, even one that runs
                // before its first await yields, sets it back to true.
                TestConnectionCommand.CanExecute = false;
                TestConnection();
                // TestConnection has read the mark before its first await; later tests are
                // user-started and sign in anew.
                _refreshWasStartedWithCache = false;
            }
        }

        /// <summary>
        /// This is async void, so every exception has to be handled here; none can reach the
        /// command's caller.
        /// </summary>
        private async void TestConnection()
        {
            // Clears the previous outcome so a repeated test starts with no stale error or
            // messages.
            Error = null;
            ConnectionStatusVisible = false;
            NoCalendarsSelectedMessageVisible = false;

            try
            {
                IsRefreshing = true;
                ShowCancelButton = true;

                _connectionTestTokenSource = new CancellationTokenSource();
                // The first argument is false only for the load-time test and true for
                // user-started tests. Because of ConfigureAwait(false), the code after this await
                // may run off the UI thread, which is why the catch block re-enables the command
                // through the dispatcher.
                await _office365Authentication.RefreshTokenSilentlyAsync(!_refreshWasStartedWithCache, _connectionTestTokenSource.Token).ConfigureAwait(false);
                // The list is fetched only after the token refresh succeeds. The cancellation
                // token reaches only the refresh; the calendar fetch takes none.
                await GetCalendarList().ConfigureAwait(false);

                IsAuthSuccess = true;
            }
            catch (Exception ex)
            {
                Error = ex;
                IsAuthSuccess = false;
                CalendarListVisible = false;

                // Runs ConnectionTestFinished on the UI thread to re-enable the test command.
                Application.Current.Dispatcher.Invoke<bool>(ConnectionTestFinished);

                ApplicationLog.WriteError(ex);

                ConnectionStatusVisible = true;
            }
            finally
            {
                ShowCancelButton = false;
                IsRefreshing = false;
                // Cleared so a cancel after the test ends does nothing. The source is not disposed
                // here.
                _connectionTestTokenSource = null;
            }
        }

        public override Task<bool> CanMoveToNextPage()
        {
            // Task.Run moves the work off the caller's thread, but UpdateIntevalIsCorrect marshals
            // it all back onto the UI dispatcher.
            return Task.Run<bool>(UpdateIntevalIsCorrect);
        }

        private async Task GetCalendarList()
        {
            var newCalendarList = await _office365CalenderService.GetCalendarViewModelItems();

            CalendarList = newCalendarList;

            var timeline = (ExchangeCalendarTimeline?)State.EditedTimeline;

            if (timeline != null && timeline.SelectedCalendars != null)
            {
                // Only checks items and never unchecks them. With saved ids a and c and a fetched
                // list a, b, c, items a and c end up checked.
                CalendarList.Each(d =>
                {
                    if (timeline.SelectedCalendars.Contains(d.Id))
                        d.IsChecked = true;
                });
            }

            CalendarListVisible = true;
        }

        private int SelectedColor()
        {
            // A new timeline gets RGB (0, 160, 195), while an edited one keeps its stored color.
            return State.EditedTimeline != null ? ((ExchangeCalendarTimeline)State.EditedTimeline).Color : ColorHelper.RgbValuesToColor(0, 160, 195);
        }

        private bool SaveTimelineData()
        {
            try
            {
                var timeline = State.EditedTimeline == null
                                   ? (ExchangeCalendarTimeline)_timelineFactory.Create(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, ExchangeCalendarLoaderPluginConstants.TimelineTypeName)
                                   : (ExchangeCalendarTimeline)State.EditedTimeline;

                // The source type is set only on a newly created timeline, never overwritten on
                // one being edited.
                if (State.EditedTimeline == null)
                    timeline.SourceTypeName = ExchangeCalendarLoaderPluginConstants.TimelineTypeName;

                timeline.DisplayName = string.IsNullOrEmpty(Title) ? Translation.Current["TimelineName.DefaultOffice"] : Title;
                // An empty value gives 60 seconds, and "120" gives two minutes. A non-numeric
                // value makes int.Parse throw, and the catch records that as Error.
                timeline.UpdateInterval = TimeSpan.FromSeconds(string.IsNullOrEmpty(UpdateInterval) ? 60 : int.Parse(UpdateInterval));
                timeline.Color = SelectedColor();
                timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(_office365Credentials.ValidUntilUtc);
                timeline.AccessToken = _office365Credentials.AccessToken;
                // Drops these two property entries so they are not saved with the timeline. A key
                // that is absent is simply skipped.
                timeline.Properties.TryRemove("RefreshToken", out _);
                timeline.Properties.TryRemove("TokenCacheNew", out _);
                timeline.SerializedTokenCacheFormat = _office365Credentials.SerializedTokenCacheFormat;

                // Each element of the cache is converted to int. When the cache is null, the
                // timeline keeps the value it already had.
                if (_office365Credentials.SerializedTokenCache != null)
                    timeline.SerializedTokenCache = _office365Credentials.SerializedTokenCache.Select(d => (int)d).ToArray();

                timeline.SourceAddress = "";

                // By this point the name, interval, color and credentials are already written. For
                // an edited timeline, that object is State.EditedTimeline itself, so those changes
                // remain on it even if the method returns false below.
                var selectedCalendarId = CalendarList.Where(d => d.IsChecked).ToArray();

                // Returning false keeps the wizard on this page, and the caller then leaves the
                // status area hidden.
                if (!selectedCalendarId.Any())
                {
                    ViewHelper.ShowMessage(Application.Current.MainWindow, Translation.Current["TimelineMessage.MissingCalendar"], Translation.Current["TimelineMessage.MissingCalendarTitle"], MessageButtons.Ok);
                    NoCalendarsSelectedMessageVisible = true;
                    return false;
                }

                NoCalendarsSelectedMessageVisible = false;

                timeline.SelectedCalendars = selectedCalendarId.Select(d => d.Id).ToArray();

                // New timelines are added to the wizard state; edited ones are updated in place.
                if (State.EditedTimeline == null)
                    State.AddTimeline(timeline);
                else
                    State.UpdateTimeline(timeline);

                return true;
            }
            catch (Exception ex)
            {
                // Any failure while saving is shown the same way as a failed connection test.
                IsAuthSuccess = false;
                Error = ex;
            }

            return false;
        }

        public override WizardModel<TimelineEditorWizardState>? GetNextPage()
        {
            // No further page follows, and IsLastPage confirms this page is the final one.
            return null;
        }

        public override bool IsLastPage => true;

        protected override void OnCancel()
        {
            // Only has an effect while a connection test is running; otherwise cancel does nothing
            // here.
            // Read once, as a finishing test clears the field on a pool thread.
            var connectionTestTokenSource = _connectionTestTokenSource;
            if (connectionTestTokenSource != null)
            {
                connectionTestTokenSource.Cancel();
                connectionTestTokenSource.Dispose();
                // Closes the wizard with a Cancel result once the running test has been signalled.
                OnCloseRequested(MessageButtons.Cancel);
            }
        }

        private bool ConnectionTestFinished()
        {
            // The assignment expression evaluates to true, so this always returns true. The bool
            // return exists to fit Dispatcher.Invoke<bool>.
            bool shouldWeAllow = TestConnectionCommand.CanExecute = true;
            return shouldWeAllow;
        }

        private bool UpdateIntevalIsCorrect()
        {
            return Application.Current.Dispatcher.Invoke(() =>
                                                             {
                                                                 // Empty or non-numeric input, such as "abc", is
                                                                 // reset to "60" before saving, so the int.Parse in
                                                                 // SaveTimelineData sees a number.
                                                                 if (string.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out var _))
                                                                     UpdateInterval = "60";

                                                                 if (SaveTimelineData())
                                                                     return true;

                                                                 // The status area appears only when the save failed
                                                                 // through an exception, not when it stopped because
                                                                 // no calendar was checked.
                                                                 ConnectionStatusVisible = NoCalendarsSelectedMessageVisible == false;

                                                                 return false;
                                                             });
        }
    }
}
