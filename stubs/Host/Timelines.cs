// Stand-in of the host's timeline model and registries: timelines keep their properties, registries
// keep what is registered, factories create what was registered.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.ManicTimeGrammar;

namespace Finkit.ManicTime.Plugins.Timelines
{
    public class TimelineType
    {
        private readonly Func<string> _getDisplayName;

        public TimelineType(string spec, string typeName, Func<string> getDisplayName)
        {
            Spec = spec;
            TypeName = typeName;
            _getDisplayName = getDisplayName;
        }

        public string Spec { get; }
        public string TypeName { get; }
        public bool AllowMultipleInstances { get; private set; }

        public TimelineType WithAllowMultipleInstances()
        {
            AllowMultipleInstances = true;
            return this;
        }

        public string GetDefaultDisplayName() => _getDisplayName();
    }

    public class SourceType
    {
        public SourceType(string name, Func<string> getDisplayName, int order)
        {
            Name = name;
            GetDisplayName = getDisplayName;
            Order = order;
        }

        public string Name { get; }
        public Func<string> GetDisplayName { get; }
        public int Order { get; }
        public string HelpTopic { get; private set; }
        public string Icon32Path { get; private set; }
        public Func<string> GetDescription { get; private set; }

        public SourceType WithHelpTopic(string helpTopic) { HelpTopic = helpTopic; return this; }
        public SourceType WithIcon32Path(string path) { Icon32Path = path; return this; }
        public SourceType WithGetDescription(Func<string> getDescription) { GetDescription = getDescription; return this; }
    }

    public class Timeline
    {
        private readonly Func<Timeline, string> _getDefaultDisplayName;

        public Timeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
        {
            TimelineType = timelineType;
            TypeName = typeName;
            GenericTypeName = genericTypeName;
            _getDefaultDisplayName = getDefaultDisplayName;
        }

        public TimelineType TimelineType { get; }
        public string TypeName { get; }
        public string GenericTypeName { get; }
        public IDictionary<string, object> Properties { get; } = new ConcurrentDictionary<string, object>();
        public string DisplayName { get; set; }
        public TimeSpan UpdateInterval { get; set; }
        public string SourceTypeName { get; set; }
        public string SourceAddress { get; set; }
        public bool GroupAssignmentsActive { get; set; }
        public long Timestamp { get; set; }

        public string GetDefaultDisplayName() => _getDefaultDisplayName(this);

        /// <summary>A property's value as T; values read from a JSON file are converted.</summary>
        protected T GetPropertyValueOrDefault<T>(string key)
        {
            if (!Properties.TryGetValue(key, out var value))
                return default;
            if (value is JsonElement json)
                return json.Deserialize<T>(new JsonSerializerOptions(JsonSerializerDefaults.Web));
            return value is T typed ? typed : default;
        }
    }

    public interface ITimelineTypeRegistry
    {
        void RegisterTimeline(TimelineType timelineType);
        void RegisterTimelineFactory<T>(string typeName, Func<T> createTimeline) where T : Timeline;
        void RegisterTimelineEntityFactory(string typeName, Func<Activity> createActivity);
    }

    public interface ISourceTypeRegistry
    {
        void RegisterSourceType(SourceType sourceType);
        void RegisterActivityFetcher(string typeName, Client.Plugins.IActivityFetcher fetcher);
        void RegisterDayViewLoader(string typeName, Client.Views.DayView.IDayViewLoader loader);
        void RegisterAddTimelineViewModelFactory(string typeName, Func<WizardModel<TimelineEditorWizardState>> createViewModel);
    }

    public class TimelineTypeRegistry : ITimelineTypeRegistry, ITimelineFactory, ITimelineEntityFactory
    {
        public ConcurrentDictionary<string, TimelineType> TimelineTypes { get; } = new();
        public ConcurrentDictionary<string, Func<Timeline>> TimelineFactories { get; } = new();
        public ConcurrentDictionary<string, Func<Activity>> EntityFactories { get; } = new();

        public void RegisterTimeline(TimelineType timelineType) => TimelineTypes[timelineType.TypeName] = timelineType;

        public void RegisterTimelineFactory<T>(string typeName, Func<T> createTimeline) where T : Timeline
            => TimelineFactories[typeName] = createTimeline;

        public void RegisterTimelineEntityFactory(string typeName, Func<Activity> createActivity)
            => EntityFactories[typeName] = createActivity;

        public Timeline Create(string typeName, string sourceTypeName)
        {
            if (!TimelineFactories.TryGetValue(typeName, out var create))
                throw new KeyNotFoundException("No timeline factory registered for " + typeName);
            var timeline = create();
            timeline.SourceTypeName = sourceTypeName;
            return timeline;
        }

        public T Create<T>(Timeline timeline) where T : class
        {
            if (typeof(T) == typeof(Activity) && EntityFactories.TryGetValue(timeline.TypeName, out var createActivity))
                return (T)(object)createActivity();
            return (T)Activator.CreateInstance(typeof(T));
        }
    }

    public class SourceTypeRegistry : ISourceTypeRegistry
    {
        public ConcurrentDictionary<string, SourceType> SourceTypes { get; } = new();
        public ConcurrentDictionary<string, Client.Plugins.IActivityFetcher> ActivityFetchers { get; } = new();
        public ConcurrentDictionary<string, Client.Views.DayView.IDayViewLoader> DayViewLoaders { get; } = new();
        public ConcurrentDictionary<string, Func<WizardModel<TimelineEditorWizardState>>> WizardFactories { get; } = new();

        public void RegisterSourceType(SourceType sourceType) => SourceTypes[sourceType.Name] = sourceType;
        public void RegisterActivityFetcher(string typeName, Client.Plugins.IActivityFetcher fetcher) => ActivityFetchers[typeName] = fetcher;
        public void RegisterDayViewLoader(string typeName, Client.Views.DayView.IDayViewLoader loader) => DayViewLoaders[typeName] = loader;

        public void RegisterAddTimelineViewModelFactory(string typeName, Func<WizardModel<TimelineEditorWizardState>> createViewModel)
            => WizardFactories[typeName] = createViewModel;
    }
}

namespace Finkit.ManicTime.Plugins
{
    public interface ITimelineEntityFactory
    {
        T Create<T>(Timeline timeline) where T : class;
    }
}

namespace Finkit.ManicTime.Plugins.Groups
{
    public class Group
    {
        public int GroupId { get; set; }
        public string SourceId { get; set; }
        public string DisplayName { get; set; }
        public string DisplayKey { get; set; }
        public int Color { get; set; }
    }
}

namespace Finkit.ManicTime.Plugins.Activities
{
    public class Activity
    {
        public string SourceId { get; set; }
        public string DisplayName { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public bool IsActive { get; set; } = true;
        public Group Group { get; set; }
        public string DetailsDescription { get; set; }
        public string TooltipDescription { get; set; }
    }

    public class SingleGroupActivity : Activity
    {
    }
}

namespace Finkit.ManicTime.Plugins.Folders
{
    public class Folder
    {
    }
}

namespace Finkit.ManicTime.Shared.ManicTimeGrammar
{
    public enum DefaultNodeBehavior { Include, Exclude }
}

namespace Finkit.ManicTime.Client.Plugins
{
    public interface IActivityFetcher
    {
        IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior);
    }
}

namespace Finkit.ManicTime.Client.Views.DayView
{
    public class DayViewLoadResult
    {
        public DayViewLoadResult(IEnumerable<Activity> activities, Folder[] folders, object timestamp)
        {
            Activities = activities;
            Folders = folders;
            Timestamp = timestamp;
        }

        public IEnumerable<Activity> Activities { get; }
        public Folder[] Folders { get; }
        public object Timestamp { get; }
    }

    public interface IDayViewLoader
    {
        void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete);
    }
}

namespace Finkit.ManicTime.Client.Views
{
    public interface ITimelineFactory
    {
        Timeline Create(string typeName, string sourceTypeName);
    }

    public class TimelineEditorWizardState
    {
        public Timeline EditedTimeline { get; set; }
        public Action<Timeline> AddTimeline { get; set; }
        public Action<Timeline> UpdateTimeline { get; set; }
    }
}

namespace Finkit.ManicTime.Client.Timelines.Messaging
{
    /// <summary>Keeps the saved timelines in memory, each save with a new timestamp.</summary>
    public class TimelinesMessageClient
    {
        public ConcurrentDictionary<Timeline, long> Saved { get; } = new();

        public Task<Timeline> SaveTimeline(Timeline timeline, CancellationToken cancellationToken)
        {
            timeline.Timestamp = Saved.AddOrUpdate(timeline, 1, (_, timestamp) => timestamp + 1);
            return Task.FromResult(timeline);
        }
    }
}
