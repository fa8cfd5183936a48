/*
 * Tests for the Google calendar plug-in. A stored token is written before every test so the
 * fixture's loads run without a sign-in. Day-view and activity-list results use the same line
 * format as the Exchange tests, with calendars chosen by the "CalendarsToShow" setting. The last
 * two tests load through the host directly, to check group colors and that a failing timeline is
 * reported on its own.
 */
using ClientPlugins.Timelines.GoogleCalendar;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Timelines;
using Xunit;

namespace Tests;

public class GoogleCalendarTests : IClassFixture<CalendarFixture>
{
    private const string SourceType = GoogleCalendarPlugin.TypeName;
    private static readonly DateTime Day = new(2026, 12, 14);
    private readonly CalendarFixture _calendars;

    /// <summary>A stored token for the timeline key "k" that is still valid, so no sign-in is needed.</summary>
    public GoogleCalendarTests(CalendarFixture calendars)
    {
        _calendars = calendars;
        // Token files live in a GoogleCalendar folder of the data dir, one per timeline key, named
        // by the token type and "-k".
        var keys = Directory.CreateDirectory(Path.Combine(calendars.Host.DataDir, "GoogleCalendar")).FullName;
        // Issued now and valid for 3600 seconds, long enough for the test run.
        File.WriteAllText(Path.Combine(keys, "Google.Apis.Auth.OAuth2.Responses.TokenResponse-k"),
            $$"""{"access_token":"t","token_type":"Bearer","expires_in":3600,"refresh_token":"r","IssuedUtc":"{{DateTime.UtcNow:O}}"}""");
    }

    [Fact]
    public void DayViewShowsTheCheckedCalendarsEventsOfTheDay()
    {
        // Both calendars' events are listed, the Main calendar's first.
        Assert.Equal(
            ["Main|Standup (Room 2)|14 09:00-14 09:30|True", "Projects|Review|14 10:00-14 11:00|True",
             "Projects|Night deploy|14 00:00-14 01:00|True", "Projects|Offsite|14 00:00-15 00:00|False"],
            _calendars.Load(SourceType, Day, Day.AddDays(1), "TimelineKey=k", "CalendarsToShow=c1,c2"));
        Assert.Equal(["Main|Standup (Room 2)|14 09:00-14 09:30|True"], _calendars.Load(SourceType, Day, Day.AddDays(1), "TimelineKey=k", "CalendarsToShow=c1"));
        // An unknown calendar id gives a single line carrying NotFound.
        Assert.Contains("NotFound", Assert.Single(_calendars.Load(SourceType, Day, Day.AddDays(1), "TimelineKey=k", "CalendarsToShow=zz")));
    }

    [Fact]
    public void ActivityListGoesDayByDayNewestFirst()
    {
        // Unlike Exchange, the list is expected newest first, reversing both the order of the days
        // and the events within each day.
        Assert.Equal(
            ["Projects|Offsite|14 00:00-15 00:00|False", "Projects|Review|14 10:00-14 11:00|True", "Projects|Night deploy|14 00:00-14 01:00|True",
             "Projects|Night deploy|13 23:00-14 00:00|True", "Projects|Planning|13 14:00-13 15:00|True"],
            _calendars.List(SourceType, new DateOnly(2026, 12, 13), new DateOnly(2026, 12, 14), "TimelineKey=k", "CalendarsToShow=c2"));
    }

    [Fact]
    public void PluginRegistersTimelineSourceLoaderFetcherAndWizard()
    {
        var timelines = _calendars.Host.Host.Timelines;
        Assert.Contains(timelines.TimelineTypes, t => t.TypeName == SourceType);
        Assert.IsType<GoogleCalendarDayViewLoader>(timelines.DayViewLoaders[SourceType]);
        Assert.IsType<GoogleCalendarActivityFetcher>(timelines.ActivityFetchers[SourceType]);
        Assert.NotNull(timelines.WizardFactories[SourceType]());
        Assert.True(timelines.EntityFactories.ContainsKey(SourceType));
    }

    [Fact]
    public void EventsAreClippedToTheRangeAndGroupedByCalendarWithItsColor()
    {
        // The range runs from 15:00 on the previous day to 00:30: the night deploy is cut at
        // 00:30, and the offsite event is expected from the range start to 00:30.
        Assert.Equal(["Projects|Night deploy|13 23:00-14 00:30|True", "Projects|Offsite|13 15:00-14 00:30|False"],
            _calendars.Load(SourceType, Day.AddHours(-9), Day.AddMinutes(30), "TimelineKey=k", "CalendarsToShow=c2"));

        var timeline = _calendars.Host.Host.CreateTimeline(SourceType, new Dictionary<string, string> { ["TimelineKey"] = "k", ["CalendarsToShow"] = "c1,c2" });
        var activities = _calendars.Host.Host.LoadDayView(timeline, Day, Day.AddDays(1)).Result!.Activities;
        // The Standup event's group carries its calendar's color.
        Assert.Equal(0x3366CC, activities.Single(a => a.DisplayName!.StartsWith("Standup")).Group!.Color);
        // All Projects events share a single group object.
        Assert.Single(activities.Where(a => a.Group!.DisplayName == "Projects").Select(a => a.Group).Distinct());
    }

    [Fact]
    public void FailingTimelineIsReportedAloneWhileTheOthersLoad()
    {
        Timeline Timeline(string calendars) =>
            _calendars.Host.Host.CreateTimeline(SourceType, new Dictionary<string, string> { ["TimelineKey"] = "k", ["CalendarsToShow"] = calendars });
        var reports = new List<(Dictionary<Timeline, DayViewLoadResult> Results, Exception Error)>();
        // BeginLoad is expected to call back once per timeline, possibly on other threads, hence
        // the lock and the countdown of two.
        using var done = new CountdownEvent(2);
        _calendars.Host.Host.Timelines.DayViewLoaders[SourceType].BeginLoad(
            new Dictionary<Timeline, object> { [Timeline("zz")] = null!, [Timeline("c1")] = null! }, Day, Day.AddDays(1),
            (results, error) =>
            {
                lock (reports)
                    reports.Add((results, error));
                done.Signal();
            });

        Assert.True(done.Wait(TimeSpan.FromSeconds(30)));
        // The report with an error is expected to hold one timeline with a null result; the other
        // report holds the c1 timeline with its single event.
        Assert.Null(Assert.Single(reports, r => r.Error != null).Results.Single().Value);
        Assert.Single(Assert.Single(reports, r => r.Error == null).Results.Single().Value.Activities);
    }
}
