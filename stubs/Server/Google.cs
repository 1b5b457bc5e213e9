// Stand-in of Google's OAuth token endpoint (refresh grant) and of the Calendar v3 calls that the
// Google Calendar part makes: the calendar list and a calendar's events in a time range, both paged.
using System;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace StandIn;

public sealed partial class StandInServer
{
    // Small, so that a client has to follow nextPageToken.
    private const int GooglePageSize = 2;

    partial void MapGoogle(WebApplication app)
    {
        app.MapPost("/token", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            return form["grant_type"] == "refresh_token" && form["refresh_token"] == Data.RefreshToken
                ? Results.Json(new { access_token = Data.AccessToken, expires_in = 3599, token_type = "Bearer" })
                : Results.Json(new { error = "invalid_grant" }, statusCode: 400);
        });

        app.MapGet("/calendar/v3/users/me/calendarList", (HttpRequest request) => GooglePage(request,
            Data.Calendars.Select(c => (object)new { id = c.Id, summary = c.Name, backgroundColor = c.Color, primary = c.IsDefault }).ToArray()));

        app.MapGet("/calendar/v3/calendars/{calendarId}/events", (string calendarId, DateTimeOffset timeMin, DateTimeOffset timeMax, HttpRequest request) =>
        {
            var calendar = Data.Calendars.FirstOrDefault(c => c.Id == calendarId);
            if (calendar == null)
                return GooglePage(request, null);
            // Event times are wall-clock times in the data's zone; an all-day event runs from its start date to its end date.
            var zone = TimeZoneInfo.FindSystemTimeZoneById(Data.TimeZone);
            DateTimeOffset At(DateTime time) => new(time, zone.GetUtcOffset(time));
            object Time(DateTime time, bool isAllDay) => isAllDay ? new { date = time.ToString("yyyy-MM-dd") } : new { dateTime = At(time) };
            return GooglePage(request, calendar.Events
                .Where(e => At(e.IsAllDay ? e.Start.Date : e.Start) < timeMax && At(e.IsAllDay ? e.End.Date : e.End) > timeMin)
                .OrderBy(e => e.Start)
                .Select(e => (object)new
                {
                    id = e.Id, summary = e.Subject, location = e.Location, description = e.Description,
                    start = Time(e.Start, e.IsAllDay), end = Time(e.End, e.IsAllDay),
                }).ToArray());
        });
    }

    /// <summary>One page of the items (the page token is the index of its first item); 401 without the bearer token, 404 without items.</summary>
    private IResult GooglePage(HttpRequest request, object[] items)
    {
        if (request.Headers.Authorization != "Bearer " + Data.AccessToken)
            return Results.Json(new { error = new { code = 401, message = "Invalid Credentials" } }, statusCode: 401);
        if (items == null)
            return Results.NotFound();
        var first = int.TryParse(request.Query["pageToken"], out var index) ? index : 0;
        var next = first + GooglePageSize < items.Length ? (first + GooglePageSize).ToString() : null;
        return Results.Json(new { items = items.Skip(first).Take(GooglePageSize), nextPageToken = next });
    }
}
