/*
 * Wraps calendar reads behind one shared credential object and makes sure its token is current
 * before each call reaches the data API. Every public read goes through EnsureAuthenticated,
 * directly or through GetCalendars. That method signs in interactively when there is no serialized
 * token cache, and refreshes silently when there is one, but only once the token is near expiry.
 * When a timeline is passed, the refreshed credentials are copied onto it and saved through the
 * message client. GetSelectedCalendarsWithItems streams one result per chosen calendar.
 */
#pragma warning disable CS0618 // Type or member is obsolete

using ClientPlugins.Timelines.ExchangeCalendar;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Client.Timelines;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Plugins.Timelines.Controls;
using Finkit.ManicTime.Shared.Helpers;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class Office365CalendarService
{
    private readonly Office365Authentication _office365Authentication;
    /// <summary>
    /// The methods below read the access token from this object right after authenticating.
    /// </summary>
    private readonly Office365Credentials _globCredentials;
    private readonly TimelinesMessageClient _timelinesMessageClient;
    private readonly DataAccessApi _dataAccessApi;

    public Office365CalendarService(Office365Credentials globCredentials, Office365Authentication authentication, TimelinesMessageClient timelinesMessageClient, DataAccessApi dataAccessApi)
    {
        _globCredentials = globCredentials;
        _office365Authentication = authentication;
        _timelinesMessageClient = timelinesMessageClient;
        _dataAccessApi = dataAccessApi;
    }

    /// <summary>
    /// Gets the items for a range
    /// </summary>
    public async IAsyncEnumerable<CalendarWithItems> GetSelectedCalendarsWithItems(DateTime from, DateTime to, ExchangeCalendarTimeline timeline = null)
    {
        await EnsureAuthenticated(timeline).ConfigureAwait(false);

        var calendarItems = await _dataAccessApi.GetCalendars(_globCredentials.AccessToken).ConfigureAwait(false);

        // A missing timeline or a null selection gives an empty list, which falls through to the
        // default-calendar branch.
        var selectedCalendars = timeline is null || timeline.SelectedCalendars is null ? [] : timeline.SelectedCalendars.ToList();

        // With no selection, only calendars flagged IsDefault are used. If the selected ids match
        // no fetched calendar, the list is empty and nothing is yielded.
        var calendars = selectedCalendars.Any()
            ? calendarItems.Where(a => selectedCalendars.Contains(a.Id)).ToList()
            : calendarItems.Where(a => a.IsDefault).ToList();

        foreach (var calendar in calendars)
        {
            // Calendars are fetched one after another, and each calendar's items are fully
            // buffered before its result is yielded.
            var items = await _dataAccessApi.GetCalendarItemsForCalendar(_globCredentials.AccessToken, calendar.Id, from, to).ToArrayAsync();

            yield return new CalendarWithItems(calendar, items);
        }
    }

    /// <summary>
    /// Gets all the calendars
    /// </summary>
    public async Task<Office365CalendarData[]> GetCalendars(ExchangeCalendarTimeline timeline = null)
    {
        await EnsureAuthenticated(timeline).ConfigureAwait(false);

        return await _dataAccessApi.GetCalendars(_globCredentials.AccessToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Gets the Calendar items for presentation
    /// </summary>
    public async Task<Office365CalendarViewModelItem[]> GetCalendarViewModelItems()
    {
        // No timeline is passed, so a refresh triggered here is not saved to any timeline.
        var calendars = await GetCalendars().ConfigureAwait(false);
        return calendars.Select(ca =>
        {
            return new Office365CalendarViewModelItem
            {
                Id = ca.Id,
                Name = ca.Name,
                IsChecked = false,
                CalendarColor = ClientColorHelper.FromArgb(ca.Color.IsNullOrEmpty() ? Office365DefaultCalendarColor.Get() : ColorHelper.ToArgb(ca.Color))
            };
        }).ToArray();
    }

    /// <summary>
    /// Gets the timezone setting.
    /// </summary>
    public async Task<Office365TimeZone> GetTimezoneSetting(ExchangeCalendarTimeline timeline = null)
    {
        await EnsureAuthenticated(timeline).ConfigureAwait(false);

        return await _dataAccessApi.GetCalendarTimeZoneSetting(_globCredentials.AccessToken).ConfigureAwait(false);
    }

    private async Task EnsureAuthenticated(ExchangeCalendarTimeline timeline, CancellationToken cancellationToken = default)
    {
        // Renews when the token expires within GlobalTokenExpireTime minutes of now. For example,
        // with a 5-minute margin, a token valid for 3 more minutes is renewed. ValidUntil is
        // compared against UtcNow, so it is treated as UTC.
        if (_globCredentials.ValidUntil < DateTime.UtcNow.Add(new TimeSpan(0, ExchangeCalendarDayViewLoader.GlobalTokenExpireTime, 0)))
        {
            // A null cache means there is no earlier sign-in to refresh from, so the user must
            // authenticate interactively.
            if (_globCredentials.SerializedTokenCache == null)
            {
                await _office365Authentication.AuthenticateAsync(cancellationToken).ConfigureAwait(false);
            }
            else
            {
                await _office365Authentication.RefreshTokenSilentlyAsync(false, cancellationToken).ConfigureAwait(false);
            }

            if (timeline != null)
            {
                await SaveCredentialsToTimeline(timeline).ConfigureAwait(false);
            }
        }
    }

    private async Task SaveCredentialsToTimeline(ExchangeCalendarTimeline timeline)
    {
        timeline.AccessToken = _globCredentials.AccessToken;
        timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(_globCredentials.ValidUntil);
        // Converts each element of the token cache to an int for storage on the timeline.
        timeline.SerializedTokenCache = _globCredentials.SerializedTokenCache.Select(x => (int)x).ToArray();
        timeline.SerializedTokenCacheFormat = _globCredentials.SerializedTokenCacheFormat;

        var savedTimeline = await _timelinesMessageClient.SaveTimeline(timeline, CancellationToken.None).ConfigureAwait(false);
        // Copies the saved timestamp back, so the in-memory timeline matches the version that was
        // just stored.
        timeline.Timestamp = savedTimeline.Timestamp;
    }
}
