// Stand-in of the host's plugin loading: one service collection, each part's configurators, then the
// part's [Plugin] classes created through the container (Func<T> parameters become factories).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using Microsoft.Extensions.DependencyInjection;

namespace ManicTime
{
    public interface IServiceConfigurator
    {
        void ConfigureServices(IServiceCollection services);
    }
}

namespace Finkit.ManicTime.Shared.Plugins
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
    }
}

namespace Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager
{
    public class PluginContext
    {
        public PluginContext(string spec, string assemblyDir, string contentDir)
        {
            Spec = spec;
            AssemblyDir = assemblyDir;
            ContentDir = contentDir;
        }

        public string Spec { get; }
        public string AssemblyDir { get; }
        public string ContentDir { get; }
    }

    public sealed class PluginHost : IDisposable
    {
        private readonly ServiceProvider _provider;
        private readonly List<object> _plugins = new();

        public IServiceProvider Services => _provider;

        /// <summary>Loads the parts by assembly name; the data folder holds settings.json and Plugins/&lt;part&gt; content folders.</summary>
        public PluginHost(string dataDir, params string[] assemblyNames)
        {
            var registry = new TimelineTypeRegistry();
            var services = new ServiceCollection()
                .AddSingleton(new GlobalAppSettings(dataDir))
                .AddSingleton<ITranslator, Translator>()
                .AddSingleton<IPE, PE>()
                .AddSingleton<TimelinesMessageClient>()
                .AddSingleton<ITimelineTypeRegistry>(registry)
                .AddSingleton<ITimelineFactory>(registry)
                .AddSingleton<ITimelineEntityFactory>(registry)
                .AddSingleton<ISourceTypeRegistry, SourceTypeRegistry>()
                .AddSingleton<DocumentTracker>();

            var parts = assemblyNames.Select(name =>
            {
                var assembly = Assembly.Load(name);
                var context = new PluginContext(name, Path.GetDirectoryName(assembly.Location),
                    Path.Combine(Path.GetFullPath(dataDir), "Plugins", name));
                return (context, types: GetLoadableTypes(assembly));
            }).ToArray();

            foreach (var (context, types) in parts)
                foreach (var type in types.Where(t => typeof(global::ManicTime.IServiceConfigurator).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    var withContext = type.GetConstructor(new[] { typeof(PluginContext) }) != null;
                    var configurator = (global::ManicTime.IServiceConfigurator)Activator.CreateInstance(type, withContext ? new object[] { context } : Array.Empty<object>());
                    configurator.ConfigureServices(services);
                }

            _provider = services.BuildServiceProvider();

            foreach (var (context, types) in parts)
                foreach (var type in types.Where(t => t.GetCustomAttribute<PluginAttribute>() != null))
                {
                    var constructor = type.GetConstructors().Single();
                    var args = constructor.GetParameters().Select(p => Resolve(p.ParameterType, context)).ToArray();
                    _plugins.Add(constructor.Invoke(args));
                }
        }

        private object Resolve(Type type, PluginContext context)
        {
            if (type == typeof(PluginContext))
                return context;
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Func<>))
                return typeof(PluginHost).GetMethod(nameof(CreateFactory), BindingFlags.NonPublic | BindingFlags.Instance)
                    .MakeGenericMethod(type.GetGenericArguments()[0]).Invoke(this, null);
            return _provider.GetRequiredService(type);
        }

        private Func<T> CreateFactory<T>() => () => _provider.GetRequiredService<T>();

        // A part's view types derive from WPF, which does not load here: skip what can't be loaded.
        private static Type[] GetLoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null).ToArray();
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
