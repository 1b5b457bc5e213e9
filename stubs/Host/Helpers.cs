// Stand-in of the host's shared helpers: log, threads, IO retries, colours, translation, texts,
// password protection and late-bound COM access.
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

namespace Finkit.ManicTime.Shared.Logging
{
    /// <summary>Writes the log to standard error.</summary>
    public static class ApplicationLog
    {
        public static void WriteInfo(string format, params object[] args)
            => Console.Error.WriteLine("info: " + (args.Length == 0 ? format : string.Format(format, args)));

        public static void WriteError(Exception exception)
        {
            var message = "error:";
            for (var e = exception; e != null; e = e.InnerException)
                message += $" {e.GetType().Name}: {e.Message}";
            Console.Error.WriteLine(message);
        }
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class ThreadHelper
    {
        public static void QueueUserWorkItem(Action action) => ThreadPool.QueueUserWorkItem(_ => action());
    }

    public static class IOHelper
    {
        /// <summary>Runs an IO action, retrying a few times while the file is in use.</summary>
        public static void PerformIOActionWithRetry(Action action)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (IOException) when (attempt < 5)
                {
                    Thread.Sleep(100 * attempt);
                }
            }
        }
    }

    /// <summary>Colours are 0xRRGGBB numbers; ARGB colours carry the alpha in the top byte.</summary>
    public static class ColorHelper
    {
        public static int RgbValuesToColor(int red, int green, int blue) => (red << 16) | (green << 8) | blue;

        /// <summary>"#RRGGBB" or "#AARRGGBB" as an ARGB number.</summary>
        public static int ToArgb(string color)
        {
            var value = uint.Parse(color.TrimStart('#'), NumberStyles.HexNumber);
            return (int)(color.TrimStart('#').Length <= 6 ? value | 0xFF000000 : value);
        }

        public static int ToRgb(this string color) => ToArgb(color) & 0xFFFFFF;
    }

    public static class RandomColorGenerator
    {
        /// <summary>A colour picked from the text, the same for the same text.</summary>
        public static int GetRandomColor(string text)
        {
            var hash = text.Aggregate(17, (h, c) => unchecked(h * 31 + c));
            return new Random(hash).Next(0x1000000);
        }
    }

    public static class EnumerableExtensions
    {
        public static bool IsNullOrEmpty<T>(this IEnumerable<T> items) => items == null || !items.Any();

        public static void Each<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
                action(item);
        }
    }

    public static class SharedDateTimeHelper
    {
        public static string FormatIso8601(DateTimeOffset time) => time.ToString("o", CultureInfo.InvariantCulture);
    }
}

namespace Finkit.ManicTime.Plugins.Timelines.Controls
{
    public static class ClientColorHelper
    {
        public static System.Windows.Media.Color FromArgb(int argb)
            => System.Windows.Media.Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
    }
}

namespace Finkit.ManicTime.Shared.Reporting.ActivityReport
{
    public static class ActivityReportActivityDisplayExtensions
    {
        public static string GetPluginDetailsDescription(this string displayName, string description)
            => string.IsNullOrEmpty(description) ? displayName : displayName + Environment.NewLine + description;

        public static string GetPluginTooltipDescription(this string displayName, string description)
            => string.IsNullOrEmpty(description) ? displayName : displayName + Environment.NewLine + Environment.NewLine + description;
    }
}

namespace Finkit.ManicTime.Common
{
    public interface ITranslator
    {
        string GetTranslation(string key);
    }

    /// <summary>No translations are loaded: a text is its key.</summary>
    public class Translator : ITranslator
    {
        public string GetTranslation(string key) => key;
    }

    public static class WebTopics
    {
        public const string HelpAddExchangeTimeline = "help/add-exchange-timeline";
        public const string HelpAddGoogleTimeline = "help/add-google-timeline";
        public const string HelpAddOutlookTimeline = "help/add-outlook-timeline";
        public const string AuthenticationIssues = "help/authentication-issues";
    }
}

namespace Finkit.ManicTime.Common.Localization
{
    public class Translation
    {
        public static Translation Current { get; } = new();

        public string this[string key] => key;
    }
}

namespace Finkit.ManicTime.Common.Servers.Repositories
{
    /// <summary>Protects stored passwords.</summary>
    public interface IPE
    {
        string Decrypt(string protectedText);
    }

    /// <summary>The stand-in keeps a stored password as base64 of its UTF-8 bytes.</summary>
    public class PE : IPE
    {
        public string Decrypt(string protectedText) => System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(protectedText));
    }
}

namespace Finkit.ManicTime.Common.Win32.COM
{
    public static class MarshalEx
    {
        /// <summary>No COM runs here: there is never a running object to find.</summary>
        public static object GetActiveObject(string progId)
            => throw new COMException($"No running instance of {progId} was found.", unchecked((int)0x800401E3));
    }

    public static class ReflectionDynamicWrapperExtension
    {
        /// <summary>Late-bound access to an object's properties and methods.</summary>
        public static dynamic GetDynamic(this object target) => new ReflectionDynamicWrapper(target);

        private sealed class ReflectionDynamicWrapper(object target) : DynamicObject
        {
            public override bool TryGetMember(GetMemberBinder binder, out object result)
            {
                result = target.GetType().InvokeMember(binder.Name, BindingFlags.GetProperty, null, target, null);
                return true;
            }

            public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
            {
                result = target.GetType().InvokeMember(binder.Name, BindingFlags.InvokeMethod, null, target, args);
                return true;
            }
        }
    }
}
