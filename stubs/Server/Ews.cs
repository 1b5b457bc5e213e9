// Stand-in of EWS FindItem, as the legacy Exchange client sends it over HTTPS with basic credentials: the
// default calendar's items that overlap the CalendarView range, at most MaxEntriesReturned of them.
// Wrong credentials give an error response message.
using System;
using System.Globalization;
using System.Linq;
using System.Net.Http.Headers;
using System.Text;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace StandIn;

public sealed partial class StandInServer
{
    private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
    private static readonly XNamespace Messages = "http://schemas.microsoft.com/exchange/services/2006/messages";
    private static readonly XNamespace Types = "http://schemas.microsoft.com/exchange/services/2006/types";

    partial void MapEws(WebApplication app)
    {
        app.MapPost("/EWS/Exchange.asmx", async (HttpRequest request, HttpResponse response) =>
        {
            if (!AuthenticationHeaderValue.TryParse(request.Headers.Authorization, out var authorization) || authorization.Scheme != "Basic")
            {
                response.Headers.WWWAuthenticate = "Basic realm=\"stand-in\"";
                return Results.StatusCode(401);
            }
            // Exchange rejects a wrong basic login with HTTP 401. This stub returns an
            // ErrorAccessDenied response message instead.
            if (Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Parameter ?? "")) != $"{Data.UserName}:{Data.Password}")
                return EwsResponse("Error", "ErrorAccessDenied", "The user name or password is not correct.");

            // Only FindItem is handled here. Any other EWS operation, such as GetItem, has no
            // FindItem element, so Single throws.
            var findItem = (await XDocument.LoadAsync(request.Body, LoadOptions.None, default)).Descendants(Messages + "FindItem").Single();
            if (findItem.Descendants(Types + "DistinguishedFolderId").Any(f => (string)f.Attribute("Id") != "calendar"))
                return EwsResponse("Error", "ErrorFolderNotFound", "Only the calendar folder exists here.");
            var view = findItem.Element(Messages + "CalendarView");
            DateTime Utc(string name) => DateTimeOffset.Parse((string)view.Attribute(name), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal).UtcDateTime;
            var (from, to, max) = (Utc("StartDate"), Utc("EndDate"), (int?)view.Attribute("MaxEntriesReturned") ?? int.MaxValue);

            var zone = TimeZoneInfo.FindSystemTimeZoneById(Data.TimeZone);
            var calendar = Data.Calendars.FirstOrDefault(c => c.IsDefault) ?? Data.Calendars.First();
            var items = calendar.Events
                .Select(e => (e, start: TimeZoneInfo.ConvertTimeToUtc(e.Start, zone), end: TimeZoneInfo.ConvertTimeToUtc(e.End, zone)))
                .Where(i => i.start < to && i.end > from)
                .OrderBy(i => i.start)
                .ToArray();
            // Each item gets the same fixed fields whatever shape or additional properties the
            // request names, unlike EWS, which returns the requested shape; the ItemId also
            // carries no ChangeKey.
            return EwsResponse("Success", "NoError", null, new XElement(Messages + "RootFolder",
                new XAttribute("TotalItemsInView", items.Length), new XAttribute("IncludesLastItemInRange", items.Length <= max),
                new XElement(Types + "Items", items.Take(max).Select(i => new XElement(Types + "CalendarItem",
                    new XElement(Types + "ItemId", new XAttribute("Id", i.e.Id)),
                    new XElement(Types + "Subject", i.e.Subject),
                    i.e.Categories.Length == 0 ? null : new XElement(Types + "Categories", i.e.Categories.Select(c => new XElement(Types + "String", c))),
                    new XElement(Types + "Start", i.start.ToString("yyyy-MM-ddTHH:mm:ssZ")),
                    new XElement(Types + "End", i.end.ToString("yyyy-MM-ddTHH:mm:ssZ")),
                    new XElement(Types + "IsAllDayEvent", i.e.IsAllDay ? "true" : "false"),
                    i.e.Location == null ? null : new XElement(Types + "Location", i.e.Location))))));
        });
    }

    private static IResult EwsResponse(string responseClass, string responseCode, string messageText, XElement rootFolder = null)
        => Results.Text(new XElement(Soap + "Envelope", new XElement(Soap + "Body",
            new XElement(Messages + "FindItemResponse", new XElement(Messages + "ResponseMessages",
                new XElement(Messages + "FindItemResponseMessage", new XAttribute("ResponseClass", responseClass),
                    messageText == null ? null : new XElement(Messages + "MessageText", messageText),
                    new XElement(Messages + "ResponseCode", responseCode),
                    rootFolder))))).ToString(SaveOptions.DisableFormatting), "text/xml; charset=utf-8");
}
