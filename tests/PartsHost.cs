/*
 * Test host that loads Program.Parts through PluginHost and exposes service lookup, the source
 * registry and Program.LoadDay. Console.Error is redirected into a StringWriter for the host's
 * lifetime, and PartsHost.Log reads it back. Tests run one at a time, since Console.Error and the
 * environment variables set by StandInServices are process-wide. Dispose undoes the redirect and
 * removes the data folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The parts loaded as the start program loads them, in a data folder of their own, with the log captured.</summary>
public sealed class PartsHost : IDisposable
{
    /// <summary>
    /// Keeps the process's original error writer so Dispose can put it back.
    /// </summary>
    private readonly TextWriter _error = Console.Error;
    private readonly StringWriter _log = new();

    /// <summary>
    /// Each host gets a fresh temporary subdirectory.
    /// </summary>
    public string DataDir { get; } = Directory.CreateTempSubdirectory("parts").FullName;
    public PluginHost Host { get; }
    public string Log => _log.ToString();

    public PartsHost(Action<string> prepareDataDir = null)
    {
        // Runs before PluginHost is built, so prepared files exist when the parts load.
        prepareDataDir?.Invoke(DataDir);
        // Redirected before the host is built, so messages logged while the parts load are
        // captured too.
        Console.SetError(_log);
        Host = new PluginHost(DataDir, Program.Parts);
    }

    /// <summary>
    /// GetRequiredService throws when no service of type T is registered.
    /// </summary>
    public T Get<T>() => Host.Services.GetRequiredService<T>();

    public SourceTypeRegistry Sources => (SourceTypeRegistry)Get<ISourceTypeRegistry>();

    public (IEnumerable<Activity> activities, Exception error) LoadDay(Timeline timeline, DateTime from, DateTime to)
        => Program.LoadDay(Sources, timeline, from, to);

    public void Dispose()
    {
        // The host is disposed first, then the error writer is restored, then the data folder is
        // deleted with all its contents.
        Host.Dispose();
        Console.SetError(_error);
        Directory.Delete(DataDir, true);
    }
}
