using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>Loads the plug-ins as the example program does, with a data folder of its own.</summary>
public sealed class HostFixture : IDisposable
{
    public string DataDir { get; } = Directory.CreateTempSubdirectory("host-data").FullName;
    public PluginHost Host { get; }

    public HostFixture() : this(_ => { })
    {
    }

    private HostFixture(Action<string> prepareDataDir)
    {
        prepareDataDir(DataDir);
        Environment.SetEnvironmentVariable("HOST_DATA_DIR", DataDir);
        Host = PluginHost.LoadFrom(AppContext.BaseDirectory);
    }

    /// <summary>A host whose data folder is prepared before the plug-ins load.</summary>
    public static HostFixture Start(Action<string> prepareDataDir) => new(prepareDataDir);

    public DocumentInfo? Document(string process, int id, string title) =>
        Host.GetDocument(new ApplicationInfo { ProcessName = process, ProcessId = id, WindowTitle = title });

    /// <summary>Asks until an answer comes, for jobs that finish on another thread.</summary>
    public static T Eventually<T>(Func<T?> ask)
    {
        for (var i = 0; i < 100; i++)
        {
            if (ask() is { } answer)
                return answer;
            Thread.Sleep(50);
        }
        throw new TimeoutException();
    }

    public void Dispose()
    {
        Host.Dispose();
        Directory.Delete(DataDir, true);
    }
}
