/*
 * Obtains Microsoft Graph calendar tokens through MSAL and hands each result, with a serialized
 * token cache, to the shared Office365Credentials. RefreshTokenSilentlyAsync is the main entry
 * point: it loads the cache held by the credentials, then either signs in interactively when asked
 * or tries a silent token for the first cached account. The tokenCache field links these steps:
 * CacheLoad feeds it into MSAL, CacheSave replaces it after a change, and SetGlobalCredentials
 * receives its latest value. A silent attempt that needs user interaction falls back to
 * interactive sign-in; any other failure is only logged.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Logging;
using Microsoft.Identity.Client;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public static class AuthenticationConstants
    {
        public const string ClientId = @"<client-id>";
        public const string ReplyUri = @"http://localhost";
        public static string[] GraphScopes = { @"Calendars.Read", @"User.Read", @"offline_access", @"openid" };
    }

    public class Office365Authentication
    {
        readonly Office365Credentials globalCredentials;

        /// <summary>
        /// Holds the serialized MSAL cache shared between the callbacks and the credential update;
        /// null means there is nothing to load.
        /// </summary>
        byte[] tokenCache;

        public Office365Authentication(Office365Credentials globalCredentials)
        {
            this.globalCredentials = globalCredentials;
        }

        const string cacheFormat = "MsalV3";

        public async Task AuthenticateAsync(CancellationToken cancellationToken)
        {
            var app = PublicClientApplicationBuilder.Create(AuthenticationConstants.ClientId)
                .WithAuthority(AadAuthorityAudience.AzureAdMultipleOrgs, true)
                .WithRedirectUri(AuthenticationConstants.ReplyUri)
                .Build();
            // Only an after-access hook is set here, so interactive sign-in starts from an empty
            // cache, and any change it makes is serialized into tokenCache before
            // SetGlobalCredentials runs.
            app.UserTokenCache.SetAfterAccess(CacheSave);
            var credentials = await app
                .AcquireTokenInteractive(AuthenticationConstants.GraphScopes)
                .ExecuteAsync(cancellationToken);
            globalCredentials.SetGlobalCredentials(credentials, tokenCache, cacheFormat);
        }

        public async Task RefreshTokenSilentlyAsync(bool shouldAuthenticate, CancellationToken cancellationToken)
        {
            try
            {
                tokenCache = globalCredentials.SerializedTokenCache;
                if (shouldAuthenticate)
                {
                    await AuthenticateAsync(cancellationToken).ConfigureAwait(false);
                    return;
                }

                var app = PublicClientApplicationBuilder.Create(@"28b17914-f7f4-48f8-b77a-9741bfaf9348")
                    .WithRedirectUri(AuthenticationConstants.ReplyUri)
                    .Build();
                // The load hook must be registered before GetAccountsAsync so that the stored
                // cache is read and its accounts are found; the save hook is added next to capture
                // changes made by the silent acquisition.
                app.UserTokenCache.SetBeforeAccess(CacheLoad);
                var accounts = await app.GetAccountsAsync().ConfigureAwait(false);
                app.UserTokenCache.SetAfterAccess(CacheSave);
                var credentials = await app.AcquireTokenSilent(AuthenticationConstants.GraphScopes, accounts.FirstOrDefault()).ExecuteAsync();
                globalCredentials.SetGlobalCredentials(credentials, tokenCache, cacheFormat);
            }
            catch (Exception ex)
            {
                switch (ex)
                {
                    // MSAL throws this exception when a token cannot be obtained without the user,
                    // so interactive sign-in runs instead.
                    case MsalUiRequiredException _:
                    {
                        await AuthenticateAsync(cancellationToken).ConfigureAwait(false); break;
                    }
                    default:
                        ApplicationLog.WriteError(ex);
                        break;
                }
            }
        }

        void CacheLoad(TokenCacheNotificationArgs args)
        {
            if (tokenCache != null)
            {
                try
                {
                    // Tries the MSAL v3 format first and, if that throws, the ADAL v3 format; both
                    // failures are logged, and the cache stays unfilled instead of the call
                    // failing.
                    args.TokenCache.DeserializeMsalV3(tokenCache);
                }
                catch (Exception ex)
                {
                    ApplicationLog.WriteError(ex);
                    try
                    {
                        args.TokenCache.DeserializeAdalV3(tokenCache);
                    }
                    catch (Exception e)
                    {
                        ApplicationLog.WriteError(e);
                    }
                }
            }
        }

        void CacheSave(TokenCacheNotificationArgs args)
        {
            // Reserializes only when MSAL reports a change, so plain reads leave tokenCache as it
            // was loaded.
            if (args.HasStateChanged)
            {
                tokenCache = args.TokenCache.SerializeMsalV3();
            }
        }
    }
}
