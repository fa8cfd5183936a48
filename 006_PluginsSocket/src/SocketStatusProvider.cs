/*
 * Derives a window's status from the cached browser report: Private when it says private, Tracked
 * when it says not private, and null when there is no report or no flag.
 */
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.Socket
{
	[ApplicationStatusProvider(ApplicationStatusPriority = ApplicationStatusPriority.Normal)]
	public class SocketStatusProvider : IApplicationStatusProvider
	{
		public ApplicationStatus? GetApplicationStatus(ActiveProcess process, nint windowHandle)
		{
			var isPrivate =
				DocumentSocketServer.IsPrivate(process.ProcessName, process.ProcessId);

			if (isPrivate != null)
			{
				return isPrivate == true
					? ApplicationStatus.Private
					: ApplicationStatus.Tracked;
			}

			return null;
		}
	}
}
