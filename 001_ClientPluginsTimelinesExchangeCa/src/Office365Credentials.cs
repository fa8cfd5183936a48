/*
 * Holds one account's sign-in state: token expiry, access token, username and a serialized token
 * cache with its format label. It is filled either from a fresh MSAL AuthenticationResult or
 * restored from values stored on an ExchangeCalendarTimeline, with each path overwriting the
 * shared properties.
 */
using System;
using System.Linq;
using Microsoft.Identity.Client;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class Office365Credentials
{
    internal DateTimeOffset ValidUntilUtc { get; private set; }
    internal string AccessToken { get; private set; }
    internal string Email { get; private set; }
    internal byte[] SerializedTokenCache { get; private set; }
    internal string SerializedTokenCacheFormat { get; private set; }

    /// <summary>
    /// Leaves SerializedTokenCacheFormat null.
    /// </summary>
    public Office365Credentials(DateTimeOffset validUntilUtc, string accessToken, string email, byte[] serializedTokenCache)
    {
        ValidUntilUtc = validUntilUtc;
        SerializedTokenCache = serializedTokenCache;
        Email = email;
        AccessToken = accessToken;
    }

    public Office365Credentials() { }

    public void SetGlobalCredentials(AuthenticationResult authResult, byte[] serializedTokenCache, string serializedTokenCacheFormat)
    {
        // Converting to UTC makes the stored expiry independent of the result's offset.
        ValidUntilUtc             = authResult.ExpiresOn.ToUniversalTime();
        AccessToken               = authResult.AccessToken;
        Email                     = authResult.Account.Username;
        SerializedTokenCache      = serializedTokenCache;
        SerializedTokenCacheFormat = serializedTokenCacheFormat;
    }

    public void SetGlobalCredentialsFromTimelineOptions(ExchangeCalendarTimeline timeline)
    {
        try
        {
            ValidUntilUtc = DateTimeOffset.Parse(timeline.ValidUntilUtc);
        }
        catch (Exception ex) when (ex is FormatException || ex is ArgumentNullException)
        {
            // A missing or unparsable timestamp becomes the earliest possible expiry instead of
            // throwing.
            ValidUntilUtc = DateTimeOffset.MinValue;
        }

        // Email is not restored here and keeps whatever value it had before.
        AccessToken               = timeline.AccessToken;
        // Each stored element is cast to a byte to rebuild the cache array.
        SerializedTokenCache      = timeline.SerializedTokenCache.Select(a => (byte)a).ToArray();
        SerializedTokenCacheFormat = timeline.SerializedTokenCacheFormat;
    }
}
