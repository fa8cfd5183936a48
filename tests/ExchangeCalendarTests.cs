/*
 * Tests for the Exchange calendar plug-in through a shared calendar fixture, whose Load and List
 * return each event as a group, title, day-and-time range and flag. Settings are passed as
 * "Key=Value" strings. They hold either an access token with its expiry and token cache,
 * optionally with selected calendars, or a user name and password for the web-service path. The
 * last test calls the time conversion directly.
 */
using ClientPlugins.Timelines.ExchangeCalendar;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;
using Xunit;

namespace Tests;

public class ExchangeCalendarTests(CalendarFixture calendars) : IClassFixture<CalendarFixture>
{
    private const string SourceType = ExchangeCalendarLoaderPluginConstants.SourceTypeName;
    private static readonly DateTime Day = new(2026, 12, 14);
    /// <summary>
    /// A stored token valid until far ahead, so no refresh is attempted.
    /// </summary>
    private static readonly string[] Token = ["AccessToken=t", "ValidUntilUtc=2099-01-01T00:00:00Z", "SerializedTokenCache=1,2,3"];

    [Fact]
    public void DayViewShowsTheSelectedCalendarsEventsOfTheDay()
    {
        Assert.Equal(
            ["Projects|Review|14 10:00-14 11:00|True", "Projects|Night deploy|14 00:00-14 01:00|True", "Projects|Offsite|14 00:00-15 00:00|False"],
            calendars.Load(SourceType, Day, Day.AddDays(1), [.. Token, "SelectedCalendars=c2"]));
        Assert.Equal(["Calendar|Standup [Room 2] (Team, Daily)|14 09:00-14 09:30|True"], calendars.Load(SourceType, Day, Day.AddDays(1), Token));
        // No stored expiry reads as expired: the refresh, which can't sign in here, is logged and the stored token is used.
        Assert.Equal(["Calendar|Standup [Room 2] (Team, Daily)|14 09:00-14 09:30|True"], calendars.Load(SourceType, Day, Day.AddDays(1), Token[0], Token[2]));
        // With neither a token nor a user name, the result is this single message.
        Assert.Equal(["Needs either legacy authentication or AccessToken"], calendars.Load(SourceType, Day, Day.AddDays(1)));
    }

    [Fact]
    public void ActivityListGoesDayByDayEarliestFirst()
    {
        // Over two days the events come day by day, earliest first; an event spanning midnight
        // appears once per day, split at the day boundary.
        Assert.Equal(
            ["Projects|Planning|13 14:00-13 15:00|True", "Projects|Night deploy|13 23:00-14 00:00|True",
             "Projects|Night deploy|14 00:00-14 01:00|True", "Projects|Review|14 10:00-14 11:00|True", "Projects|Offsite|14 00:00-15 00:00|False"],
            calendars.List(SourceType, new DateOnly(2026, 12, 13), new DateOnly(2026, 12, 14), [.. Token, "SelectedCalendars=c2"]));
    }

    [Fact]
    public void LegacyPathReadsTheWebServiceWithUserAndPassword()
    {
        Assert.Equal(
            ["Calendar|Call [Phone] (Sales)|14 08:00-14 08:30|True", "Calendar|Late|14 00:00-14 00:30|True", "Calendar|Holiday|14 00:00-15 00:00|False"],
            calendars.Load(SourceType, Day, Day.AddDays(1), "UserName=ann", "Password=secret"));
        // A wrong password yields a single line carrying the service's access-denied code.
        Assert.Contains("ErrorAccessDenied", Assert.Single(calendars.Load(SourceType, Day, Day.AddDays(1), "UserName=ann", "Password=wrong")));
    }

    [Fact]
    public void PluginRegistersTimelineSourceLoaderFetcherAndWizard()
    {
        var timelines = calendars.Host.Host.Timelines;
        Assert.Contains(timelines.TimelineTypes, t => t.TypeName == ExchangeCalendarLoaderPluginConstants.TimelineTypeName);
        Assert.IsType<ExchangeCalendarDayViewLoader>(timelines.DayViewLoaders[SourceType]);
        Assert.IsType<ExchangeCalendarActivityFetcher>(timelines.ActivityFetchers[SourceType]);
        Assert.NotNull(timelines.WizardFactories[SourceType]());
        Assert.True(timelines.EntityFactories.ContainsKey(ExchangeCalendarLoaderPluginConstants.TimelineTypeName));
    }

    [Fact]
    public void ItemTimesAreReadInTheMailboxTimeZoneAndClipped()
    {
        var zone = TimeZoneInfo.CreateCustomTimeZone("plus two", TimeSpan.FromHours(2), "plus two", "plus two");
        CalendarItem Item(int startHour, int endHour) => new()
        {
            Start = new DateTimeTimeZone { DateTime = Day.AddHours(startHour) },
            End = new DateTimeTimeZone { DateTime = Day.AddHours(endHour) }
        };
        // Gap between the machine's offset and the mailbox's +2 hours: on a machine at UTC this is
        // -2 h, so the 10:00 item reads as 08:00 local.
        var local = TimeZoneInfo.Local.GetUtcOffset(Day) - TimeSpan.FromHours(2);

        Assert.Equal(new CalendarItemTimes(Day.AddHours(10) + local, Day.AddHours(11) + local),
            CalendarItemService.GetTimes(Item(10, 11), zone, Day, Day.AddDays(1)));
        // A range ending at 10:30 local cuts the end of the 10-to-12 item.
        Assert.Equal(new CalendarItemTimes(Day.AddHours(10) + local, Day.AddHours(10.5) + local),
            CalendarItemService.GetTimes(Item(10, 12), zone, Day, Day.AddHours(10.5) + local));
        // A range that only touches the item, starting at its end or ending at its start, gives no
        // times.
        Assert.Null(CalendarItemService.GetTimes(Item(10, 11), zone, Day.AddHours(11) + local, Day.AddDays(1)));
        Assert.Null(CalendarItemService.GetTimes(Item(10, 11), zone, Day, Day.AddHours(10) + local));
    }
}
