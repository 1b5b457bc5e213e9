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

    public GoogleCalendarImporter(GoogleCalendarService googleCalendarService, Finkit.ManicTime.Shared.AppSettings.GlobalAppSettings globalAppSettings)
    {
        this.googleCalendarService = googleCalendarService;
        this.globalAppSettings = globalAppSettings;
    }

    public Activity[] GetEvents(string timelineKey, Func<Group> createGroup, Func<Activity> createActivity, string[] calendarIds, DateTime from, DateTime to)
    {
        return googleCalendarService.GetCalendarEvents(timelineKey, from, to, calendarIds).Result.SelectMany(a =>
        {
            var group = createGroup();
            group.SourceId = a.Id;
            group.DisplayName = a.Title;
            group.Color = a.Color;
            group.DisplayKey = group.DisplayName;

            var dayStartShift = globalAppSettings.GetSnapshot(null, false).GetDayStartShift();
            var fromDateTime = from.AsStartDate(dayStartShift);
            var toDateTime = to.AsStartDate(dayStartShift);
            return a.CalendarEvents.Where(a => !a.IsAllDay || (a.StartTime.DateTime.FromUnshiftedDateTime() <= fromDateTime && a.EndTime.DateTime.FromUnshiftedDateTime() >= toDateTime)).Select(a =>
            {
                var activity = createActivity();
                activity.SourceId = $"{group.GroupId}:{a.Id}";
                activity.DisplayName = a.Summary + (!string.IsNullOrEmpty(a.Location) ? $" [{a.Location}]" : "");
                var description = a.Description;
                activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(description);
                activity.Group = group;
                activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(description);

                if (a.IsAllDay)
                {
                    activity.StartTime = from;
                    activity.EndTime = to;
                    activity.IsActive = false;
                }
                else
                {
                    activity.StartTime = from > a.StartTime.DateTime ? from : a.StartTime.DateTime;
                    activity.EndTime = to < a.EndTime.DateTime ? to : a.EndTime.DateTime;
                }
                return activity;
            });
        }).ToArray();
    }
}
