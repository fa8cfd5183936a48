// Host stand-in: host services that the calendar plug-ins take.
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Logging;

namespace Finkit.ManicTime.Common.Servers.Repositories
{
    /// <summary>The host's tracing service: traces go to the log.</summary>
    public interface IPE
    {
        void Trace(string format, params object[] args);
        void Exception(Exception exception);
    }

    public class LogTracer : IPE
    {
        public void Trace(string format, params object[] args) => ApplicationLog.WriteInfo(string.Format(format, args));
        public void Exception(Exception exception) => ApplicationLog.WriteError(exception);
    }
}

namespace Finkit.ManicTime.Client.Timelines.Messaging
{
    /// <summary>Saves timelines in the host's store, here one in memory.</summary>
    public class TimelinesMessageClient
    {
        private long _lastTimestamp;

        /// <summary>Returns the timeline with a new timestamp.</summary>
        public Task<Timeline> SaveTimeline(Timeline timeline, CancellationToken cancellationToken)
        {
            timeline.Timestamp = Interlocked.Increment(ref _lastTimestamp);
            return Task.FromResult(timeline);
        }
    }
}

namespace Finkit.ManicTime.Client.DataAccess
{
    /// <summary>Keys of timeline properties that the host knows.</summary>
    public enum TimelineProperty
    {
        UserName,
        Password
    }
}

namespace Finkit.ManicTime.Client.Main.Logic
{
    public static class ClientColorHelper
    {
        public static System.Drawing.Color FromArgb(int argb) => System.Drawing.Color.FromArgb(argb);
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class CryptoHelper
    {
        /// <summary>The host's decryption of a stored password; the stand-in stores passwords as they are.</summary>
        public static string DecryptPassword(string storedPassword) => storedPassword;
    }
}
