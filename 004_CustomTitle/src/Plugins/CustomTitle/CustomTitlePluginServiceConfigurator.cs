/*
 * Registers the plugin's services for dependency injection: a single jump-list retriever, and a
 * custom-title retriever built from the plugin's assembly and content directories that holds that
 * jump-list retriever.
 */
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.CustomTitle;

public class CustomTitlePluginServiceConfigurator : IServiceConfigurator
{
    private readonly PluginContext _pluginContext;

    public CustomTitlePluginServiceConfigurator(PluginContext pluginContext)
    {
        _pluginContext = pluginContext;
    }

    public void ConfigureServices(IServiceCollection services)
    {
        var jumpListRecentFileRetriever = new JumpListRecentFileRetriever();
        CustomTitleRetreiver customTitleRetreiver = new CustomTitleRetreiver(_pluginContext.AssemblyDir,
            _pluginContext.ContentDir, jumpListRecentFileRetriever);

        services.AddSingleton(jumpListRecentFileRetriever);
        services.AddSingleton(customTitleRetreiver);
        // The same custom-title instance is also exposed as IDocumentRetreiver, so both
        // registrations resolve to one shared object.
        services.AddSingleton<IDocumentRetreiver>(customTitleRetreiver);
    }
}
