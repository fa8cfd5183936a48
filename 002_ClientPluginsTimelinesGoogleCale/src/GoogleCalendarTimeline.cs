using System;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    using Finkit.ManicTime.Plugins.Timelines;

    /// <summary> ManicTime timeline for Google Calendar. </summary>
    public class GoogleCalendarTimeline : Timeline
    {
        /// <summary> Gets or sets the color of the group. </summary>
        public int GroupColor
        {
            // Getter and setter must use the same key constant, or writes and reads would hit
            // different entries.
            get { return this.GetPropertyValueOrDefault<int>(Keys.GroupColor); }
            set { this.Properties[Keys.GroupColor] = value; }
        }

        /// <summary> Gets or sets the key under which the timeline's sign-in token is stored. </summary>
        public string TimelineKey
        {
            get { return this.GetPropertyValueOrDefault<string>(Keys.TimelineKey); }
            set { this.Properties[Keys.TimelineKey] = value; }
        }

        /// <summary>
        /// Calendars to show on this timeline, stored in the same property bag as the other
        /// settings.
        /// </summary>
        public string[] CalendarsToShow
        {
            get
            {
                return this.GetPropertyValueOrDefault<string[]>(Keys.CalendarsToShow);
            }

            set { this.Properties[Keys.CalendarsToShow] = value; }
        }
    
        /// <summary> Property keys under which the timeline stores its settings. </summary>
        public static class Keys
        {
            /// <summary>
            /// These strings are the lookup keys for stored settings; renaming one means values
            /// saved under the old string are no longer read.
            /// </summary>
            public const string GroupColor = "GoogleCalendar.GroupColor";
            public const string CalendarsToShow = "GoogleCalendar.CalendarsToShow";
            public const string TimelineKey = "GoogleCalendar.TimelineKey";
        }

        /// <summary> Initializes a new instance of the <see cref="GoogleCalendarTimeline" /> class. </summary>
        /// <param name="timelineType">Type of the timeline.</param>
        /// <param name="typeName">Name of the type.</param>
        /// <param name="genericTypeName">Name of the generic type.</param>
        public GoogleCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
            : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {
        }
    }
}
