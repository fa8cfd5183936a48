/*
 * Turns calendar entries into timeline activities for a requested from–to range, using whichever
 * credentials the timeline carries. GetEvents first tries a stored password with a user name and
 * fetches through the legacy service; otherwise it uses the OAuth access token to fetch the
 * selected calendars and the mailbox time zone, and with neither it throws. Both fetches ask for
 * one extra day on each side of the range, and the matching ConvertToActivities overload filters
 * and clips items back to it. All-day items are kept only when their start matches the shifted
 * range start, and then they span the whole range as inactive activities. The OAuth path makes one
 * group per calendar, or default-filled groups when no calendars are selected, while the legacy
 * path uses one default group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;
using Exchange365WS;
using Finkit.ManicTime.Client.DataAccess;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using Finkit.ManicTime.Shared.TimeProviders;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public static class ExchangeCalendarImporter
{
    /// <summary>
    /// Callers supply factories for new groups and activities, so this class only fills them in. If
    /// the timeline has a password but no user name, control falls through to the access-token
    /// check.
    /// </summary>
    public static Activity[] GetEvents(
        ExchangeCalendarTimeline timeline,
        Func<Group> getNewGroup,
        Func<Activity> getNewActivity,
        DateTime from,
        DateTime to,
        Office365CalendarService? office365CalenderService,
        Func<string, string> decryptPassword,
        TimeSpan dayStartShift
    )
    {
        // Legacy auth
        if (
            timeline.Properties.TryGetValue(
                TimelineProperty.Password.ToString(),
                out var password
            )
        )
        {
            if (
                timeline.Properties.TryGetValue(
                    TimelineProperty.UserName.ToString(),
                    out var userName
                )
            )
            {
                // The fetch window is widened by a day on each side, so a range from day D to D+1
                // fetches D-1 to D+2. The conversion below drops items outside the real range.
                var calendarItems = ExchangeCalendarService.GetCalendarItems(
                    (string)userName,
                    decryptPassword((string)password),
                    from.AddDays(-1),
                    to.AddDays(1)
                );
                return ConvertToActivities(
                    getNewActivity,
                    getNewGroup,
                    calendarItems.ToArray(),
                    from,
                    to,
                    dayStartShift
                );
            }
        }

        // OAuth
        if (timeline.AccessToken is not null)
        {
            // Both asynchronous calls are waited on through Result, so this method blocks the
            // calling thread until the service answers.
            var allCalWithItems = office365CalenderService
                .GetSelectedCalendarsWithItems(from.AddDays(-1), to.AddDays(1), timeline)
                .ToArrayAsync()
                .Result;
            var timezoneSetting = office365CalenderService.GetTimezoneSetting(timeline).Result;
            // The last argument chooses the grouping: when the timeline has no selected calendars,
            // every calendar's items get groups with the same default name instead of groups named
            // after each calendar.
            return ConvertToActivities(
                getNewActivity,
                getNewGroup,
                allCalWithItems,
                from,
                to,
                dayStartShift,
                timezoneSetting,
                timeline.SelectedCalendars.IsNullOrEmpty()
            );
        }

        // Reached when the timeline has neither a password with a user name nor an access token.
        throw new Exception("Needs either legacy authentication or AccessToken");
    }

    /// <summary>
    /// OAuth overload. The mailbox time zone id is resolved with TimeZoneInfo and handed to
    /// CalendarItemService.GetTimes together with the range bounds after the day-start shift.
    /// </summary>
    private static Activity[] ConvertToActivities(
        Func<Activity> newActivity,
        Func<Group> newGroup,
        CalendarWithItems[] allCalWithItems,
        DateTime from,
        DateTime to,
        TimeSpan dayStartShift,
        Office365TimeZone? office365TimeZone,
        bool calendarsEmpty
    )
    {
        var timeZoneInfo = TimeZoneInfo.FindSystemTimeZoneById(office365TimeZone.TimeZone);

        var activities = new List<Activity>();

        for (var k = 0; k < allCalWithItems.Length; k++)
        {
            var caelendarWithItems = allCalWithItems[k];

            // A fresh group is created for every calendar. With calendars selected, each group is
            // named and coloured after its calendar; otherwise each iteration still creates a
            // group but fills it with the shared default name, source id and colour.
            var group = calendarsEmpty
                ? newGroup().AssignFromUsed()
                : newGroup().Assign(
                    caelendarWithItems.CalendarData.Name,
                    caelendarWithItems.CalendarData.Color
                );

            var calendarItems = caelendarWithItems.Items;

            for (var j = 0; j < calendarItems.Length; j++)
            {
                var calendarItem = calendarItems[j];

                // An all-day item is kept only if its start equals the range start after the
                // day-start shift. A multi-day event, or one from the extra fetched days,
                // therefore appears only when the requested range starts on its start day.
                if (calendarItem.IsAllDay)
                {
                    if (from.GetShiftedTime(dayStartShift) != calendarItem.Start.DateTime)
                    {
                        continue;
                    }
                }

                // GetTimes is called for all-day items too, but its result is used only for timed
                // ones.
                var times = CalendarItemService.GetTimes(
                    calendarItem,
                    timeZoneInfo,
                    from.GetShiftedTime(dayStartShift),
                    to.GetShiftedTime(dayStartShift)
                );

                // A null result drops a timed item. All-day items that reached this point ignore
                // the result.
                if (!calendarItem.IsAllDay)
                {
                    if (times is null)
                    {
                        continue;
                    }
                }

                var activity = newActivity();

                activity.SourceId = calendarItem.Id;

                // The name is the subject, then the location in square brackets if it is not
                // empty, then the categories in parentheses joined by a comma and a space. For
                // subject Standup, location Room 2 and categories A and B this gives "Standup
                // [Room 2] (A, B)".
                activity.DisplayName =
                    calendarItem.Subject
                    + (
                        !string.IsNullOrEmpty(calendarItem.Location?.DisplayName)
                            ? $" [{calendarItem.Location.DisplayName}]"
                            : ""
                    )
                    + (
                        calendarItem.Categories is not null
                        && calendarItem.Categories.Count > 0
                            ? $" ({string.Join(", ", calendarItem.Categories)})"
                            : ""
                    );

                activity.Group = group;

                if (calendarItem.IsAllDay)
                {
                    // All-day items cover the unshifted requested range and are marked inactive.
                    activity.StartTime = from;
                    activity.EndTime = to;
                    activity.IsActive = false;
                }
                else
                {
                    // times cannot be null here, because timed items with a null result were
                    // skipped above.
                    activity.StartTime = times!.StartTime;
                    activity.EndTime = times.EndTime;
                }

                var title = calendarItem.Subject;
                // The bare subject is passed as the title next to the composed display name to
                // build the tooltip and details text.
                activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(
                    title
                );
                activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(
                    title
                );

                activities.Add(activity);
            }
        }

        return activities.ToArray();
    }

    /// <summary>
    /// The display name doubles as the display key, and the colour comes from the RGB values in
    /// Constants.
    /// </summary>
    private static Group AssignFromUsed(this Group group)
    {
        group.DisplayName = Constants.ExchangeCalendarDefaultGroupDisplayName;
        group.DisplayKey = group.DisplayName;
        group.SourceId = Constants.ExchangeCalendarDefaultGroupDisplayName;
        group.Color = ColorHelper.RgbValuesToColor(
            Constants.GroupColorR,
            Constants.GroupColorG,
            Constants.GroupColorB
        );
        return group;
    }

    /// <summary>
    /// The calendar name is used as display name, display key and source id. A null calendar colour
    /// falls back to the default RGB colour; otherwise the colour string is converted by
    /// ColorHelper.ToRgb.
    /// </summary>
    private static Group Assign(this Group group, string calendarName, string? calendarColor)
    {
        group.DisplayName = calendarName;
        group.DisplayKey = group.DisplayName;
        group.Color =
            calendarColor != null
                ? ColorHelper.ToRgb(calendarColor)
                : ColorHelper.RgbValuesToColor(
                    Constants.GroupColorR,
                    Constants.GroupColorG,
                    Constants.GroupColorB
                );
        group.SourceId = calendarName;
        return group;
    }

    /// <summary>
    /// Legacy overload. All items share one default group, created once before the loop. Item times
    /// go through ToClockLocalTime before they are compared with the unshifted range.
    /// </summary>
    private static Activity[] ConvertToActivities(
        Func<Activity> newActivity,
        Func<Group> newGroup,
        CalendarItemType[] exchangeItems,
        DateTime from,
        DateTime to,
        TimeSpan dayStartShift
    )
    {
        var activities = new List<Activity>();
        var group = newGroup();
        group.Color = ColorHelper.RgbValuesToColor(
            Constants.GroupColorR,
            Constants.GroupColorG,
            Constants.GroupColorB
        );
        group.DisplayName = Constants.ExchangeCalendarDefaultGroupDisplayName;
        group.SourceId = Constants.ExchangeCalendarDefaultGroupDisplayName;
        group.DisplayKey = group.DisplayName;

        for (var j = 0; j < exchangeItems.Length; j++)
        {
            var exchangeItem = exchangeItems[j];

            if (exchangeItem.IsAllDayEvent)
            {
                // Same all-day rule as the OAuth path, comparing against the item start in
                // clock-local time.
                if (from.GetShiftedTime(dayStartShift) != exchangeItem.Start.ToClockLocalTime())
                {
                    continue;
                }
            }
            // Timed items of the widened fetch window that end at or before from, or start at or after
            // to, are dropped.
            else if (exchangeItem.End.ToClockLocalTime() <= from || exchangeItem.Start.ToClockLocalTime() >= to)
            {
                continue;
            }

            var activity = newActivity();

            activity.SourceId = exchangeItem.ItemId.Id;

            activity.DisplayName =
                exchangeItem.Subject
                + (
                    !string.IsNullOrEmpty(exchangeItem.Location)
                        ? $" [{exchangeItem.Location}]"
                        : ""
                )
                + (
                    exchangeItem.Categories is not null && exchangeItem.Categories.Length is not 0
                        ? $" ({string.Join(", ", exchangeItem.Categories)})"
                        : ""
                );

            activity.Group = group;

            if (exchangeItem.IsAllDayEvent)
            {
                activity.StartTime = from;
                activity.EndTime = to;
                activity.IsActive = false;
            }
            else
            {
                // Timed items are clipped to the range. An item running 23:00 to 01:00, requested
                // for a day starting at 00:00, becomes 00:00 to 01:00.
                activity.StartTime =
                    from > exchangeItem.Start.ToClockLocalTime()
                        ? from
                        : exchangeItem.Start.ToClockLocalTime();
                activity.EndTime =
                    to < exchangeItem.End.ToClockLocalTime() ? to : exchangeItem.End.ToClockLocalTime();
            }

            var title = exchangeItem.Subject;
            activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(title);
            activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(title);

            activities.Add(activity);
        }

        return activities.ToArray();
    }
}
