// Host stand-in: shared helpers of the host that the plug-ins call.
using System.IO;

namespace Finkit.ManicTime.Shared
{
    /// <summary>
    /// A bounded cache: at most <c>capacity</c> entries (the least recently used goes first), and an
    /// entry older than <c>expiry</c> is gone. Its callers pass no comparer, removal action, clock or
    /// sliding expiration.
    /// </summary>
    public class LruCache<TKey, TValue>
    {
        private readonly int? _capacity;
        private readonly TimeSpan? _expiry;
        private readonly Dictionary<TKey, (TValue Value, DateTime Added, long Used)> _items = new();
        private long _uses;

        public LruCache(int? capacity = null, TimeSpan? expiry = null, IEqualityComparer<TKey>? comparer = null,
            Action<TKey, TValue>? onRemoved = null, Func<DateTime>? now = null, bool slidingExpiration = false)
        {
            _capacity = capacity;
            _expiry = expiry;
        }

        public TValue this[TKey key]
        {
            set
            {
                lock (_items)
                {
                    _items[key] = (value, DateTime.UtcNow, ++_uses);
                    if (_capacity is { } capacity && _items.Count > capacity)
                        _items.Remove(_items.MinBy(i => i.Value.Used).Key);
                }
            }
        }

        public TValue? GetValueOrDefault(TKey key)
        {
            if (key is null)
                return default;
            lock (_items)
            {
                if (!_items.TryGetValue(key, out var item))
                    return default;
                if (_expiry is { } expiry && DateTime.UtcNow - item.Added > expiry)
                {
                    _items.Remove(key);
                    return default;
                }
                _items[key] = (item.Value, item.Added, ++_uses);
                return item.Value;
            }
        }
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class UriParserHelper
    {
        /// <summary>An absolute URI, or a file path as a file URI; null for anything else.</summary>
        public static Uri? TryParse(string? text) =>
            Uri.TryCreate(text, UriKind.Absolute, out var uri) ? uri : null;
    }
}

namespace Finkit.ManicTime.Shared.Logging
{
    /// <summary>The host's log: written to standard error.</summary>
    public static class ApplicationLog
    {
        public static void WriteError(Exception exception) =>
            Console.Error.WriteLine($"[error] {exception.GetType().Name}: {exception.Message}");

        public static void WriteInfo(string message, params object[] args) =>
            Console.Error.WriteLine("[info] " + message + (args.Length > 0 ? " " + string.Join(", ", args) : ""));
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class IOHelper
    {
        /// <summary>Runs a file action, trying again up to five times while the file is in use (an IOException).</summary>
        public static void PerformIOActionWithRetry(Action action)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (IOException) when (attempt < 5)
                {
                    Thread.Sleep(100);
                }
            }
        }
    }
}

namespace Finkit.ManicTime.Shared.TimeProviders
{
    public interface ITimeProvider
    {
        DateTime Now();
        DateTime DateTimeToday();
    }

    /// <summary>The host's clock: the machine's local time.</summary>
    public static class Clock
    {
        public static ITimeProvider System { get; } = new LocalTimeProvider();

        public static DateTime Now() => System.Now();

        /// <summary>A time taken as UTC (unless it is marked local) in the clock's local time.</summary>
        public static DateTime ToClockLocalTime(this DateTime time) =>
            time.Kind == DateTimeKind.Local ? time : DateTime.SpecifyKind(time, DateTimeKind.Utc).ToLocalTime();

        private sealed class LocalTimeProvider : ITimeProvider
        {
            public DateTime Now() => DateTime.Now;
            public DateTime DateTimeToday() => DateTime.Today;
        }
    }
}
