// Stand-in of the Microsoft Graph v1.0 calls that the Office 365 calendar client makes: the calendars, a
// calendar's events that overlap a range (in pages), and the mailbox time zone; each call checks the bearer token.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;

namespace StandIn;

public sealed partial class StandInServer
{
    /// <summary>Small, so that a client must follow @odata.nextLink.</summary>
    private const int GraphPageSize = 2;

    partial void MapGraph(WebApplication app)
    {
        var me = app.MapGroup("/v1.0/me").AddEndpointFilter(async (context, next) =>
            context.HttpContext.Request.Headers.Authorization == "Bearer " + Data.AccessToken
                ? await next(context)
                : GraphError(401, "InvalidAuthenticationToken", "Access token is empty or invalid."));

        me.MapGet("/calendars", (HttpRequest request) => GraphPage(request,
            Data.Calendars.Select(c => new { c.Id, c.Name, hexColor = c.Color ?? "", isDefaultCalendar = c.IsDefault })));

        me.MapGet("/calendars/{id}/calendarView", (string id, DateTimeOffset startDateTime, DateTimeOffset endDateTime, HttpRequest request) =>
        {
            var calendar = Data.Calendars.FirstOrDefault(c => c.Id == id);
            if (calendar == null)
                return GraphError(404, "ErrorItemNotFound", "The specified object was not found in the store.");
            var zone = TimeZoneInfo.FindSystemTimeZoneById(Data.TimeZone);
            var preferred = Regex.Match(request.Headers["Prefer"].ToString(), "outlook.timezone=\"([^\"]+)\"");
            var outputZone = preferred.Success ? TimeZoneInfo.FindSystemTimeZoneById(preferred.Groups[1].Value) : TimeZoneInfo.Utc;
            // All-day events keep their dates in every zone; other times are moved to the asked zone (else UTC).
            object Time(DateTime time, bool isAllDay) => new
            {
                dateTime = (isAllDay ? time : TimeZoneInfo.ConvertTime(time, zone, outputZone)).ToString("yyyy-MM-ddTHH:mm:ss.fffffff"),
                timeZone = preferred.Success ? preferred.Groups[1].Value : "UTC",
            };
            return GraphPage(request, calendar.Events
                .Where(e => TimeZoneInfo.ConvertTimeToUtc(e.Start, zone) < endDateTime.UtcDateTime &&
                            TimeZoneInfo.ConvertTimeToUtc(e.End, zone) > startDateTime.UtcDateTime)
                .OrderBy(e => e.Start)
                .Select(e => new
                {
                    e.Id, e.Subject, bodyPreview = e.Description, e.IsAllDay, e.Categories,
                    start = Time(e.Start, e.IsAllDay), end = Time(e.End, e.IsAllDay),
                    location = new { displayName = e.Location ?? "" },
                }));
        });

        me.MapGet("/mailboxSettings/timeZone", () => Results.Json(new { value = Data.TimeZone }));
    }

    /// <summary>One page of the items from $skip on, with the link to the next page while items remain.</summary>
    private static IResult GraphPage<T>(HttpRequest request, IEnumerable<T> items)
    {
        var skip = int.TryParse(request.Query["$skip"], out var s) ? s : 0;
        var all = items.ToArray();
        var query = QueryString.Create(request.Query.Where(q => q.Key != "$skip")
            .Append(new KeyValuePair<string, StringValues>("$skip", (skip + GraphPageSize).ToString())));
        var page = new Dictionary<string, object> { ["value"] = all.Skip(skip).Take(GraphPageSize) };
        if (skip + GraphPageSize < all.Length)
            page["@odata.nextLink"] = $"{request.Scheme}://{request.Host}{request.PathBase}{request.Path}{query}";
        return Results.Json(page);
    }

    private static IResult GraphError(int status, string code, string message)
        => Results.Json(new { error = new { code, message } }, statusCode: status);
}
