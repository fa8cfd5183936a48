/*
 * Reads Office 365 calendars, their items and the mailbox time zone through the data access API,
 * using the access token held in a shared credentials object. Every public read first runs the
 * token check, so the check must happen before any token is read. When a timeline is passed and a
 * refresh runs, the token state is copied onto that timeline and saved. The calendar view models
 * always take this path without a timeline, so nothing is persisted there.
 */
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;
using System.Linq;
using Finkit.ManicTime.Client.Main.Logic;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class Office365CalendarService
{
    private readonly Office365Authentication _authentication;

    private readonly Office365Credentials _globCredentials;


    private readonly TimelinesMessageClient _timelinesMessageClient;


    private readonly DataAccessApi _dataAccessApi;


    public Office365CalendarService(Office365Credentials globCredentials, Office365Authentication authentication,
        TimelinesMessageClient timelinesMessageClient, DataAccessApi dataAccessApi)
    {
        _globCredentials = globCredentials;
        _dataAccessApi = dataAccessApi;
        _timelinesMessageClient = timelinesMessageClient;
        _authentication = authentication;
    }

    /// <summary>
    /// The token counts as valid only if it expires at least six minutes from now. For example, at
    /// 10:00 an expiry of 10:05 fails the check and triggers a refresh. With no serialized cache,
    /// full authentication runs; otherwise a silent refresh runs. The timeline is updated only
    /// after a refresh, not on the early return.
    /// </summary>
    private async Task RefreshTokenCachesIfChanged(ExchangeCalendarTimeline timeline = null, CancellationToken token = default)
    {
        var isTokenValid =
            _globCredentials.ValidUntilUtc >= DateTimeOffset.UtcNow.Add(TimeSpan.FromMinutes(6));
        if (isTokenValid)
            return;

        if (_globCredentials.SerializedTokenCache is null)
        {
            await _authentication.AuthenticateAsync(token).ConfigureAwait(false);
        }
        else
        {

            await _authentication.RefreshTokenSilentlyAsync(cancellationToken: token).ConfigureAwait(false);
        }

        if (timeline is not null)
        {
            UpdateCredentialsBaseOnTimeline(timeline);
        }
    }

    /// <summary>
    /// The cache bytes are widened to an int array for the timeline. The save blocks on its result,
    /// and the returned timestamp is copied back so later saves of this timeline carry the saved
    /// version.
    /// </summary>
    private void UpdateCredentialsBaseOnTimeline(ExchangeCalendarTimeline timeline)
    {
        timeline.AccessToken = _globCredentials.AccessToken;
        timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(_globCredentials.ValidUntilUtc);
        timeline.SerializedTokenCache = _globCredentials.SerializedTokenCache.Select(i => (int)i).ToArray();
        timeline.SerializedTokenCacheFormat = _globCredentials.SerializedTokenCacheFormat;
        var savedTimeline = _timelinesMessageClient.SaveTimeline(timeline, CancellationToken.None).Result;
        timeline.Timestamp = savedTimeline.Timestamp;
    }


    /// <summary>
    /// The body runs lazily, so the token refresh happens on the first enumeration, not at the
    /// call. Selected IDs filter the calendars; a null timeline or an empty selection falls back to
    /// calendars flagged as default. Each calendar's items are fully buffered before that calendar
    /// is yielded.
    /// </summary>
    public async IAsyncEnumerable<CalendarWithItems> GetSelectedCalendarsWithItems(DateTime from, DateTime to, ExchangeCalendarTimeline timeline = null)
    {
        await RefreshTokenCachesIfChanged(timeline).ConfigureAwait(false);
        var calendars =
            await _dataAccessApi.GetCalendars(_globCredentials.AccessToken).ConfigureAwait(false);


        var selectedCalendarIds = timeline?.SelectedCalendars;
        var selectedCalendars = !EnumerableHelper.IsNullOrEmpty(selectedCalendarIds)
            ? calendars.Where(c => selectedCalendarIds.Contains(c.Id)).ToList()
            : calendars.Where(c => c.IsDefault).ToList();

        foreach (var calendar in selectedCalendars)
        {
            yield return new CalendarWithItems(calendar, await GetCalendarItems(calendar.Id, from, to).ToArrayAsync());
        }

        // Every item is read with the current shared token, which is not refreshed again
        // mid-enumeration.
        async IAsyncEnumerable<CalendarItem> GetCalendarItems(string calendarId, DateTime start, DateTime end)
        {
            await foreach (var item in _dataAccessApi.GetCalendarItemsForCalendar(_globCredentials.AccessToken, calendarId, start, end).ConfigureAwait(false))
            {
                yield return item;
            }
        }
    }


    public async Task<Office365CalendarData[]> GetCalendars(ExchangeCalendarTimeline timeline = null)
    {

        await RefreshTokenCachesIfChanged(timeline).ConfigureAwait(false);
        var data = await _dataAccessApi.GetCalendars(_globCredentials.AccessToken).ConfigureAwait(false);
        return data;
    }


    /// <summary>
    /// Every calendar starts checked. A null or empty color falls back to the default calendar
    /// color.
    /// </summary>
    public async Task<Office365CalendarViewModelItem[]> GetCalendarViewModelItems()
    {
        return (await GetCalendars())
            .Select(i => new Office365CalendarViewModelItem
            {

                Id = i.Id,
                Name = i.Name,
                IsChecked = true,
                CalendarColor = ClientColorHelper.FromArgb((i.Color?.IsNullOrEmpty() ?? true) ? Office365DefaultCalendarColor.Get() : ColorHelper.ToArgb(i.Color))
            })
            .ToArray();
    }


    public async Task<Office365TimeZone> GetTimezoneSetting(ExchangeCalendarTimeline timeline = null)
    {
        // The refresh happens first because the time zone request needs a token that is still
        // valid.
        await RefreshTokenCachesIfChanged(timeline).ConfigureAwait(false);
        var data = await _dataAccessApi.GetCalendarTimeZoneSetting(_globCredentials.AccessToken).ConfigureAwait(false);
        return data;
    }
}
