/*
 * Registers FileExplorerRetriever as the IDocumentRetreiver in the service container.
 */
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.FileExplorer;

public class FileExplorerPluginServiceConfigurator : IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services)
    {
        // Singleton: one instance is shared by every resolution.
        services.AddSingleton<IDocumentRetreiver, FileExplorerRetriever>();
    }
}
