// Host stand-in: the host's settings, read as snapshots, with change notification.
using System.IO;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Time;

namespace Finkit.ManicTime.Shared.AppSettings
{
    public interface IGlobalAppSettingsSnapshot
    {
        /// <summary>The setting converted to <typeparamref name="T"/>; default when it is not set.</summary>
        T Get<T>(string key);

        /// <summary>The host's data folder: HOST_DATA_DIR, else a folder under the user's local data.</summary>
        string DataDir();

        /// <summary>How far the day start moves from midnight: the setting DayStartShift, as hh:mm.</summary>
        DayStartShift GetDayStartShift();
    }

    public class GlobalAppSettings
    {
        public const string DayStartShiftKey = "DayStartShift";
        private readonly Dictionary<string, string?> _values = new();
        private readonly List<Action<IGlobalAppSettingsSnapshot>> _subscribers = new();

        /// <summary>The current settings; its callers pass no changes and not defaults only.</summary>
        public IGlobalAppSettingsSnapshot GetSnapshot(IReadOnlyDictionary<string, string?>? changes = null, bool defaultsOnly = false)
        {
            lock (_values)
                return new Snapshot(new Dictionary<string, string?>(_values));
        }

        /// <summary>Changes a setting and hands the new snapshot to every subscriber.</summary>
        public void Set(string key, string? value)
        {
            Action<IGlobalAppSettingsSnapshot>[] subscribers;
            lock (_values)
            {
                _values[key] = value;
                subscribers = _subscribers.ToArray();
            }
            var snapshot = GetSnapshot();
            foreach (var subscriber in subscribers)
            {
                try
                {
                    subscriber(snapshot);
                }
                catch (Exception ex)
                {
                    ApplicationLog.WriteError(ex);
                }
            }
        }

        /// <summary>Subscribes to changes; a failing subscriber is logged, not thrown. Dispose to unsubscribe.</summary>
        public IDisposable SafeSubscribe(Action<IGlobalAppSettingsSnapshot> onChanged)
        {
            lock (_values)
                _subscribers.Add(onChanged);
            return new Subscription(() =>
            {
                lock (_values)
                    _subscribers.Remove(onChanged);
            });
        }

        private sealed class Subscription(Action unsubscribe) : IDisposable
        {
            public void Dispose() => unsubscribe();
        }

        private sealed class Snapshot(Dictionary<string, string?> values) : IGlobalAppSettingsSnapshot
        {
            public T Get<T>(string key)
            {
                if (!values.TryGetValue(key, out var text) || text is null)
                    return default!;
                var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
                return (T)(type == typeof(TimeSpan)
                    ? TimeSpan.Parse(text, System.Globalization.CultureInfo.InvariantCulture)
                    : Convert.ChangeType(text, type, System.Globalization.CultureInfo.InvariantCulture));
            }

            public string DataDir() =>
                Environment.GetEnvironmentVariable("HOST_DATA_DIR") is { Length: > 0 } dir
                    ? dir
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TimeTrackingHost");

            public DayStartShift GetDayStartShift() => new(Get<TimeSpan?>(DayStartShiftKey) ?? TimeSpan.Zero);
        }
    }
}

namespace Finkit.ManicTime.Shared.Time
{
    /// <summary>The time of day at which the host's day begins.</summary>
    public readonly record struct DayStartShift(TimeSpan Shift)
    {
        public static implicit operator TimeSpan(DayStartShift shift) => shift.Shift;
    }
}
