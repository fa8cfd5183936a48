/*
 * Checks that the Visio and File Explorer retrievers each reach the COM step, which fails with no
 * program running, only for a window of their own process.
 */
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Plugins.FileExplorer;
using Plugins.Visio;
using Xunit;

namespace Tests;

public class ComRetrieverTests(HostFixture fixture) : IClassFixture<HostFixture>
{
    [Theory]
    [InlineData(typeof(VisioRetriever), "VISIO")]
    [InlineData(typeof(FileExplorerRetriever), "Explorer")]
    public void RetrieverReachesComForItsOwnProcessOnly(Type retrieverType, string process)
    {
        var retriever = fixture.Host.DocumentRetrievers.Single(r => r.GetType() == retrieverType);

        // No program runs here: the COM step fails, and the host passes over the failure.
        Assert.ThrowsAny<Exception>(() => retriever.GetDocument(new ApplicationInfo { ProcessName = process, ProcessId = 1, WindowTitle = "x" }));
        Assert.Null(fixture.Document(process, 1, "x"));
        // A window of another process must give null rather than an exception.
        Assert.Null(retriever.GetDocument(new ApplicationInfo { ProcessName = "notepad", ProcessId = 1, WindowTitle = "x" }));
    }
}
