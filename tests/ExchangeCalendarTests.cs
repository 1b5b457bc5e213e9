/*
 * Tests the Exchange calendar part: that it registers its timeline type, source, day-view loader,
 * activity fetcher and wizard, and that it turns calendar events into activities for token-based
 * timelines (the Office365 properties) and for legacy timelines with a user name and password.
 * Each loading test first starts StandInServices on Data, which sets the environment variables it
 * returns, and only then builds a PartsHost. It then creates a timeline of this type with the
 * given properties and either loads one day through PartsHost.LoadDay or enumerates the activity
 * fetcher directly. The results are compared as strings built by Lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Xunit;

public class ExchangeCalendarTests
{
    /// <summary>
    /// Serves as both the timeline type name and the source type name in Create(Type, Type), and as
    /// the key into every registry checked below.
    /// </summary>
    private const string Type = "ManicTime/ExchangeCalendar";

    // Mailbox times in the machine's zone, so that the expected local times read as the data.
    private static readonly object Data = new
    {
        accessToken = "token-1", userName = "user@example.com", password = "secret", timeZone = TimeZoneInfo.Local.Id,
        calendars = new[]
        {
            new { id = "work", name = "Work", color = "#3366FF", isDefault = true, events = new[]
            {
                Event("w1", "Standup", "2026-12-01T09:00", "2026-12-01T09:30"),
                Event("w2", "Release", "2026-12-01T23:00", "2026-12-02T01:00"),
                Event("w3", "Review", "2026-12-02T14:00", "2026-12-02T15:00"),
                Event("w4", "Offsite", "2026-12-02T00:00", "2026-12-03T00:00", true),
            } },
            new { id = "home", name = "Home", color = "#33AA33", isDefault = false, events = new[]
            {
                Event("h1", "Holiday", "2026-12-01T00:00", "2026-12-02T00:00", true),
            } },
        },
    };

    /// <summary>
    /// Properties of a token-based timeline. SelectedCalendars lists both calendar ids in Data.
    /// Tests copy this dictionary and remove one key at a time to reach each fallback.
    /// </summary>
    private static readonly Dictionary<string, object> Office365 = new()
    {
        ["AccessToken"] = "token-1", ["ValidUntilUtc"] = "2099-01-01T00:00:00Z", ["SerializedTokenCache"] = new int[0],
        ["SelectedCalendars"] = new[] { "work", "home" },
    };

    /// <summary>
    /// Property names become the JSON keys when StartAsync serializes Data; isAllDay defaults to
    /// false.
    /// </summary>
    private static object Event(string id, string subject, string start, string end, bool isAllDay = false)
        => new { id, subject, start, end, isAllDay };

    /// <summary>
    /// Casts to the concrete TimelineTypeRegistry to reach Create, then copies each property into
    /// the timeline, overwriting any default already set under the same key.
    /// </summary>
    private static Timeline NewTimeline(PartsHost parts, Dictionary<string, object> properties)
    {
        var timeline = ((TimelineTypeRegistry)parts.Get<ITimelineTypeRegistry>()).Create(Type, Type);
        foreach (var (key, value) in properties)
            timeline.Properties[key] = value;
        return timeline;
    }

    /// <summary>
    /// Loads the half-open range from day to day plus one. It returns the formatted lines, or null
    /// lines with the error, before the server and host are disposed.
    /// </summary>
    private static async Task<(string[] activities, Exception error)> Day(Dictionary<string, object> properties, DateTime day)
    {
        await using var server = await StandInServices.StartAsync(Data);
        using var parts = new PartsHost();
        var (activities, error) = parts.LoadDay(NewTimeline(parts, properties), day, day.AddDays(1));
        return (error == null ? Lines(activities) : null, error);
    }

    /// <summary>
    /// Formats day of month and hour:minute of start and end, then group name, group colour as six
    /// hex digits and the activity name, for example "01 09:00-01 09:30 Work 3366FF Standup".
    /// </summary>
    private static string[] Lines(IEnumerable<Activity> activities)
        => activities.Select(a => $"{a.StartTime:dd HH:mm}-{a.EndTime:dd HH:mm} {a.Group.DisplayName} {a.Group.Color:X6} {a.DisplayName}").ToArray();

    [Fact]
    public void PartRegistersItsTimelineSourceLoaderFetcherAndWizard()
    {
        using var parts = new PartsHost();
        var sources = parts.Sources;

        Assert.Contains(Type, ((TimelineTypeRegistry)parts.Get<ITimelineTypeRegistry>()).TimelineTypes.Keys);
        Assert.Contains(Type, sources.SourceTypes.Keys);
        // Loader and fetcher are checked by class name, as strings.
        Assert.Equal("ExchangeCalendarDayViewLoader", sources.DayViewLoaders[Type].GetType().Name);
        Assert.Equal("ExchangeCalendarActivityFetcher", sources.ActivityFetchers[Type].GetType().Name);
        Assert.Contains(Type, sources.WizardFactories.Keys);
    }

    [Fact]
    public async Task DayViewShowsTheDaysEventsOfTheSelectedCalendarsClippedOneGroupEach()
    {
        var (activities, error) = await Day(Office365, new DateTime(2026, 12, 1));

        Assert.Null(error);
        // Release runs from 23:00 to 01:00 the next day but ends at 02 00:00 here, cut at the end
        // of the loaded day. Review and Offsite fall on day 02 and are absent. Each calendar keeps
        // its own group, name and colour.
        Assert.Equal(new[]
        {
            "01 09:00-01 09:30 Work 3366FF Standup",
            "01 23:00-02 00:00 Work 3366FF Release",
            "01 00:00-02 00:00 Home 33AA33 Holiday",
        }, activities);
    }

    [Fact]
    public async Task DayViewWithNoSelectedCalendarShowsTheDefaultCalendarUnderOneGroup()
    {
        var properties = new Dictionary<string, object>(Office365);
        properties.Remove("SelectedCalendars");

        var (activities, _) = await Day(properties, new DateTime(2026, 12, 1));

        // Without SelectedCalendars only the calendar marked isDefault appears, so Home's Holiday
        // is missing. Its events sit under a single group named Office365Calendar with colour
        // 333333 rather than the calendar's own name and colour.
        Assert.Equal(new[]
        {
            "01 09:00-01 09:30 Office365Calendar 333333 Standup",
            "01 23:00-02 00:00 Office365Calendar 333333 Release",
        }, activities);
    }

    [Fact]
    public async Task DayViewOfATimelineWithNoStoredTokenCacheUsesItsToken()
    {
        var properties = new Dictionary<string, object>(Office365);
        properties.Remove("SerializedTokenCache");

        var (activities, error) = await Day(properties, new DateTime(2026, 12, 1));

        Assert.Null(error);
        // The same three activities as with the cache present, which shows the AccessToken
        // property alone is enough.
        Assert.Equal(3, activities.Length);
    }

    [Fact]
    public async Task ActivitiesOverTwoDaysHoldBothDaysEventsOrderedByEnd()
    {
        await using var server = await StandInServices.StartAsync(Data);
        using var parts = new PartsHost();
        // The fetcher takes day numbers, not dates. Passing day and day + 1 covers day 01 and day
        // 02, as the expected Review shows.
        var day = DateOnly.FromDateTime(new DateTime(2026, 12, 1)).DayNumber;

        var activities = parts.Sources.ActivityFetchers[Type]
            .Enumerate(NewTimeline(parts, Office365), day, day + 1, "", default);

        // Unlike the day view, Release keeps its real end at 02 01:00. The all-day Holiday and
        // Offsite do not appear in this list.
        Assert.Equal(new[]
        {
            "01 09:00-01 09:30 Work 3366FF Standup",
            "01 23:00-02 01:00 Work 3366FF Release",
            "02 14:00-02 15:00 Work 3366FF Review",
        }, Lines(activities));
    }

    [Fact]
    public async Task LegacyTimelineLoadsTheDaysEventsThroughEws()
    {
        // The legacy path has no token keys, only UserName and a Base64-encoded Password.
        var legacy = new Dictionary<string, object> { ["UserName"] = "user@example.com", ["Password"] = Convert.ToBase64String("secret"u8.ToArray()) };

        var (activities, error) = await Day(legacy, new DateTime(2026, 12, 2));

        Assert.Null(error);
        // On day 02, Release starts at 02 00:00, cut at the start of the loaded day, and the
        // all-day Offsite spans the whole day. All events share one group named Exchange Calendar.
        Assert.Equal(new[]
        {
            "02 00:00-02 01:00 Exchange Calendar 333333 Release",
            "02 00:00-03 00:00 Exchange Calendar 333333 Offsite",
            "02 14:00-02 15:00 Exchange Calendar 333333 Review",
        }, activities);
    }

    [Fact]
    public async Task LegacyTimelineWithAWrongPasswordGivesTheServicesError()
    {
        var legacy = new Dictionary<string, object> { ["UserName"] = "user@example.com", ["Password"] = Convert.ToBase64String("wrong"u8.ToArray()) };

        var (_, error) = await Day(legacy, new DateTime(2026, 12, 2));

        // The service's error code is carried in the message after the "Exchange error" prefix.
        Assert.StartsWith("Exchange error ErrorAccessDenied:", error.Message);
    }

    [Fact]
    public async Task TimelineWithNeitherTokenNorPasswordFails()
    {
        // With no token and no user name or password the load fails with this fixed message.
        var (_, error) = await Day(new Dictionary<string, object>(), new DateTime(2026, 12, 1));

        Assert.Equal("No correct Settings", error.Message);
    }
}
