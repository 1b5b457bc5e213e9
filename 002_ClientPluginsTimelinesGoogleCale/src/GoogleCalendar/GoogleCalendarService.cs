/*
 * Signs a timeline into Google Calendar and reads its calendars and events over the REST API.
 * OAuth tokens sit in a FileDataStore in the content folder under the timeline key.
 * GetCredentialsAsync stores one through the browser, and every read loads it with GetAccessToken,
 * refreshing it when needed, before sending bearer requests through one shared HttpClient. List
 * responses are parsed as raw JSON and followed through nextPageToken. GetCalendarEvents lists the
 * calendars, keeps the asked ones and fills each with its events in local time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Util.Store;

namespace ManicTime.GoogleCalendar;

public static class GoogleAuthenticationConstants
{
    public const string ClientId = @"<client-id>";
    public const string ClientSecret = @"<client-secret>";
    public static readonly string[] Scopes = { @"https://www.googleapis.com/auth/calendar.readonly" };
}

/// <summary>A calendar: in the calendar list, and with its events when they were asked for.</summary>
public class GoogleCalendarListItem
{
    public string Id { get; set; }
    public string Title { get; set; }
    public int Color { get; set; }
    public bool IsChecked { get; set; }
    public GoogleCalendarEvent[] CalendarEvents { get; set; }
}

public class GoogleCalendarEvent
{
    public string Id { get; set; }
    public string Summary { get; set; }
    public string Location { get; set; }
    public string Description { get; set; }
    public bool IsAllDay { get; set; }
    /// <summary>Local time; an all-day event starts and ends at local midnight.</summary>
    public DateTimeOffset StartTime { get; set; }
    public DateTimeOffset EndTime { get; set; }
}

/// <summary>Google Calendar (REST v3) with OAuth tokens kept per timeline key in the content folder.</summary>
public class GoogleCalendarService
{
    private static readonly HttpClient Http = new();
    private readonly string contentDir;

    public GoogleCalendarService(string contentDir)
    {
        this.contentDir = contentDir;
    }

    private static string TokenUrl => Environment.GetEnvironmentVariable("GOOGLE_TOKEN_URL") ?? "https://oauth2.googleapis.com/token";

    private static string CalendarBaseUrl => Environment.GetEnvironmentVariable("GOOGLE_CALENDAR_BASE_URL") ?? "https://www.googleapis.com/calendar/v3";

    // Google's flow (offline access, so that a refresh token is issued) with the token endpoint of the setting.
    private sealed class FlowInitializer() : GoogleAuthorizationCodeFlow.Initializer(GoogleAuthConsts.OidcAuthorizationUrl, TokenUrl, GoogleAuthConsts.RevokeTokenUrl);

    /// <summary>
    /// Each call builds a new initializer. FileDataStore's second argument true takes contentDir as
    /// a full path rather than a folder under the user's application data, and the store keeps one
    /// token file per user key.
    /// </summary>
    private GoogleAuthorizationCodeFlow.Initializer CreateInitializer() => new FlowInitializer
    {
        ClientSecrets = new ClientSecrets { ClientId = GoogleAuthenticationConstants.ClientId, ClientSecret = GoogleAuthenticationConstants.ClientSecret },
        Scopes = GoogleAuthenticationConstants.Scopes,
        DataStore = new FileDataStore(contentDir, true),
    };

    /// <summary>Signs in through the browser (installed-app flow) and stores the token for the timeline key.</summary>
    public Task<UserCredential> GetCredentialsAsync(string timelineKey, CancellationToken cancellationToken)
    {
        var initializer = CreateInitializer();
        // The timeline key is the user id, so a token already stored under it is reused, and the
        // browser opens only when none can be used.
        return GoogleWebAuthorizationBroker.AuthorizeAsync(initializer, initializer.Scopes, timelineKey, cancellationToken, initializer.DataStore);
    }

    public async Task<GoogleCalendarListItem[]> GetCalendarList(string timelineKey) => await GetCalendarListWith(await GetAccessToken(timelineKey));

    private static async Task<GoogleCalendarListItem[]> GetCalendarListWith(string accessToken)
    {
        // Color keeps the RGB part of backgroundColor, so "#9fe1e7" gives 0x9FE1E7, and a missing
        // colour gives 0. A missing summary gives a null Title, while a calendar without an id
        // throws.
        return (await GetAllItems(accessToken, CalendarBaseUrl + "/users/me/calendarList")).Select(c => new GoogleCalendarListItem
        {
            Id = c.GetProperty("id").GetString(),
            Title = Text(c, "summary"),
            Color = Text(c, "backgroundColor")?.ToRgb() ?? 0,
        }).ToArray();
    }

    /// <summary>The listed calendars with their events between the two local times.</summary>
    public async Task<GoogleCalendarListItem[]> GetCalendarEvents(string timelineKey, DateTime from, DateTime to, string[] calendarIds)
    {
        var accessToken = await GetAccessToken(timelineKey);
        // The whole calendar list is read again and filtered. Ids that are not in it are dropped
        // without error, and a repeated id still yields one calendar.
        var calendars = (await GetCalendarListWith(accessToken)).Where(c => calendarIds.Contains(c.Id)).ToArray();
        foreach (var calendar in calendars)
        {
            // singleEvents=true expands recurring events into their instances, which the API
            // requires for orderBy=startTime. Rfc3339 writes the bounds with the local offset.
            var url = $"{CalendarBaseUrl}/calendars/{Uri.EscapeDataString(calendar.Id)}/events?singleEvents=true&orderBy=startTime" +
                $"&timeMin={Uri.EscapeDataString(Rfc3339(from))}&timeMax={Uri.EscapeDataString(Rfc3339(to))}";
            // An event counts as all-day when its start has a date field instead of dateTime.
            calendar.CalendarEvents = (await GetAllItems(accessToken, url)).Select(e => new GoogleCalendarEvent
            {
                Id = e.GetProperty("id").GetString(),
                Summary = Text(e, "summary"),
                Location = Text(e, "location"),
                Description = Text(e, "description"),
                IsAllDay = e.GetProperty("start").TryGetProperty("date", out _),
                StartTime = ReadTime(e.GetProperty("start")),
                EndTime = ReadTime(e.GetProperty("end")),
            }).ToArray();
        }
        return calendars;
    }

    /// <summary>The stored token of the timeline key, refreshed at the token endpoint when it has expired.</summary>
    private async Task<string> GetAccessToken(string timelineKey)
    {
        var flow = new GoogleAuthorizationCodeFlow(CreateInitializer());
        // Without a stored token this throws, so GetCredentialsAsync must have run for the key
        // first.
        var token = await flow.LoadTokenAsync(timelineKey, CancellationToken.None)
            ?? throw new InvalidOperationException($"No Google sign-in is stored for timeline key {timelineKey}.");
        // GetAccessTokenForRequestAsync refreshes an expired token with its refresh token, and the
        // flow's data store saves the new one.
        return await new UserCredential(flow, timelineKey, token).GetAccessTokenForRequestAsync();
    }

    /// <summary>The items of every page of a list call.</summary>
    private static async Task<List<JsonElement>> GetAllItems(string accessToken, string url)
    {
        var items = new List<JsonElement>();
        string pageToken = null;
        do
        {
            // Later pages repeat the first URL with pageToken appended, using & when a query is
            // already present: the events URL gets "&pageToken=", the calendar list URL
            // "?pageToken=".
            using var request = new HttpRequestMessage(HttpMethod.Get,
                pageToken == null ? url : url + (url.Contains('?') ? "&" : "?") + "pageToken=" + Uri.EscapeDataString(pageToken));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            using var response = await Http.SendAsync(request);
            response.EnsureSuccessStatusCode();
            var page = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
            if (page.TryGetProperty("items", out var pageItems))
                items.AddRange(pageItems.EnumerateArray());
            // The loop ends on the first page without nextPageToken; a page without items adds
            // nothing.
            pageToken = Text(page, "nextPageToken");
        } while (pageToken != null);
        return items;
    }

    private static string Text(JsonElement element, string name) => element.TryGetProperty(name, out var value) ? value.GetString() : null;

    /// <summary>
    /// DateTimeOffset takes the local offset for a Local or Unspecified time and zero for Utc, so
    /// 09:00 local at UTC+01:00 is written as T09:00:00+01:00.
    /// </summary>
    private static string Rfc3339(DateTime localTime) => new DateTimeOffset(localTime).ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);

    // A timed event's "dateTime" carries its offset; an all-day event has a "date" only.
    private static DateTimeOffset ReadTime(JsonElement time) => time.TryGetProperty("dateTime", out var dateTime)
        ? dateTime.GetDateTimeOffset().ToLocalTime()
        : new DateTimeOffset(DateTime.ParseExact(time.GetProperty("date").GetString(), "yyyy-MM-dd", CultureInfo.InvariantCulture));
}
