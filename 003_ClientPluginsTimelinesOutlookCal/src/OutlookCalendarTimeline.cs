/*
 * Extends the base timeline with two settings stored in its Properties dictionary under the keys
 * from OutlookCalendarTimelineInfoKeys. When a getter finds no stored value, it writes a default
 * back before returning it.
 */
using System;
using System.Collections.Generic;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.OutlookCalendar;

public class OutlookCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Finkit.ManicTime.Plugins.Timelines.Timeline, string> getDefaultDisplayName) : Finkit.ManicTime.Plugins.Timelines.Timeline(timelineType, typeName, genericTypeName, getDefaultDisplayName)
{
    public List<OutlookCalendar> OutlookCalendars
    {
        get
        {
            var t = GetPropertyValueOrDefault<List<OutlookCalendar>>(OutlookCalendarTimelineInfoKeys.CalendarsKey);
            if (t == null)
            {
                // A missing list is replaced by an empty one, which is stored, so items added to
                // the returned list stay in the timeline's properties.
                t = OutlookCalendars = new List<OutlookCalendar>();
            }
            return t;
        }
        set => Properties[OutlookCalendarTimelineInfoKeys.CalendarsKey] = value;
    }

    public bool UseCategories
    {
        get
        {
            if (GetPropertyValueOrDefault<bool?>(OutlookCalendarTimelineInfoKeys.UseCategoriesKey) is { } t)
            {
                return t;
            }
            // When nothing is stored, the setting defaults to true and that value is saved.
            return UseCategories = true;
        }
        set => Properties[OutlookCalendarTimelineInfoKeys.UseCategoriesKey] = value;
    }
}
