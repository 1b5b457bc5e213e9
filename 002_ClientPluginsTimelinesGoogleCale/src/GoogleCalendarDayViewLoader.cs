/*
 * Loads Google Calendar events for the day view on a queued background work item and reports
 * results through onLoadComplete. Each timeline is loaded and reported separately, as a one-entry
 * dictionary. A successful result holds the events, an empty folder array and null. A failure for
 * one timeline reports null with its exception and moves on to the next timeline. A failure
 * outside the per-timeline handling reports null for every timeline.
 */
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly GoogleCalendarImporter googleCalendarImporter;

        public GoogleCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory,
            GoogleCalendarImporter googleCalendarImporter)
        {
            this.timelineEntityFactory = timelineEntityFactory;
            this.googleCalendarImporter = googleCalendarImporter;
        }

        public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            // BeginLoad returns at once. The callback runs on the worker thread, once per timeline
            // in the normal case.
            ThreadHelper.QueueUserWorkItem(() =>
            {
                try
                {
                    foreach (var timeline in timelinesWithTimestamps.Keys)
                    {
                        try
                        {
                            // Events are fetched for the exact fromLocalTime to toLocalTime range,
                            // with no day-start shift applied. The dictionary is built and passed
                            // to the callback only after GetEvents returns.
                            onLoadComplete(new[] {timeline}.ToDictionary(a => a, a =>
                                    new DayViewLoadResult(
                                        this.googleCalendarImporter.GetEvents(((GoogleCalendarTimeline)timeline).TimelineKey, () => this.timelineEntityFactory.Create<Group>(timeline), () => this.timelineEntityFactory.Create<Activity>(timeline), ((GoogleCalendarTimeline)timeline).CalendarsToShow, fromLocalTime, toLocalTime),
                                        new Folder[] { },
                                        null)
                                ),
                                null);
                        }
                        catch (Exception ex)
                        {
                            // Catching here lets the remaining timelines still load after one of
                            // them throws.
                            onLoadComplete(new[] { timeline }.ToDictionary(a => a, a => (DayViewLoadResult)null), ex);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // This is reached if enumerating the keys throws, or if a callback inside the
                    // inner catch throws. Every timeline then gets null, including any timeline
                    // already reported.
                    onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a, a => (DayViewLoadResult)null), ex);
                }
            });
        }
    }
}
