/*
 * Lazily lists Outlook calendar events for a range of day numbers, newest day first. For each day
 * it converts the day number into a start and end time shifted by the configured day start. It
 * then imports that window's events through OutlookCalendarImporter, with factories that create
 * groups and activities bound to the timeline. Each day's events are yielded in descending end
 * time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Time;

namespace ClientPlugins.Timelines.OutlookCalendar;

public class OutlookCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings) : IActivityFetcher
{
    public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, Finkit.ManicTime.Shared.ManicTimeGrammar.DefaultNodeBehavior defaultNodeBehavior)
    {
        // Because the method is an iterator, this runs on the first MoveNext rather than at call
        // time, and that single snapshot's shift is used for every day.
        DayStartShift dayStartShift = globalAppSettings.GetSnapshot().GetDayStartShift();
        // Days are walked backwards: startDate 10 and endDate 12 visit 12, 11, then 10, and
        // startDate above endDate yields nothing.
        for (int date = endDate; date >= startDate; date--)
        {
            // The cast fails with InvalidCastException for any other timeline type, and only once
            // enumeration begins.
            var ocTimeline = (OutlookCalendarTimeline) timeline;
            Activity[] events = OutlookCalendarImporter.GetEvents(ocTimeline.OutlookCalendars, ocTimeline.UseCategories, () => timelineEntityFactory.Create<Group>(ocTimeline), () => timelineEntityFactory.Create<Activity>(ocTimeline),
                WindowsDayStartShiftHelper.AsStartDateTime(date, (TimeSpan) dayStartShift), WindowsDayStartShiftHelper.AsEndDateTime(date, (TimeSpan) dayStartShift), (TimeSpan) dayStartShift);
            foreach (Activity a in events.OrderByDescending(e => e.EndTime))
            {
                yield return a;
            }
        }
    }
}
