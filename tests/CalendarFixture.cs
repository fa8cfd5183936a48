using System.Net;
using System.Net.Sockets;
using CalendarApi;
using Finkit.ManicTime.Plugins.Activities;

namespace Tests;

/// <summary>The stand-in calendar API server on 127.0.0.1 with tests/calendars.json, and the host pointed at it.</summary>
public sealed class CalendarFixture : IDisposable
{
    private readonly CalendarApiServer _server;

    public HostFixture Host { get; }

    public CalendarFixture()
    {
        // Port 0 makes the system pick a free port, which is released at once for the server to
        // bind.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _server = CalendarApiServer.Start(Path.Combine(AppContext.BaseDirectory, "calendars.json"), port);
        Environment.SetEnvironmentVariable("GRAPH_API_URL", _server.BaseAddress + "v1.0");
        Environment.SetEnvironmentVariable("GOOGLE_CALENDAR_API_URL", _server.BaseAddress + "calendar/v3/");
        Environment.SetEnvironmentVariable("EWS_CALENDAR_FILE", Path.Combine(AppContext.BaseDirectory, "ews-calendar.json"));
        Host = new HostFixture();
    }

    /// <summary>The activities of a day view load, as "group|name|start-end|active", or the error's message.</summary>
    public string[] Load(string sourceType, DateTime from, DateTime to, params string[] properties)
    {
        var (result, error) = Host.Host.LoadDayView(Host.Host.CreateTimeline(sourceType, Properties(properties)), from, to);
        return error != null ? [error.Message] : Lines(result!.Activities);
    }

    public string[] List(string sourceType, DateOnly from, DateOnly to, params string[] properties) =>
        Lines(Host.Host.FetchActivities(Host.Host.CreateTimeline(sourceType, Properties(properties)), from.DayNumber, to.DayNumber));

    /// <summary>
    /// Only the first '=' splits, so "q=a=b" gives key "q" and value "a=b"; an item without '='
    /// throws IndexOutOfRangeException.
    /// </summary>
    private static IEnumerable<KeyValuePair<string, string>> Properties(string[] properties) =>
        properties.Select(p => p.Split('=', 2)).Select(p => KeyValuePair.Create(p[0], p[1]));

    /// <summary>
    /// An active activity Standup in group Work from the 9th, 09:30 to 10:00, reads
    /// "Work|Standup|09 09:30-09 10:00|True".
    /// </summary>
    private static string[] Lines(IEnumerable<Activity> activities) =>
        activities.Select(a => $"{a.Group?.DisplayName}|{a.DisplayName}|{a.StartTime:dd HH:mm}-{a.EndTime:dd HH:mm}|{a.IsActive}").ToArray();

    public void Dispose()
    {
        // The host is disposed before the server it points at.
        Host.Dispose();
        _server.Dispose();
    }
}
