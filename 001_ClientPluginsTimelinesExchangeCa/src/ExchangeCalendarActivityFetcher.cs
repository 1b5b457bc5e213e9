/*
 * Fetches a timeline's calendar activities for a span of raw day values and returns them ordered
 * by end time. Every dependency is stored by the constructor and passed unchanged to each fetch.
 */
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Time;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class ExchangeCalendarActivityFetcher : IActivityFetcher
{
    readonly ITimelineEntityFactory _timelineEntityFactory;
    readonly Office365Credentials _credentials;
    readonly Office365CalendarService _office365CalenderService;
    readonly IPE _iIpe;
    readonly GlobalAppSettings _globalAppSettings;

    public ExchangeCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, Office365Credentials credentials, Office365CalendarService office365CalenderService, IPE iIpe, GlobalAppSettings globalAppSettings)
    {
        _timelineEntityFactory = timelineEntityFactory;
        _credentials = credentials;
        _office365CalenderService = office365CalenderService;
        _iIpe = iIpe;
        _globalAppSettings = globalAppSettings;
    }

    #region IActivityFetcher members

    public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query,
        DefaultNodeBehavior defaultNodeBehavior)
    {
        // Both bounds are raw day values converted with the same DayStartShift. The upper bound is
        // endDate + 1, so the requested span ends where the day after endDate begins. For example,
        // startDate 10 and endDate 12 become bounds from day 10 to day 13, which covers all of day
        // 12. OrderBy is stable, so activities with equal EndTime keep the order the source
        // returned them in.
        var activities = timeline
            .GetFromCalendarSource(
                startDate.ToDateTimeFromRawDayValue(DayStartShift.MinusOnehalf),
                (endDate + 1).ToDateTimeFromRawDayValue(DayStartShift.MinusOnehalf),
                _timelineEntityFactory, _credentials, _office365CalenderService, _iIpe, _globalAppSettings
            )
            .OrderBy(a => a.EndTime)
            .ToList();

        // Because this is an iterator, nothing is fetched until the caller starts enumerating. At
        // that point the whole list is fetched and sorted before the first item is yielded.
        foreach (var activity in activities)
            yield return activity;
    }

    #endregion
}
