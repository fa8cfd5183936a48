// Host stand-in: plug-in loading as the host does it. Every IServiceConfigurator of the plug-in
// assemblies registers its services beside the host's own, then every [Plugin] class is created
// through the one service provider.
using System.IO;
using System.Reflection;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Shared.Utils;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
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
            var timelines = new TimelineRegistry();
            services.AddSingleton(timelines);
            services.AddSingleton<ITimelineTypeRegistry>(timelines);
            services.AddSingleton<ISourceTypeRegistry>(timelines);
            services.AddSingleton<ITimelineFactory>(timelines);
            services.AddSingleton<ITimelineEntityFactory>(timelines);
            services.AddSingleton<ITranslator, Translator>();
            services.AddSingleton<IPE, LogTracer>();
            services.AddSingleton<TimelinesMessageClient>();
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

        public GlobalAppSettings Settings => _provider.GetRequiredService<GlobalAppSettings>();

        public TimelineRegistry Timelines => _provider.GetRequiredService<TimelineRegistry>();

        /// <summary>
        /// A new timeline of the source type, made by the factory of the timeline type of that name,
        /// with its properties set by name: values are converted to the property's type (arrays
        /// comma-separated, other objects as JSON); a name that is no property goes into the
        /// Properties bag as text.
        /// </summary>
        public Timeline CreateTimeline(string sourceTypeName, IEnumerable<KeyValuePair<string, string>> properties)
        {
            var timeline = Timelines.Create(sourceTypeName, sourceTypeName);
            timeline.SourceTypeName = sourceTypeName;
            foreach (var (name, text) in properties)
            {
                if (timeline.GetType().GetProperty(name) is { CanWrite: true } property)
                    property.SetValue(timeline, ConvertText(text, property.PropertyType));
                else
                    timeline.Properties[name] = text;
            }
            return timeline;
        }

        private static object ConvertText(string text, Type type)
        {
            if (type == typeof(string))
                return text;
            if (type.IsArray)
            {
                var items = text.Split(',', StringSplitOptions.RemoveEmptyEntries);
                var array = Array.CreateInstance(type.GetElementType()!, items.Length);
                for (var i = 0; i < items.Length; i++)
                    array.SetValue(ConvertText(items[i], type.GetElementType()!), i);
                return array;
            }
            return text.StartsWith('[') || text.StartsWith('{')
                ? System.Text.Json.JsonSerializer.Deserialize(text, type)!
                : Convert.ChangeType(text, type, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>The day view load of one timeline by its source type's loader: its result, or the error that the loader reported.</summary>
        public (DayViewLoadResult? Result, Exception? Error) LoadDayView(Timeline timeline, DateTime from, DateTime to)
        {
            (DayViewLoadResult?, Exception?) outcome = (null, new TimeoutException("The day view loader did not answer."));
            using var done = new ManualResetEventSlim();
            Timelines.DayViewLoaders[timeline.SourceTypeName].BeginLoad(new Dictionary<Timeline, object> { [timeline] = null! }, from, to,
                (results, error) =>
                {
                    outcome = (results?.GetValueOrDefault(timeline), error);
                    done.Set();
                });
            done.Wait(TimeSpan.FromMinutes(1));
            return outcome;
        }

        /// <summary>The activities of one timeline over day numbers (DateOnly.DayNumber) from its source type's fetcher.</summary>
        public IEnumerable<Activity> FetchActivities(Timeline timeline, int startDay, int endDay) =>
            Timelines.ActivityFetchers[timeline.SourceTypeName].Enumerate(timeline, startDay, endDay, "", DefaultNodeBehavior.Include);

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
