/*
 * Turns Google Calendar events in a time range into ManicTime activities, with one group for each
 * calendar that GoogleCalendarService returns. GetEvents waits for the service call, then builds a
 * group from each calendar's id, title and colour and maps that calendar's events into activities
 * attached to the group. Timed events are clipped to the requested range. All-day events are kept
 * only when they cover the whole range after day-start shifting, and then span it as inactive
 * activities. Groups and activities come from factories the caller passes in.
 */
using System;
using System.Linq;
using ManicTime.GoogleCalendar;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using Finkit.ManicTime.Common;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarImporter
{
    private readonly GoogleCalendarService googleCalendarService;
    private readonly GlobalAppSettings globalAppSettings;

    public GoogleCalendarImporter(GoogleCalendarService googleCalendarService, GlobalAppSettings globalAppSettings)
    {
        this.googleCalendarService = googleCalendarService;
        this.globalAppSettings = globalAppSettings;
    }

    public Activity[] GetEvents(string timelineKey, Func<Group> createGroup, Func<Activity> createActivity, string[] calendarIds, DateTime from, DateTime to)
    {
        // Result blocks the calling thread until the service task finishes, and a faulted task
        // surfaces here as an AggregateException.
        return googleCalendarService.GetCalendarEvents(timelineKey, from, to, calendarIds).Result.SelectMany(calendar =>
        {
            var group = createGroup();
            group.SourceId = calendar.Id;
            group.DisplayName = calendar.Title;
            group.Color = calendar.Color;
            group.DisplayKey = group.DisplayName;

            // Both range ends are moved to the start of their day using the current day-start
            // shift, for the all-day test below.
            var dayStartShift = globalAppSettings.GetSnapshot(null, false).GetDayStartShift();
            var fromDateTime = from.AsStartDate(dayStartShift);
            var toDateTime = to.AsStartDate(dayStartShift);
            // An all-day event passes only if it starts at or before the shifted start of from and
            // ends at or after the shifted start of to; every timed event passes.
            return calendar.CalendarEvents.Where(e => !e.IsAllDay || (e.StartTime.DateTime.FromUnshiftedDateTime() <= fromDateTime && e.EndTime.DateTime.FromUnshiftedDateTime() >= toDateTime)).Select(e =>
            {
                var activity = createActivity();
                activity.SourceId = $"{group.GroupId}:{e.Id}";
                activity.DisplayName = e.Summary + (!string.IsNullOrEmpty(e.Location) ? $" [{e.Location}]" : "");
                var description = e.Description;
                activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(description);
                activity.Group = group;
                activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(description);

                // All-day events fill the whole requested range and are marked inactive.
                if (e.IsAllDay)
                {
                    activity.StartTime = from;
                    activity.EndTime = to;
                    activity.IsActive = false;
                }
                else
                {
                    // Timed events are clipped to the range: with from 09:00, to 17:00 and an
                    // event from 08:00 to 10:00, the activity runs 09:00–10:00.
                    activity.StartTime = from > e.StartTime.DateTime ? from : e.StartTime.DateTime;
                    activity.EndTime = to < e.EndTime.DateTime ? to : e.EndTime.DateTime;
                }
                return activity;
            });
        }).ToArray();
    }
}
