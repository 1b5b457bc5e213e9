/*
 * Yields a Google Calendar timeline's events one day at a time, starting with the latest day. For
 * each day it asks GoogleCalendarImporter for events between that day's shifted start and end
 * times. It then returns them newest end time first. Groups and activities are created through the
 * entity factory for the given timeline.
 */
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Time;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Shared.DayStartShifting;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly GoogleCalendarImporter googleCalendarImporter;
        private readonly GlobalAppSettings globalAppSettings;

        public GoogleCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, GoogleCalendarImporter googleCalendarImporter, GlobalAppSettings globalAppSettings)
        {
            this.timelineEntityFactory = timelineEntityFactory;
            this.googleCalendarImporter = googleCalendarImporter;
            this.globalAppSettings = globalAppSettings;
        }

        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
        {
            // The shift is read once, before the loop, so every day in this enumeration uses the
            // same day boundaries.
            var dayStartShift = this.globalAppSettings.GetSnapshot().GetDayStartShift();
            
            // endDate counts down to startDate, both included. For example, start 10 and end 12
            // give days 12, 11, 10. If startDate is greater than endDate, nothing is yielded.
            for (; endDate >= startDate; endDate--)
            {
                // Because this is an iterator, the importer is called for a day only when the
                // caller asks for items past the previous day. A timeline that is not a
                // GoogleCalendarTimeline throws InvalidCastException here.
                var activities = this.googleCalendarImporter.GetEvents(((GoogleCalendarTimeline)timeline).TimelineKey, () => timelineEntityFactory.Create<Group>(timeline), () => timelineEntityFactory.Create<Activity>(timeline), ((GoogleCalendarTimeline)timeline).CalendarsToShow, endDate.AsStartDateTime(dayStartShift), endDate.AsEndDateTime(dayStartShift));
                foreach (var activity in activities.OrderByDescending(a => a.EndTime))
                    yield return activity;
            }
        }
    }
}
