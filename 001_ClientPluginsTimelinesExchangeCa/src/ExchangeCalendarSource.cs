/*
 * Reads an Exchange calendar timeline's events for a local time range as activities. The timeline
 * is cast to ExchangeCalendarTimeline. When it holds an access token,
 * SetGlobalCredentialsFromTimelineOptions is called on the shared credentials first. The rest goes
 * to ExchangeCalendarImporter.GetEvents, along with factories that create groups and activities
 * for this timeline, the password decryptor and the day-start shift from a fresh settings
 * snapshot.
 */
using System;
using System.Collections.Generic;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public static class ExchangeCalendarSource
{
    /// <summary>The timeline's events between the two local times, read with its stored token or its user name and password.</summary>
    public static IEnumerable<Activity> GetFromCalendarSource(this Timeline timeline, DateTime from, DateTime to,
        ITimelineEntityFactory timelineEntityFactory, Office365Credentials credentials,
        Office365CalendarService office365CalenderService, IPE iIpe, GlobalAppSettings globalAppSettings)
    {
        // Any other timeline type throws InvalidCastException here, before any credentials are
        // touched.
        var exchangeTimeline = (ExchangeCalendarTimeline)timeline;
        if (exchangeTimeline.AccessToken != null)
            credentials.SetGlobalCredentialsFromTimelineOptions(exchangeTimeline);

        return ExchangeCalendarImporter.GetEvents(exchangeTimeline,
            () => timelineEntityFactory.Create<Group>(timeline), () => timelineEntityFactory.Create<Activity>(timeline),
            from, to, office365CalenderService, iIpe.Decrypt, globalAppSettings.GetSnapshot().GetDayStartShift());
    }
}
