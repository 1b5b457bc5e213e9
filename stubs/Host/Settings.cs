// Stand-in of the host's application settings (read from settings.json in the data folder) and of its
// day-start shifting and time helpers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Time;

namespace Finkit.ManicTime.Shared.AppSettings
{
    public interface IGlobalAppSettingsSnapshot
    {
        string DataDirectory { get; }
        T Get<T>(string key);
    }

    public class GlobalAppSettings
    {
        private readonly object _lock = new();
        private readonly List<Action<IGlobalAppSettingsSnapshot>> _subscribers = new();
        private readonly string _dataDir;
        private JsonObject _values;

        public GlobalAppSettings(string dataDir)
        {
            _dataDir = Path.GetFullPath(dataDir);
            var file = Path.Combine(_dataDir, "settings.json");
            _values = File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file)).AsObject() : new JsonObject();
        }

        public IGlobalAppSettingsSnapshot GetSnapshot(string section = null, bool refresh = true)
        {
            lock (_lock)
                return new Snapshot(_dataDir, (JsonObject)_values.DeepClone());
        }

        /// <summary>Calls the observer on every change of the settings; disposing the result ends it.</summary>
        public IDisposable SafeSubscribe(Action<IGlobalAppSettingsSnapshot> observer)
        {
            lock (_lock)
                _subscribers.Add(observer);
            return new Subscription(() => { lock (_lock) _subscribers.Remove(observer); });
        }

        /// <summary>Changes one setting while running, as the host's options page does, and tells the subscribers.</summary>
        public void Set(string key, object value)
        {
            Action<IGlobalAppSettingsSnapshot>[] subscribers;
            lock (_lock)
            {
                _values[key] = JsonSerializer.SerializeToNode(value);
                subscribers = _subscribers.ToArray();
            }
            foreach (var subscriber in subscribers)
                subscriber(GetSnapshot());
        }

        private sealed class Snapshot(string dataDir, JsonObject values) : IGlobalAppSettingsSnapshot
        {
            public string DataDirectory => dataDir;

            public T Get<T>(string key) => values.TryGetPropertyValue(key, out var node) && node != null ? node.Deserialize<T>() : default;
        }

        private sealed class Subscription(Action dispose) : IDisposable
        {
            public void Dispose() => dispose();
        }
    }

    public static class GlobalAppSettingsExtensions
    {
        public static string DataDir(this IGlobalAppSettingsSnapshot snapshot) => snapshot.DataDirectory;
    }
}

namespace Finkit.ManicTime.Shared.Time
{
    /// <summary>How far the start of a day is moved from midnight.</summary>
    public readonly struct DayStartShift(TimeSpan shift)
    {
        public static readonly DayStartShift MinusOnehalf = new(TimeSpan.FromHours(-0.5));

        private readonly TimeSpan _shift = shift;

        public static implicit operator TimeSpan(DayStartShift dayStartShift) => dayStartShift._shift;
    }

    public static class RawDayValueExtensions
    {
        /// <summary>A raw day value counts the days since 0001-01-01.</summary>
        public static DateTime ToDateTimeFromRawDayValue(this int day, DayStartShift dayStartShift)
            => DateTime.MinValue.AddDays(day) + dayStartShift;
    }
}

namespace Finkit.ManicTime.Shared.DayStartShifting
{
    public static class DayStartShiftSettingsExtensions
    {
        /// <summary>The setting "DayStartShift" (hh:mm:ss); midnight when not set.</summary>
        public static DayStartShift GetDayStartShift(this IGlobalAppSettingsSnapshot snapshot)
            => new(TimeSpan.Parse(snapshot.Get<string>("DayStartShift") ?? "00:00"));
    }

    public static class WindowsDayStartShiftHelper
    {
        public static DateTime AsStartDateTime(this int day, TimeSpan dayStartShift) => DateTime.MinValue.AddDays(day) + dayStartShift;

        public static DateTime AsEndDateTime(this int day, TimeSpan dayStartShift) => DateTime.MinValue.AddDays(day + 1) + dayStartShift;

        /// <summary>The day that a shifted time belongs to.</summary>
        public static DateTime AsStartDate(this DateTime time, TimeSpan dayStartShift) => (time - dayStartShift).Date;

        /// <summary>A shifted time as it reads on the clock of an unshifted day.</summary>
        public static DateTime GetShiftedTime(this DateTime time, TimeSpan dayStartShift) => time - dayStartShift;
    }
}

namespace Finkit.ManicTime.Common
{
    public static class DateTimeHelper
    {
        /// <summary>The day of an unshifted time, such as the start of an all-day event.</summary>
        public static DateTime FromUnshiftedDateTime(this DateTime time) => time.Date;
    }
}

namespace Finkit.ManicTime.Shared.TimeProviders
{
    public static class Clock
    {
        public static DateTime Now() => DateTime.Now;

        public static DateTime ToClockLocalTime(this DateTime time) => time.Kind == DateTimeKind.Utc ? time.ToLocalTime() : time;
    }
}
