/*
 * Gives a plugin Timeline typed access to its Properties store, keeping colour, access token,
 * serialized token cache, expiry, calendar id and selected calendars. Each getter reads through
 * GetPropertyValueOrDefault and each setter writes base.Properties under the same looked-up key,
 * so a value set here reads back through the matching getter. The type adds no other logic.
 */
using Finkit.ManicTime.Plugins.Timelines;
using System;
using System.Collections.Concurrent;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarTimeline : Timeline
    {
        public int Color
        {
            get => GetPropertyValueOrDefault<int>(Strings.GetString(17124));
            set => base.Properties[Strings.GetString(17124)] = value;
        }

        public string AccessToken
        {
            get => GetPropertyValueOrDefault<string>(Strings.GetString(16673));
            set => base.Properties[Strings.GetString(16673)] = value;
        }

        /// <summary>
        /// Kept as an int array, while Office365Authentication handles its cache as bytes.
        /// </summary>
        public int[] SerializedTokenCache
        {
            get => GetPropertyValueOrDefault<int[]>(Strings.GetString(18079));
            set => base.Properties[Strings.GetString(18079)] = value;
        }

        /// <summary>
        /// Stored as a string, not a DateTime, so callers parse and format it themselves.
        /// </summary>
        public string ValidUntilUtc
        {
            get => GetPropertyValueOrDefault<string>(Strings.GetString(18148));
            set => base.Properties[Strings.GetString(18148)] = value;
        }

        public string SerializedTokenCacheFormat
        {
            get => GetPropertyValueOrDefault<string>(Strings.GetString(17971));
            set => base.Properties[Strings.GetString(17971)] = value;
        }

        public string ExchangeCalendarId
        {
            get => GetPropertyValueOrDefault<string>(Strings.GetString(18027));
            set => base.Properties[Strings.GetString(18027)] = value;
        }

        public string[] SelectedCalendars
        {
            get => GetPropertyValueOrDefault<string[]>(Strings.GetString(18363));
            set => base.Properties[Strings.GetString(18363)] = value;
        }

        /// <summary>
        /// All four arguments go to the base Timeline unchanged.
        /// </summary>
        public ExchangeCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
            : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {
        }
    }
}
