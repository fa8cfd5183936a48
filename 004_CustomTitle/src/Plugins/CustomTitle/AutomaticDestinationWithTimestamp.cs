/*
 * Pairs an AutomaticDestination with a DateTime supplied by the caller; both are set once in the
 * constructor and are read-only afterwards.
 */
using System;
using JumpList.Automatic;

namespace Plugins.CustomTitle;

public class AutomaticDestinationWithTimestamp
{
	public AutomaticDestination AutomaticDestination { get; }

	public DateTime Timestamp { get; }

	public AutomaticDestinationWithTimestamp(AutomaticDestination automaticDestination, DateTime timestamp)
	{
		AutomaticDestination = automaticDestination;
		Timestamp = timestamp;
	}
}
