/*
 * A timeline type whose two settings, TimelineKey and CalendarsToShow, live in the base class's
 * Properties dictionary under those names. Getters read through GetPropertyValueOrDefault, and
 * setters overwrite the entry.
 */
using System;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarTimeline : Timeline
{
    /// <summary>The key under which the timeline's Google token is stored in the part's content folder.</summary>
    public string TimelineKey
    {
        get { return GetPropertyValueOrDefault<string>(@"TimelineKey"); }
        set { Properties[@"TimelineKey"] = value; }
    }

    public string[] CalendarsToShow
    {
        get { return GetPropertyValueOrDefault<string[]>(@"CalendarsToShow"); }
        set { Properties[@"CalendarsToShow"] = value; }
    }

    public GoogleCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName) : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
    {
    }
}
