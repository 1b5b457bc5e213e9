// The start: a short example of the host's part. It loads the parts as the host does and runs one command.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using Microsoft.Extensions.DependencyInjection;

public static class Program
{
    public static readonly string[] Parts =
    {
        "ClientPlugins.Timelines.ExchangeCalendar", "ClientPlugins.Timelines.GoogleCalendar", "ClientPlugins.Timelines.OutlookCalendar", "Plugins.Acrobat", "Plugins.CustomTitle", "Plugins.MsProject",
    };

    public static int Main(string[] args)
    {
        var dataDir = "data";
        if (args.Length >= 2 && args[0] == "--data")
        {
            dataDir = args[1];
            args = args[2..];
        }
        if (args.Length == 0)
        {
            Console.Error.WriteLine("usage: start [--data <dir>] types | day <timeline.json> <yyyy-MM-dd> | activities <timeline.json> <from> <to> | document <processName> <windowTitle> [processId]");
            return 2;
        }

        using var host = new PluginHost(dataDir, Parts);
        var services = host.Services;
        var timelines = (TimelineTypeRegistry)services.GetRequiredService<ITimelineTypeRegistry>();
        var sources = (SourceTypeRegistry)services.GetRequiredService<ISourceTypeRegistry>();
        switch (args[0])
        {
            case "types":
                foreach (var type in timelines.TimelineTypes.Keys) Console.WriteLine($"timeline type: {type}");
                foreach (var type in sources.SourceTypes.Keys) Console.WriteLine($"source type: {type}");
                foreach (var (type, loader) in sources.DayViewLoaders) Console.WriteLine($"day view loader: {type} {loader.GetType().Name}");
                foreach (var (type, fetcher) in sources.ActivityFetchers) Console.WriteLine($"activity fetcher: {type} {fetcher.GetType().Name}");
                foreach (var type in sources.WizardFactories.Keys) Console.WriteLine($"wizard factory: {type}");
                foreach (var retreiver in services.GetRequiredService<DocumentTracker>().Retreivers)
                    Console.WriteLine($"document retriever: {retreiver.GetType().Name}");
                return 0;
            case "day":
            {
                var timeline = ReadTimeline(timelines, args[1]);
                var shift = services.GetRequiredService<GlobalAppSettings>().GetSnapshot().GetDayStartShift();
                var (activities, exception) = LoadDay(sources, timeline, ParseDate(args[2]).AsStartDateTime(shift), ParseDate(args[2]).AsEndDateTime(shift));
                if (exception != null)
                {
                    Console.WriteLine($"error: {exception.Message}");
                    return 1;
                }
                Print(activities);
                return 0;
            }
            case "activities":
            {
                var timeline = ReadTimeline(timelines, args[1]);
                try
                {
                    Print(sources.ActivityFetchers[timeline.TypeName].Enumerate(timeline, ParseDate(args[2]), ParseDate(args[3]), "", default).ToArray());
                    return 0;
                }
                catch (Exception e)
                {
                    Console.WriteLine($"error: {e.Message}");
                    return 1;
                }
            }
            case "document":
                var document = services.GetRequiredService<DocumentTracker>().GetDocument(new ApplicationInfo
                {
                    ProcessName = args[1],
                    WindowTitle = args[2],
                    ProcessId = args.Length > 3 ? int.Parse(args[3]) : null,
                });
                Console.WriteLine(document == null ? "none" : $"{document.DocumentType}\t{document.DocumentGroupName}\t{document.DocumentName}");
                return 0;
            default:
                Console.Error.WriteLine($"unknown command: {args[0]}");
                return 2;
        }
    }

    /// <summary>A timeline file: {"type": "...", "properties": {...}}; text values are kept as strings.</summary>
    public static Timeline ReadTimeline(TimelineTypeRegistry timelines, string path)
    {
        using var file = JsonDocument.Parse(File.ReadAllText(path));
        var type = file.RootElement.GetProperty("type").GetString();
        var timeline = timelines.Create(type, type);
        foreach (var property in file.RootElement.GetProperty("properties").EnumerateObject())
            timeline.Properties[property.Name] = property.Value.ValueKind == JsonValueKind.String
                ? property.Value.GetString()
                : property.Value.Clone();
        return timeline;
    }

    /// <summary>Runs the day view loader registered for the timeline's type; a result that leaves out the timeline throws.</summary>
    public static (IEnumerable<Activity> activities, Exception error) LoadDay(SourceTypeRegistry sources, Timeline timeline, DateTime from, DateTime to)
    {
        var done = new TaskCompletionSource<(Dictionary<Timeline, DayViewLoadResult>, Exception)>();
        sources.DayViewLoaders[timeline.TypeName].BeginLoad(new Dictionary<Timeline, object> { [timeline] = null }, from, to,
            (results, error) => done.TrySetResult((results, error)));
        var (results, error) = done.Task.Result;
        return (results?[timeline]?.Activities, error);
    }

    /// <summary>A date as the host's raw day value: days since 0001-01-01.</summary>
    private static int ParseDate(string date) => DateOnly.ParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture).DayNumber;

    private static void Print(IEnumerable<Activity> activities)
    {
        foreach (var a in activities)
            Console.WriteLine($"{a.StartTime:yyyy-MM-dd HH:mm}  {a.EndTime:yyyy-MM-dd HH:mm}  {a.Group?.DisplayName} #{a.Group?.Color:X6}  {a.DisplayName}");
    }
}
