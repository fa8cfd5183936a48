/*
 * Property keys under which an Outlook calendar timeline stores its calendar list and its category
 * setting.
 */
namespace ClientPlugins.Timelines.OutlookCalendar;
public static class OutlookCalendarTimelineInfoKeys
{
    public const string CalendarsKey = "OutlookCalendar.Calendars";
    public const string UseCategoriesKey = "OutlookCalendar.UseCategories";
}
