using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The parts loaded as the start program loads them, in a data folder of their own, with the log captured.</summary>
public sealed class PartsHost : IDisposable
{
    private readonly TextWriter _error = Console.Error;
    private readonly StringWriter _log = new();

    public string DataDir { get; } = Directory.CreateTempSubdirectory("parts").FullName;
    public PluginHost Host { get; }
    public string Log => _log.ToString();

    public PartsHost(Action<string> prepareDataDir = null)
    {
        prepareDataDir?.Invoke(DataDir);
        Console.SetError(_log);
        Host = new PluginHost(DataDir, Program.Parts);
    }

    public T Get<T>() => Host.Services.GetRequiredService<T>();

    public SourceTypeRegistry Sources => (SourceTypeRegistry)Get<ISourceTypeRegistry>();

    /// <summary>Runs the day view loader registered for the timeline's type, as the start program's day command does;
    /// a result that leaves out the timeline throws.</summary>
    public (IEnumerable<Activity> activities, Exception error) LoadDay(Timeline timeline, DateTime from, DateTime to)
    {
        var done = new TaskCompletionSource<(Dictionary<Timeline, DayViewLoadResult>, Exception)>();
        Sources.DayViewLoaders[timeline.TypeName].BeginLoad(new Dictionary<Timeline, object> { [timeline] = null }, from, to,
            (results, error) => done.TrySetResult((results, error)));
        var (results, error) = done.Task.Result;
        return (results?[timeline]?.Activities, error);
    }

    public void Dispose()
    {
        Host.Dispose();
        Console.SetError(_error);
        Directory.Delete(DataDir, true);
    }
}
