/*
 * Tests the Google Calendar plugin: loading one day of the shown calendars, fetching activities
 * over several days, failing when no sign-in is stored, refreshing an expired access token, and
 * honouring a shifted day start. Each test starts StandInServices on Data before building a
 * PartsHost. Stored prepares the host's data folder with a token response file and settings.json
 * before the parts load. NewTimeline sets TimelineKey to Key, which links the timeline to that
 * token file. The service returns results two at a time, so both the calendar list and the "work"
 * events are read across several pages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using ClientPlugins.Timelines.GoogleCalendar;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Xunit;

public class GoogleCalendarTests
{
    /// <summary>
    /// Becomes the suffix of the token file name, and appears in the missing sign-in error message.
    /// </summary>
    private const string Key = "test-key";
    private static readonly DateTime Day = new(2026, 12, 1);

    // Times are wall-clock times in the test machine's zone; the server pages by two, so the list and "work" span pages.
    private static readonly object Data = new
    {
        accessToken = "token-1", refreshToken = "refresh-1", timeZone = TimeZoneInfo.Local.Id,
        calendars = new object[]
        {
            new { id = "work", name = "Work", color = "#3366FF", events = new[]
            {
                Event("w1", "Standup", "2026-12-01T09:00", "2026-12-01T09:30", location: "Room 1"),
                Event("w2", "Review", "2026-12-01T14:00", "2026-12-01T15:00"),
                Event("w3", "Late", "2026-12-01T16:00", "2026-12-01T17:00"),
                Event("w4", "Planning", "2026-12-02T10:00", "2026-12-02T11:00"),
            } },
            new { id = "home", name = "Home", color = "#33AA33", events = new[]
            {
                Event("h1", "Holiday", "2026-12-01T00:00", "2026-12-02T00:00", isAllDay: true),
                Event("h2", "Trip", "2026-12-02T00:00", "2026-12-03T00:00", isAllDay: true),
            } },
            new { id = "team", name = "Team", color = "#AA3333", events = new[] { Event("t1", "Offsite", "2026-12-01T12:00", "2026-12-01T13:00") } },
        },
    };

    /// <summary>
    /// The expected day for "work" and "home". Planning falls on day 02, and "team" is not shown. A
    /// location is appended in brackets to the activity name.
    /// </summary>
    private static readonly string[] FirstDay =
    {
        "12-01 09:00 12-01 09:30 Work 3366FF Standup [Room 1]",
        "12-01 14:00 12-01 15:00 Work 3366FF Review",
        "12-01 16:00 12-01 17:00 Work 3366FF Late",
        "12-01 00:00 12-02 00:00 Home 33AA33 Holiday",
    };

    /// <summary>
    /// Location is null unless given, and then no bracket appears in the output.
    /// </summary>
    private static object Event(string id, string subject, string start, string end, string location = null, bool isAllDay = false)
        => new { id, subject, location, start, end, isAllDay };

    /// <summary>A token response stored for the key as the sign-in stores it, and the settings file.</summary>
    private static Action<string> Stored(string accessToken, DateTime issuedUtc, string settings = "{}") => dataDir =>
    {
        // The token file goes in this plugin's own folder under Plugins in the data folder.
        var contentDir = Directory.CreateDirectory(Path.Combine(dataDir, "Plugins", "ClientPlugins.Timelines.GoogleCalendar")).FullName;
        // The file is named after the token response type plus Key. expires_in is 3599 seconds
        // counted from IssuedUtc, so an IssuedUtc of now keeps the token current and a long-past
        // one makes it expired.
        File.WriteAllText(Path.Combine(contentDir, "Google.Apis.Auth.OAuth2.Responses.TokenResponse-" + Key), JsonSerializer.Serialize(
            new { access_token = accessToken, token_type = "Bearer", expires_in = 3599, refresh_token = "refresh-1", IssuedUtc = issuedUtc }));
        // Written at the data folder root. The default "{}" sets nothing, and the shift test
        // passes DayStartShift here.
        File.WriteAllText(Path.Combine(dataDir, "settings.json"), settings);
    };

    /// <summary>
    /// The created timeline is cast to GoogleCalendarTimeline to set TimelineKey and
    /// CalendarsToShow.
    /// </summary>
    private static Timeline NewTimeline(PartsHost parts, params string[] calendarsToShow)
    {
        var timeline = (GoogleCalendarTimeline)parts.Get<ITimelineFactory>().Create(GoogleCalendarPlugin.TimelineTypeName, GoogleCalendarPlugin.SourceTypeName);
        timeline.TimelineKey = Key;
        timeline.CalendarsToShow = calendarsToShow;
        return timeline;
    }

    private static (string[] lines, Exception error) LoadDay(PartsHost parts)
    {
        // Always loads the single day Day for "work" and "home".
        var (activities, error) = parts.LoadDay(NewTimeline(parts, "work", "home"), Day, Day.AddDays(1));
        return (error == null ? Lines(activities) : null, error);
    }

    private static string[] Fetch(PartsHost parts, int days, params string[] calendarsToShow)
    {
        // The end day number is inclusive: days = 1 passes first as both start and end, and days =
        // 2 passes first and first + 1.
        var first = DateOnly.FromDateTime(Day).DayNumber;
        return Lines(parts.Sources.ActivityFetchers[GoogleCalendarPlugin.TimelineTypeName]
            .Enumerate(NewTimeline(parts, calendarsToShow), first, first + days - 1, "", default));
    }

    /// <summary>
    /// Same fields as in the other calendar tests but with month and day, for example "12-01 14:00
    /// 12-01 15:00 Work 3366FF Review".
    /// </summary>
    private static string[] Lines(IEnumerable<Activity> activities)
        => activities.Select(a => $"{a.StartTime:MM-dd HH:mm} {a.EndTime:MM-dd HH:mm} {a.Group.DisplayName} {a.Group.Color:X6} {a.DisplayName}").ToArray();

    [Fact]
    public async Task DayViewShowsTheDaysEventsOfTheShownCalendarsOneGroupEach()
    {
        await using var server = await StandInServices.StartAsync(Data);
        // The stored token matches Data's accessToken and was issued now, so it is used without
        // refresh.
        using var parts = new PartsHost(Stored("token-1", DateTime.UtcNow));

        var (lines, error) = LoadDay(parts);

        Assert.Null(error);
        Assert.Equal(FirstDay, lines);
    }

    [Fact]
    public async Task ActivitiesCoverEveryDayOfTheRangeLatestFirst()
    {
        await using var server = await StandInServices.StartAsync(Data);
        using var parts = new PartsHost(Stored("token-1", DateTime.UtcNow));

        // Day 02's events come before day 01's, and within each day the order is exactly as
        // listed.
        Assert.Equal(new[]
        {
            "12-02 00:00 12-03 00:00 Home 33AA33 Trip",
            "12-02 10:00 12-02 11:00 Work 3366FF Planning",
            "12-01 00:00 12-02 00:00 Home 33AA33 Holiday",
            "12-01 16:00 12-01 17:00 Work 3366FF Late",
            "12-01 14:00 12-01 15:00 Work 3366FF Review",
            "12-01 09:00 12-01 09:30 Work 3366FF Standup [Room 1]",
        }, Fetch(parts, 2, "work", "home"));
    }

    [Fact]
    public async Task DayViewShowsTheErrorForAKeyWithoutStoredSignIn()
    {
        await using var server = await StandInServices.StartAsync(Data);
        // No Stored action, so no token file exists for Key.
        using var parts = new PartsHost();

        var (_, error) = LoadDay(parts);

        Assert.Contains("No Google sign-in is stored for timeline key " + Key, error.Message);
    }

    [Fact]
    public async Task AnExpiredAccessTokenIsRefreshedAndStored()
    {
        await using var server = await StandInServices.StartAsync(Data);
        // An old IssuedUtc with the access token "expired" forces a refresh through refresh-1
        // before events are read.
        using var parts = new PartsHost(Stored("expired", new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc)));

        var (lines, error) = LoadDay(parts);

        Assert.Null(error);
        Assert.Equal(FirstDay, lines);
        // After the refresh, the token file holds the service's token-1 in place of the expired
        // one.
        var stored = File.ReadAllText(Path.Combine(parts.DataDir, "Plugins", "ClientPlugins.Timelines.GoogleCalendar", "Google.Apis.Auth.OAuth2.Responses.TokenResponse-" + Key));
        Assert.Contains("\"access_token\":\"token-1\"", stored);
    }

    [Fact]
    public async Task AnAllDayEventThatDoesNotCoverTheShiftedDayIsLeftOut()
    {
        // The day runs 06:00 to 06:00: the service also answers the next day's all-day event.
        await using var server = await StandInServices.StartAsync(Data);
        // DayStartShift in settings.json moves each day's bounds to 06:00.
        using var parts = new PartsHost(Stored("token-1", DateTime.UtcNow, "{\"DayStartShift\": \"06:00:00\"}"));

        // Holiday is stretched to the shifted bounds, and Trip is absent.
        Assert.Equal(new[] { "12-01 06:00 12-02 06:00 Home 33AA33 Holiday" }, Fetch(parts, 1, "home"));
    }
}
