using System;
using System.Linq;
using Microsoft.Identity.Client;

namespace ClientPlugins.Timelines.ExchangeCalendar;

/// <summary>
/// Represents the credentials required for accessing Office 365 services.
/// </summary>
public class Office365Credentials
{
    internal DateTimeOffset ValidUntil { get; private set; }
    
    internal string? AccessToken { get; private set; }
    
    internal string? Email { get; private set; }
    
    internal byte[]? SerializedTokenCache { get; private set; }
    
    internal string? SerializedTokenCacheFormat { get; private set; }

    /// <summary>
    /// Represents the credentials required for accessing Office 365 services using an autentication result from Microsoft Identity.
    /// </summary>
    /// <param name="validUntilUtc">The UTC expiration time of the credentials.</param>
    /// <param name="accessToken">The access token.</param>
    /// <param name="email">The email for which this credentials are for.</param>
    /// <param name="serializedTokenCache">Serialized token cache.</param>
    public Office365Credentials(DateTimeOffset validUntilUtc, string accessToken, string email, byte[] serializedTokenCache)
    {
        ValidUntil = validUntilUtc;
        AccessToken = accessToken;
        Email = email;
        SerializedTokenCache = serializedTokenCache;
    }

    /// <summary>
    /// Initializes an empty instance of the Office365Credentials class.
    /// </summary>
    public Office365Credentials()
    {
    }

    /// <summary>
    /// Sets global credentials to the provided values.
    /// </summary>
    /// <param name="authResult">The authentication result.</param>
    /// <param name="serializedTokenCache">Serialized token cache.</param>
    /// <param name="serializedTokenCacheFormat">The format of serialized token cache.</param>
    public void SetGlobalCredentials(AuthenticationResult authResult, byte[] serializedTokenCache, string serializedTokenCacheFormat)
    {
        ValidUntil = authResult.ExpiresOn.ToUniversalTime();
        AccessToken = authResult.AccessToken;
        Email = authResult.Account.Username;
        SerializedTokenCache = serializedTokenCache;
        SerializedTokenCacheFormat = serializedTokenCacheFormat;
    }

    /// <summary>
    /// Sets global credentials to the provided values.
    /// </summary>
    public void SetGlobalCredentialsFromTimelineOptions(ExchangeCalendarTimeline timeline)
    {
        try
        {
            ValidUntil = DateTimeOffset.Parse(timeline.ValidUntilUtc!);
        }
        catch (FormatException)
        {
            ValidUntil = DateTimeOffset.MinValue;
        }

        AccessToken = timeline.AccessToken;
        SerializedTokenCache = timeline.SerializedTokenCache?.Select(b => (byte)b).ToArray();
        SerializedTokenCacheFormat = timeline.SerializedTokenCacheFormat;
    }
}
