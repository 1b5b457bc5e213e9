/*
 * Loads Outlook calendar events for day-view timelines without blocking the caller. BeginLoad
 * queues the work through ThreadHelper and returns. For each timeline it imports the events
 * between the given local times and reports them through onLoadComplete in a one-entry dictionary.
 * The callback therefore fires once per timeline as each finishes, not once for the batch. A
 * failing timeline is logged and reported with a null result and its exception, and the loop moves
 * on to the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.OutlookCalendar;

public class OutlookCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings) : IDayViewLoader
{
    public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
    {
        ThreadHelper.QueueUserWorkItem(() =>
        {
            try
            {
                foreach (Timeline timeline in timelinesWithTimestamps.Keys)
                {
                    try
                    {
                        var ocTimeline = (OutlookCalendarTimeline) timeline;
                        // The whole requested range goes to the importer in one call, with no
                        // folders. The day start shift is read again for each timeline.
                        var result = new DayViewLoadResult(OutlookCalendarImporter.GetEvents(ocTimeline.OutlookCalendars, ocTimeline.UseCategories, () => timelineEntityFactory.Create<Group>(ocTimeline), () => timelineEntityFactory.Create<Activity>(ocTimeline),
                            fromLocalTime, toLocalTime, (TimeSpan) globalAppSettings.GetSnapshot().GetDayStartShift()), Array.Empty<Folder>(), null);
                        onLoadComplete(new[] {new {timeline, result}}.ToDictionary(a => a.timeline, a => a.result), null);
                    }
                    catch (Exception ex)
                    {
                        ApplicationLog.WriteError(ex);
                        // The cast types the anonymous member as a nullable result, since a bare
                        // null cannot give an anonymous property its type.
                        onLoadComplete(new[] {new {timeline, result = (DayViewLoadResult?) null}}.ToDictionary(a => a.timeline, a => a.result), ex);
                    }
                }
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
                // Reached only when something outside the per-timeline handler throws, for example
                // the callback inside the inner catch. Every timeline is then reported as null,
                // including any already delivered.
                onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a, _ => (DayViewLoadResult?) null), ex);
            }
        });
    }
}
