// Host stand-in: helpers for colours, dates, day start shifts and activity texts.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class ThreadHelper
    {
        public static void QueueUserWorkItem(Action action) => ThreadPool.QueueUserWorkItem(_ => action());
    }

    public static class EnumerableHelper
    {
        public static bool IsNullOrEmpty<T>(this IEnumerable<T>? items) => items == null || !items.Any();

        public static void Each<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
                action(item);
        }
    }

    /// <summary>Colours as packed ints: RGB is 0xRRGGBB, ARGB 0xAARRGGBB.</summary>
    public static class ColorHelper
    {
        public static int RgbValuesToColor(int r, int g, int b) => (r << 16) | (g << 8) | b;

        /// <summary>"#RRGGBB" or "#AARRGGBB" as ARGB; without an alpha part the colour is opaque.</summary>
        public static int ToArgb(string color)
        {
            var hex = color.TrimStart('#');
            var value = int.Parse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return hex.Length <= 6 ? unchecked((int)0xFF000000) | value : value;
        }

        public static int ToRgb(string color) => ToArgb(color) & 0xFFFFFF;
    }

    public static class RandomColorGenerator
    {
        /// <summary>A colour picked from the key: the same key always gives the same colour.</summary>
        public static int GetRandomColor(string key)
        {
            var hash = MD5.HashData(Encoding.UTF8.GetBytes(key));
            return ColorHelper.RgbValuesToColor(hash[0], hash[1], hash[2]);
        }
    }

    public static class DateTimeHelper
    {
        /// <summary>The day of a time that carries no day start shift.</summary>
        public static DateTime FromUnshiftedDateTime(DateTime time) => time.Date;
    }

    public static class SharedDateTimeHelper
    {
        public static string FormatIso8601(DateTimeOffset time) => time.ToString("o", CultureInfo.InvariantCulture);
    }
}

namespace Finkit.ManicTime.Shared.DayStartShifting
{
    /// <summary>Days as day numbers (DateOnly.DayNumber) whose start is moved by the day start shift.</summary>
    public static class WindowsDayStartShiftHelper
    {
        public static DateTime AsStartDateTime(this int day, TimeSpan dayStartShift) =>
            DateOnly.FromDayNumber(day).ToDateTime(TimeOnly.MinValue) + dayStartShift;

        public static DateTime AsEndDateTime(this int day, TimeSpan dayStartShift) =>
            AsStartDateTime(day + 1, dayStartShift);

        /// <summary>The day that a time belongs to when days start at the shift.</summary>
        public static DateTime AsStartDate(this DateTime time, TimeSpan dayStartShift) => (time - dayStartShift).Date;

        /// <summary>A time on the shifted day scale taken back to the clock: 06:00 with a six-hour shift is 00:00.</summary>
        public static DateTime GetShiftedTime(this DateTime time, TimeSpan dayStartShift) => time - dayStartShift;
    }
}

namespace Finkit.ManicTime.Shared.Reporting.ActivityReport
{
    public static class ActivityReportActivityDisplayExtensions
    {
        public static string GetPluginTooltipDescription(this string displayName, string? description) =>
            WithDescription(displayName, description);

        public static string GetPluginDetailsDescription(this string displayName, string? description) =>
            WithDescription(displayName, description);

        /// <summary>The name, and the description on a line of its own when it adds something.</summary>
        private static string WithDescription(string displayName, string? description) =>
            string.IsNullOrEmpty(description) || description == displayName
                ? displayName
                : displayName + Environment.NewLine + description;
    }
}
