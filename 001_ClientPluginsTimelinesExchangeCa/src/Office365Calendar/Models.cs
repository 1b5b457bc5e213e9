/*
 * Classes that System.Text.Json fills from Graph's calendar, event and mailbox time zone
 * responses, plus CalendarWithItems, which pairs a calendar with its events. Properties bind
 * through the caller's serializer options unless JsonPropertyName names the field.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ManicTime.Office365Calendar.Models;

/// <summary>A calendar as Graph gives it; Color is its "#RRGGBB" colour or null.</summary>
public class Office365CalendarData
{
    private string _color;

    public string Id { get; set; }
    public string Name { get; set; }

    [JsonPropertyName("hexColor")]
    public string Color { get => _color; set => _color = string.IsNullOrEmpty(value) ? null : value; }

    [JsonPropertyName("isDefaultCalendar")]
    public bool IsDefault { get; set; }
}

public class CalendarWithItems(Office365CalendarData calendarData, Office365CalendarItem[] items)
{
    public Office365CalendarData CalendarData { get; } = calendarData;
    public Office365CalendarItem[] Items { get; } = items;
}

/// <summary>A Graph event.</summary>
public class Office365CalendarItem
{
    public string Id { get; set; }
    public string Subject { get; set; }
    public Office365DateTime Start { get; set; }
    public Office365DateTime End { get; set; }
    public bool IsAllDay { get; set; }
    public Office365Location Location { get; set; }
    public List<string> Categories { get; set; }
}

/// <summary>A wall-clock time in the named time zone.</summary>
public class Office365DateTime
{
    /// <summary>
    /// Graph's dateTime string has no offset, so this parses with Kind Unspecified. The time means
    /// the wall clock in TimeZone, which is the zone asked for in the Prefer header.
    /// </summary>
    public DateTime DateTime { get; set; }
    public string TimeZone { get; set; }
}

public class Office365Location
{
    public string DisplayName { get; set; }
}

/// <summary>The mailbox time zone.</summary>
public class Office365TimeZone
{
    [JsonPropertyName("value")]
    public string TimeZone { get; set; }
}
