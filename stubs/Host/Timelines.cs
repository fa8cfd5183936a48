// Host stand-in: timelines, their entities, and the registries through which the calendar
// plug-ins register timeline types, source types, day view loaders and activity fetchers.
using System.Collections.Concurrent;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace Finkit.ManicTime.Plugins.Timelines
{
    public class TimelineType(PluginSpec spec, string typeName, Func<string> getDefaultDisplayName)
    {
        public PluginSpec Spec { get; } = spec;
        public string TypeName { get; } = typeName;

        public string GetDefaultDisplayName() => getDefaultDisplayName();

        public TimelineType WithAllowMultipleInstances() => this;
    }

    /// <summary>A timeline: its settings live in the Properties bag.</summary>
    public class Timeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
    {
        public TimelineType TimelineType { get; } = timelineType;
        public ConcurrentDictionary<string, object> Properties { get; } = new();
        public string DisplayName { get; set; } = "";
        public string SourceTypeName { get; set; } = "";
        public string SourceAddress { get; set; } = "";
        public TimeSpan UpdateInterval { get; set; }
        public long Timestamp { get; set; }

        public string GetDefaultDisplayName() => getDefaultDisplayName(this);

        public T GetPropertyValueOrDefault<T>(string key) =>
            Properties.TryGetValue(key, out var value) && value is T typed ? typed : default!;
    }
}

namespace Finkit.ManicTime.Plugins
{
    public class SourceType(string name, Func<string> getDisplayName, bool forceDayViewUpdate = false)
    {
        public string Name { get; } = name;

        public string GetDisplayName() => getDisplayName();

        public SourceType WithHelpTopic(string helpTopic) => this;

        public SourceType WithIcon32Path(string path) => this;

        public SourceType WithGetDescription(Func<string> getDescription) => this;
    }

    public interface ISourceTypeRegistry
    {
        void RegisterSourceType(SourceType sourceType);
        void RegisterDayViewLoader(string sourceTypeName, IDayViewLoader loader);
        void RegisterActivityFetcher(string sourceTypeName, IActivityFetcher fetcher);
        void RegisterAddTimelineViewModelFactory(string sourceTypeName, Func<WizardModel<TimelineEditorWizardState>> createViewModel);
    }

    /// <summary>Makes a timeline's entities: its type's registered factory where it makes a <typeparamref name="T"/>, else a plain one.</summary>
    public interface ITimelineEntityFactory
    {
        T Create<T>(Timeline timeline) where T : TimelineEntity, new();
    }

    public abstract class TimelineEntity
    {
        public string? SourceId { get; set; }
        public string? DisplayName { get; set; }
    }
}

namespace Finkit.ManicTime.Plugins.Groups
{
    public class Group : Finkit.ManicTime.Plugins.TimelineEntity
    {
        public string? DisplayKey { get; set; }
        public int Color { get; set; }
    }
}

namespace Finkit.ManicTime.Plugins.Activities
{
    public class Activity : Finkit.ManicTime.Plugins.TimelineEntity
    {
        public Group? Group { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public bool IsActive { get; set; } = true;
        public string? TooltipDescription { get; set; }
        public string? DetailsDescription { get; set; }
    }

    /// <summary>An activity that belongs to one group.</summary>
    public class SingleGroupActivity : Activity
    {
    }
}

namespace Finkit.ManicTime.Plugins.Folders
{
    public class Folder : Finkit.ManicTime.Plugins.TimelineEntity
    {
    }
}

namespace Finkit.ManicTime.Client.Views.DayView
{
    public class DayViewLoadResult(Activity[] activities, Folder[] folders, object? timestamp = null)
    {
        public Activity[] Activities { get; } = activities;
    }

    /// <summary>Loads the day view's activities of timelines; each timeline's result or failure comes through onLoadComplete.</summary>
    public interface IDayViewLoader
    {
        void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete);
    }
}

namespace Finkit.ManicTime.Shared.ManicTimeGrammar
{
    public enum DefaultNodeBehavior
    {
        Include,
        Exclude
    }
}

namespace Finkit.ManicTime.Client.Plugins
{
    /// <summary>Lists a timeline's activities over a range of day numbers (DateOnly.DayNumber).</summary>
    public interface IActivityFetcher
    {
        IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior);
    }
}

namespace Finkit.ManicTime.Client.ActivityTimelines
{
    public interface ITimelineTypeRegistry
    {
        void RegisterTimeline(TimelineType timelineType);
        void RegisterTimelineFactory(string timelineTypeName, Func<Timeline> createTimeline);
        void RegisterTimelineEntityFactory(string timelineTypeName, Func<Finkit.ManicTime.Plugins.TimelineEntity> createEntity);
    }

    /// <summary>The host's registry of timeline and source types, and the factories built on it.</summary>
    public class TimelineRegistry : ITimelineTypeRegistry, Finkit.ManicTime.Plugins.ISourceTypeRegistry, ITimelineFactory, Finkit.ManicTime.Plugins.ITimelineEntityFactory
    {
        public List<TimelineType> TimelineTypes { get; } = new();
        public Dictionary<string, Func<Timeline>> TimelineFactories { get; } = new();
        public Dictionary<string, Func<Finkit.ManicTime.Plugins.TimelineEntity>> EntityFactories { get; } = new();
        public List<Finkit.ManicTime.Plugins.SourceType> SourceTypes { get; } = new();
        public Dictionary<string, IDayViewLoader> DayViewLoaders { get; } = new();
        public Dictionary<string, IActivityFetcher> ActivityFetchers { get; } = new();
        public Dictionary<string, Func<WizardModel<TimelineEditorWizardState>>> WizardFactories { get; } = new();

        public void RegisterTimeline(TimelineType timelineType) => TimelineTypes.Add(timelineType);
        public void RegisterTimelineFactory(string timelineTypeName, Func<Timeline> createTimeline) => TimelineFactories[timelineTypeName] = createTimeline;
        public void RegisterTimelineEntityFactory(string timelineTypeName, Func<Finkit.ManicTime.Plugins.TimelineEntity> createEntity) => EntityFactories[timelineTypeName] = createEntity;
        public void RegisterSourceType(Finkit.ManicTime.Plugins.SourceType sourceType) => SourceTypes.Add(sourceType);
        public void RegisterDayViewLoader(string sourceTypeName, IDayViewLoader loader) => DayViewLoaders[sourceTypeName] = loader;
        public void RegisterActivityFetcher(string sourceTypeName, IActivityFetcher fetcher) => ActivityFetchers[sourceTypeName] = fetcher;
        public void RegisterAddTimelineViewModelFactory(string sourceTypeName, Func<WizardModel<TimelineEditorWizardState>> createViewModel) => WizardFactories[sourceTypeName] = createViewModel;

        /// <summary>A new timeline from the factory registered for the timeline type.</summary>
        public Timeline Create(string timelineTypeName, string genericTypeName) => TimelineFactories[timelineTypeName]();

        public T Create<T>(Timeline timeline) where T : Finkit.ManicTime.Plugins.TimelineEntity, new() =>
            EntityFactories.TryGetValue(timeline.TimelineType.TypeName, out var create) && create() is T entity ? entity : new T();
    }
}

namespace Finkit.ManicTime.Common
{
    public interface ITimelineFactory
    {
        Timeline Create(string timelineTypeName, string genericTypeName);
    }
}
