/*
 * Reads calendars, the mailbox time zone and calendar events from Microsoft Graph through one
 * shared HttpClient. Each request carries the access token as a bearer header, and a non-success
 * status throws HttpRequestException. Calendar and event lists follow @odata.nextLink page by page
 * until a page has none. Event reads first fetch the mailbox time zone and send it in a Prefer
 * header, so Graph gives start and end as wall-clock times in that zone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using ManicTime.Office365Calendar.Models;

namespace ManicTime.Office365Calendar;

/// <summary>The Microsoft Graph v1.0 calls of the calendar client; the base address is the setting GRAPH_BASE_URL.</summary>
public class DataAccessApi
{
    /// <summary>
    /// One client is shared by all instances and calls, so connections are reused. It has no
    /// default headers; each request sets its own token.
    /// </summary>
    private static readonly HttpClient Http = new();
    /// <summary>
    /// Web defaults match names case-insensitively with camelCase, so "value", "id" and "subject"
    /// bind to the PascalCase properties.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The variable is read on every access, so a change applies to the next request.
    /// </summary>
    private static string BaseUrl => Environment.GetEnvironmentVariable("GRAPH_BASE_URL") ?? "https://graph.microsoft.com/v1.0";

    public Task<Office365CalendarData[]> GetCalendars(string accessToken)
        => GetPages<Office365CalendarData>(accessToken, BaseUrl + "/me/calendars").ToArrayAsync().AsTask();

    /// <summary>The calendar's events that overlap the local range, their times in the mailbox time zone, every page.</summary>
    public async IAsyncEnumerable<Office365CalendarItem> GetCalendarItemsForCalendar(string accessToken, string calendarId, DateTime from, DateTime to)
    {
        // This costs one extra request per calendar read.
        var timeZone = (await GetCalendarTimeZoneSetting(accessToken).ConfigureAwait(false)).TimeZone;
        // Both bounds are converted to UTC and written round-trip: 09:00 local at UTC+02:00
        // becomes T07:00:00.0000000Z. A time of Unspecified kind is treated as local by
        // ToUniversalTime.
        var url = $"{BaseUrl}/me/calendars/{Uri.EscapeDataString(calendarId)}/calendarView" +
                  $"?startDateTime={Uri.EscapeDataString(from.ToUniversalTime().ToString("o"))}&endDateTime={Uri.EscapeDataString(to.ToUniversalTime().ToString("o"))}";
        await foreach (var item in GetPages<Office365CalendarItem>(accessToken, url, timeZone).ConfigureAwait(false))
            yield return item;
    }

    public Task<Office365TimeZone> GetCalendarTimeZoneSetting(string accessToken)
        => Get<Office365TimeZone>(accessToken, BaseUrl + "/me/mailboxSettings/timeZone");

    private static async IAsyncEnumerable<T> GetPages<T>(string accessToken, string url, string timeZone = null)
    {
        while (url != null)
        {
            var page = await Get<Page<T>>(accessToken, url, timeZone).ConfigureAwait(false);
            foreach (var item in page.Value)
                yield return item;
            // NextLink is a complete URL and is requested as it is; the loop stops when a page has
            // none.
            url = page.NextLink;
        }
    }

    private static async Task<T> Get<T>(string accessToken, string url, string timeZone = null)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        if (timeZone != null)
            request.Headers.TryAddWithoutValidation("Prefer", $"outlook.timezone=\"{timeZone}\"");
        using var response = await Http.SendAsync(request).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<T>(Json).ConfigureAwait(false);
    }

    private class Page<T>
    {
        public T[] Value { get; set; }

        [JsonPropertyName("@odata.nextLink")]
        public string NextLink { get; set; }
    }
}
