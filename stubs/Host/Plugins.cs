// Host stand-in: plug-in loading as the host does it. Every IServiceConfigurator of the plug-in
// assemblies registers its services beside the host's own, then every [Plugin] class is created
// through the one service provider.
using System.IO;
using System.Reflection;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Plugins;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Finkit.ManicTime.Shared.Plugins
{
    /// <summary>Marks a plug-in's start class; the host creates it once through its service provider.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
    }
}

namespace Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager
{
    /// <summary>Identifies the plug-in that registers a type.</summary>
    public record PluginSpec(string Name);

    /// <summary>
    /// Where a plug-in lives: AssemblyDir is its assembly's folder, ContentDir its own folder under
    /// the host's data folder (Plugins/&lt;assembly name&gt;).
    /// </summary>
    public class PluginContext(PluginSpec spec, string assemblyDir, string contentDir)
    {
        public PluginSpec Spec { get; } = spec;
        public string AssemblyDir { get; } = assemblyDir;
        public string ContentDir { get; } = contentDir;
    }

    public sealed class PluginHost : IDisposable
    {
        private readonly ServiceProvider _provider;
        private readonly List<object> _plugins = new();

        /// <summary>Loads every plug-in assembly (Plugins.*.dll, ClientPlugins.*.dll) in <paramref name="folder"/>.</summary>
        public static PluginHost LoadFrom(string folder) =>
            new(new[] { "Plugins.*.dll", "ClientPlugins.*.dll" }
                .SelectMany(pattern => Directory.GetFiles(folder, pattern))
                .Order(StringComparer.Ordinal)
                .Select(Assembly.LoadFrom));

        public PluginHost(IEnumerable<Assembly> assemblies)
        {
            var settings = new GlobalAppSettings();
            var services = new ServiceCollection();
            services.AddSingleton(settings);
            var plugins = new List<(Type Type, PluginContext Context)>();
            foreach (var assembly in assemblies)
            {
                var name = assembly.GetName().Name!;
                var context = new PluginContext(new PluginSpec(name), Path.GetDirectoryName(assembly.Location)!,
                    Path.Combine(settings.GetSnapshot().DataDir(), "Plugins", name));
                foreach (var type in LoadableTypes(assembly).Where(t => t.IsClass && !t.IsAbstract))
                {
                    if (typeof(IServiceConfigurator).IsAssignableFrom(type))
                    {
                        var configurator = TakesContext(type)
                            ? Activator.CreateInstance(type, context)
                            : Activator.CreateInstance(type);
                        ((IServiceConfigurator)configurator!).ConfigureServices(services);
                    }
                    if (type.GetCustomAttribute<PluginAttribute>() != null)
                        plugins.Add((type, context));
                }
            }
            _provider = services.BuildServiceProvider();
            foreach (var (type, context) in plugins)
                _plugins.Add(TakesContext(type)
                    ? ActivatorUtilities.CreateInstance(_provider, type, context)
                    : ActivatorUtilities.CreateInstance(_provider, type));
        }

        public IServiceProvider Services => _provider;

        public GlobalAppSettings Settings => _provider.GetRequiredService<GlobalAppSettings>();

        /// <summary>The registered document retrievers in the order the tracker asks them.</summary>
        public IEnumerable<IDocumentRetreiver> DocumentRetrievers =>
            _provider.GetServices<IDocumentRetreiver>()
                .OrderBy(r => r.GetType().GetCustomAttribute<DocumentRetreiverAttribute>()?.CallOrder ?? 0);

        public IEnumerable<IApplicationStatusProvider> StatusProviders =>
            _provider.GetServices<IApplicationStatusProvider>()
                .OrderByDescending(p => p.GetType().GetCustomAttribute<ApplicationStatusProviderAttribute>()?.ApplicationStatusPriority);

        /// <summary>The first document that a retriever gives, as the tracker asks them; a failing retriever is logged and passed over.</summary>
        public DocumentInfo? GetDocument(ApplicationInfo application) =>
            FirstAnswer(DocumentRetrievers, r => r.GetDocument(application));

        public ApplicationStatus? GetStatus(ActiveProcess process, nint windowHandle) =>
            FirstAnswer(StatusProviders, p => p.GetApplicationStatus(process, windowHandle));

        private static TResult? FirstAnswer<TSource, TResult>(IEnumerable<TSource> sources, Func<TSource, TResult?> ask)
        {
            foreach (var source in sources)
            {
                try
                {
                    if (ask(source) is { } answer)
                        return answer;
                }
                catch (Exception ex)
                {
                    ApplicationLog.WriteError(ex);
                }
            }
            return default;
        }

        private static bool TakesContext(Type type) =>
            type.GetConstructors().Any(c => c.GetParameters().Any(p => p.ParameterType == typeof(PluginContext)));

        /// <summary>The types of an assembly that load here; the WPF views don't.</summary>
        private static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                return ex.Types.OfType<Type>();
            }
        }

        public void Dispose()
        {
            foreach (var plugin in _plugins.OfType<IDisposable>())
                plugin.Dispose();
            _provider.Dispose();
        }
    }
}
