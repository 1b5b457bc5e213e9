using System;
using ManicTime.Office365Calendar.Models;

namespace ManicTime.Office365Calendar;

public record CalendarItemTimes(DateTime StartTime, DateTime EndTime);

public static class CalendarItemService
{
    /// <summary>The item's start and end from the mailbox time zone to local time, clipped to the range; null when outside it.</summary>
    public static CalendarItemTimes GetTimes(Office365CalendarItem item, TimeZoneInfo timeZone, DateTime from, DateTime to)
    {
        var start = TimeZoneInfo.ConvertTime(item.Start.DateTime, timeZone, TimeZoneInfo.Local);
        var end = TimeZoneInfo.ConvertTime(item.End.DateTime, timeZone, TimeZoneInfo.Local);
        if (end <= from || start >= to)
            return null;
        return new CalendarItemTimes(start < from ? from : start, end > to ? to : end);
    }
}

public static class Office365DefaultCalendarColor
{
    /// <summary>The ARGB colour of a calendar that has none.</summary>
    public static int Get() => unchecked((int)0xFF333333);
}
