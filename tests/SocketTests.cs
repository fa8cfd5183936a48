/*
 * Tests for the socket plug-in. JSON messages sent over a WebSocket to the host become documents
 * and window statuses, which are read back through the shared HostFixture. All tests use one
 * connection, and the tests poll because the host handles messages on another thread. Documents
 * are found by process name, or by process id when the message gives one.
 */
using System.Net.WebSockets;
using System.Text;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Xunit;

namespace Tests;

public class SocketTests(HostFixture fixture) : IClassFixture<HostFixture>
{
    // One connection that stays open, as a browser keeps it: messages still queued when a
    // connection closes may be dropped.
    private static readonly Lazy<ClientWebSocket> Socket = new(() =>
    {
        var socket = new ClientWebSocket();
        socket.ConnectAsync(new Uri("ws://127.0.0.1:8080/"), CancellationToken.None).Wait();
        // websocket-sharp's WebSocket.open() hands a message that comes in while the server still runs the
        // connection's open event to Delegate.BeginInvoke, which .NET does not support: the connection is
        // closed and the message lost. So the first message waits until the server has opened it.
        Thread.Sleep(500);
        return socket;
    });

    private static void Send(string json) =>
        Socket.Value.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, CancellationToken.None).Wait();

    private DocumentInfo SendAndAsk(string json, string process, int id)
    {
        Send(json);
        // The title "x" is arbitrary; polls until a document appears for that process and throws a
        // timeout after about five seconds.
        return HostFixture.Eventually(() => fixture.Document(process, id, "x"));
    }

    [Fact]
    public void BrowserMessageBecomesTheBrowsersDocument()
    {
        var document = SendAndAsk("""{"ProcessName":"chrome","title":"Docs","url":"https://example.org/a/b"}""", "chrome", 0);

        // The URL's host gives the group, the full URL gives the name, the type is "url" and the
        // title comes from the message.
        Assert.Equal(("example.org", "https://example.org/a/b", "url", "Docs"),
            (document.DocumentGroupName, document.DocumentName, document.DocumentType, document.Title));
        // Another browser process name with the same id is expected to get the same document.
        Assert.Equal("https://example.org/a/b", fixture.Document("MSEDGE", 0, "x")?.DocumentName);
        Assert.Contains(fixture.Host.DocumentRetrievers, r => r is Plugins.Socket.SocketDocumentRetreiver);
    }

    [Fact]
    public void DocumentTypesGiveTheirGroups()
    {
        // For "program", the group is the file name; another process id gets no document.
        Assert.Equal("tool", SendAndAsk("""{"ProcessId":4242,"documentType":"program","document":"/usr/bin/tool"}""", "other", 4242).DocumentGroupName);
        Assert.Null(fixture.Document("other", 1, "x"));

        var path = SendAndAsk("""{"ProcessId":4343,"documentType":"path","document":"/home/u/a.txt"}""", "other", 4343);
        // A path becomes a file URI, used for both the name and the group.
        Assert.Equal(("file:///home/u/a.txt", "file:///home/u/a.txt"), (path.DocumentName, path.DocumentGroupName));

        var named = SendAndAsk("""{"ProcessId":4444,"documentType":"note","document":"d","documentName":"N","documentGroup":"G"}""", "other", 4444);
        // Explicit documentName and documentGroup take over, and the type is the message's
        // documentType.
        Assert.Equal(("N", "G", "note"), (named.DocumentName, named.DocumentGroupName, named.DocumentType));
    }

    [Fact]
    public void PrivateWindowStatusFollowsTheMessage()
    {
        // A private firefox message is expected to mark floorp with id 0 as private as well.
        SendAndAsk("""{"ProcessName":"firefox","isPrivate":true,"url":"https://example.org/"}""", "floorp", 0);
        var process = new ActiveProcess { ProcessName = "floorp", ProcessId = 0 };
        Assert.Equal(ApplicationStatus.Private, fixture.Host.GetStatus(process, 0));

        SendAndAsk("""{"ProcessName":"firefox","isPrivate":false,"url":"https://example.org/"}""", "firefox", 0);
        // Polled, because the status changes only after the second message is handled.
        Assert.Equal(ApplicationStatus.Tracked, HostFixture.Eventually<ApplicationStatus?>(
            () => fixture.Host.GetStatus(process, 0) == ApplicationStatus.Tracked ? ApplicationStatus.Tracked : null));
        // A process that no message named has no status.
        Assert.Null(fixture.Host.GetStatus(new ActiveProcess { ProcessName = "notepad", ProcessId = 5 }, 0));
    }
}
