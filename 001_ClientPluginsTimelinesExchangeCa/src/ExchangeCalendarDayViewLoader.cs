/*
 * Loads calendar activities for several timelines in the background and reports them through a
 * callback. BeginLoad queues a worker that fetches each timeline's activities for the local time
 * range and pairs each array with its timeline. The worker then passes one result per timeline to
 * the callback, or passes the exception if anything fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Time;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class ExchangeCalendarDayViewLoader : IDayViewLoader
{
    /// <summary>Minutes before its expiry at which the token is renewed.</summary>
    public const int GlobalTokenExpireTime = 5;

    readonly ITimelineEntityFactory _timelineEntityFactory;
    readonly Office365Credentials _credentials;
    readonly Office365CalendarService _office365CalenderService;
    readonly IPE _iIpe;
    readonly GlobalAppSettings _globalAppSettings;

    public ExchangeCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, Office365Credentials credentials, Office365CalendarService office365CalenderService, IPE iIpe, GlobalAppSettings globalAppSettings)
    {
        _timelineEntityFactory = timelineEntityFactory;
        _credentials = credentials;
        _office365CalenderService = office365CalenderService;
        _iIpe = iIpe;
        _globalAppSettings = globalAppSettings;
    }

    #region IDayViewLoader members

    public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime,
        DateTime toLocalTime,
        Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
    {
        void DoWork()
        {
            try
            {
                // Each timeline's fetch is turned into an array here. This makes every fetch
                // finish inside the try block, so a failure is caught before the callback sees any
                // results.
                var activities = timelinesWithTimestamps
            .Select(_ => _.Key)
            .Select(_timeline =>
                _timeline.GetFromCalendarSource(fromLocalTime, toLocalTime, _timelineEntityFactory, _credentials, _office365CalenderService, _iIpe, _globalAppSettings).ToArray())
            .ToArray();

                // The dictionary keys are enumerated a second time and zipped with the fetched
                // arrays by position. This relies on the dictionary giving the same key order both
                // times, since it is not modified in between. Each result holds the activities, an
                // empty folder array and null as its third argument, and the exception argument is
                // null on success.
                onLoadComplete(timelinesWithTimestamps
            .Select(_ => _.Key)
            .Zip(activities, (timeline, timelineActivities) => new { timeline, timelineActivities })
            .ToDictionary(
                _ => _.timeline,
                _ => new DayViewLoadResult(_.timelineActivities, Array.Empty<Folder>(), null)
            ), null);
            }
            catch(Exception ex)
            {
                // A failure in any single timeline discards every result, and the callback gets a
                // null dictionary together with the exception. If onLoadComplete itself throws
                // during the success call, that exception also lands here, and the callback is
                // invoked a second time with it.
                onLoadComplete(null!, ex);
            }
        }

        // BeginLoad returns as soon as DoWork is queued, before any fetching starts.
        // onLoadComplete is then invoked from the worker rather than the caller's thread.
        ThreadHelper.QueueUserWorkItem(DoWork);
    }

    #endregion
}
