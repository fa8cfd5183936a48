/*
 * Obtains tokens for AuthenticationConstants.GraphScopes through MSAL and passes each result, with
 * the serialized token cache, to a shared Office365Credentials object. RefreshTokenSilentlyAsync
 * loads the stored cache into cacheBytes, then either signs in interactively or builds a client
 * whose before-access hook restores that cache and requests a silent token for the first cached
 * account. The after-access hook replaces cacheBytes whenever the cache changed, so
 * SetGlobalCredentials receives the latest bytes. A silent attempt that needs the user falls back
 * to interactive sign-in, and other failures are only logged.
 */
using Finkit.ManicTime.Shared.Logging;
using Microsoft.Identity.Client;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365Authentication
    {
        private readonly Office365Credentials globalCredentials;

        /// <summary>
        /// RefreshTokenSilentlyAsync fills this, the before-access hook reads it and the
        /// after-access hook replaces it.
        /// </summary>
        private byte[] cacheBytes;

        private const string msalSerializationFormat = "MsalV3";

        public Office365Authentication(Office365Credentials globalCredentials)
        {
            this.globalCredentials = globalCredentials;
        }

        public async Task AuthenticateAsync(CancellationToken cancellationToken)
        {
            IPublicClientApplication publicClientApplication = PublicClientApplicationBuilder.Create(Strings.GetString(17240)).WithAuthority(AadAuthorityAudience.AzureAdAndPersonalMicrosoftAccount, true).WithRedirectUri(Strings.GetString(16400))
                .Build();
            // With no before-access hook, sign-in starts from an empty cache and cacheBytes
            // receives its new contents.
            publicClientApplication.UserTokenCache.SetAfterAccess(msalSerializationCallback);
            AuthenticationResult result = await publicClientApplication.AcquireTokenInteractive(AuthenticationConstants.GraphScopes).ExecuteAsync(cancellationToken);
            globalCredentials.SetGlobalCredentials(result, cacheBytes, Strings.GetString(16506));
        }

        public async Task RefreshTokenSilentlyAsync(bool shouldAuthenticate = false, CancellationToken cancellationToken = default)
        {
            try
            {
                cacheBytes = globalCredentials.SerializedTokenCache;
                if (shouldAuthenticate)
                {
                    await AuthenticateAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                }
                else
                {
                    IPublicClientApplication publicClientApplication = PublicClientApplicationBuilder.Create(Strings.GetString(17007)).WithRedirectUri(Strings.GetString(16385)).Build();
                    // Must be set before GetAccountsAsync, the first cache read, or the stored
                    // accounts would not be loaded.
                    publicClientApplication.UserTokenCache.SetBeforeAccess(msalDeserializationCallback);
                    System.Collections.Generic.IEnumerable<IAccount> accounts = await publicClientApplication.GetAccountsAsync().ConfigureAwait(continueOnCapturedContext: false);
                    // Set only now, so it captures what the silent request writes to the cache.
                    publicClientApplication.UserTokenCache.SetAfterAccess(msalSerializationCallback);
                    // With no cached account FirstOrDefault yields null, and MSAL then throws
                    // MsalUiRequiredException, which leads to the interactive sign-in below.
                    AuthenticationResult result = await publicClientApplication.AcquireTokenSilent(AuthenticationConstants.GraphScopes, accounts.FirstOrDefault()).ExecuteAsync();
                    globalCredentials.SetGlobalCredentials(result, cacheBytes, Strings.GetString(16447));
                }
            }
            catch (MsalUiRequiredException)
            {
                await AuthenticateAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so callers keep their previous credentials.
                ApplicationLog.WriteError(ex);
            }
        }

        private void msalDeserializationCallback(TokenCacheNotificationArgs args)
        {
            if (cacheBytes == null)
            {
                // Nothing stored yet, so the cache stays empty.
                return;
            }
            try
            {
                args.TokenCache.DeserializeMsalV3(cacheBytes);
            }
            catch (Exception e2)
            {
                ApplicationLog.WriteError(e2);
                try
                {
                    // Bytes that fail as MsalV3 are retried as ADAL v3; if that also fails, both
                    // errors are logged and the cache stays empty.
                    args.TokenCache.DeserializeAdalV3(cacheBytes);
                }
                catch (Exception e3)
                {
                    ApplicationLog.WriteError(e3);
                }
            }
        }

        private void msalSerializationCallback(TokenCacheNotificationArgs args)
        {
            // When nothing changed, cacheBytes keeps the loaded bytes, which are then passed on
            // unchanged.
            if (args.HasStateChanged)
            {
                cacheBytes = args.TokenCache.SerializeMsalV3();
            }
        }
    }
}
