/*
 * Obtains Office 365 access tokens with MSAL, interactively or silently from a token cache
 * restored from the shared credentials object, and writes each result back into that object. The
 * _credentialsCache field carries the serialized cache between MSAL's callbacks:
 * RefreshTokenSilentlyAsync loads it from the credentials, the before-access hook deserializes it
 * into MSAL, and the after-access hook re-serializes it when MSAL reports a change, so
 * SetGlobalCredentials receives the newest bytes. A silent attempt that needs user interaction
 * falls back to the interactive flow.
 */
using Finkit.ManicTime.Shared.Logging;
using Microsoft.Identity.Client;
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365Authentication
    {
        private readonly Office365Credentials _globalCredentials;

        private byte[] _credentialsCache;

        /// <summary>
        /// Format tag stored with the serialized bytes, matching SerializeMsalV3 in the
        /// after-access hook.
        /// </summary>
        private const string SerializedTokenCacheFormat = "MsalV3";

        public Office365Authentication(Office365Credentials globalCredentials)
        {
            _globalCredentials = globalCredentials;
        }

        public async Task AuthenticateAsync()
        {
            var publicClientApplication = PublicClientApplicationBuilder
                .Create("00000000-0000-0000-0000-000000000000")
                .WithRedirectUri("http://localhost")
                .Build();

            // No before-access hook here, so the interactive flow starts from an empty cache; only
            // the after-access hook captures what it produces.
            publicClientApplication.UserTokenCache.SetAfterAccess(CacheTokensAfterAccess);

            var result = await publicClientApplication
                .AcquireTokenInteractive(new[] { "https://outlook.office.com/.default" })
                .ExecuteAsync();

            _globalCredentials.SetGlobalCredentials(result, _credentialsCache, SerializedTokenCacheFormat);
        }

        public async Task RefreshTokenSilentlyAsync(bool shouldAuthenticate)
        {
            try
            {
                // Loaded before branching so that if MSAL reports no cache change, the stored
                // bytes are handed back unchanged.
                _credentialsCache = _globalCredentials.SerializedTokenCache;

                if (shouldAuthenticate)
                {
                    await AuthenticateAsync().ConfigureAwait(false);
                    return;
                }

                var publicClientApplication = PublicClientApplicationBuilder
                    .Create("00000000-0000-0000-0000-000000000000")
                    .WithRedirectUri("http://localhost")
                    .Build();

                // Registered before GetAccountsAsync so the account list comes from the restored
                // cache; with no stored accounts, FirstOrDefault yields null.
                publicClientApplication.UserTokenCache.SetBeforeAccess(OverwriteBeforeAccess);

                var accounts = await publicClientApplication.GetAccountsAsync().ConfigureAwait(false);

                // Registered after the account lookup, so the captured bytes reflect the silent
                // acquisition.
                publicClientApplication.UserTokenCache.SetAfterAccess(CacheTokensAfterAccess);

                var result = await publicClientApplication
                    .AcquireTokenSilent(new[] { "https://outlook.office.com/.default" }, accounts.FirstOrDefault())
                    .ExecuteAsync();

                _globalCredentials.SetGlobalCredentials(result, _credentialsCache, SerializedTokenCacheFormat);
            }
            catch (Exception ex)
            {
                // Only a UI-required failure triggers interactive sign-in, whose own exceptions
                // escape this catch; other errors are logged and the credentials stay as they
                // were.
                if (ex is MsalUiRequiredException)
                {
                    await AuthenticateAsync().ConfigureAwait(false);
                }
                else
                {
                    ApplicationLog.WriteError(ex);
                }
            }
        }

        /// <summary>
        /// With no stored bytes nothing is loaded; otherwise the MsalV3 format is tried first, then
        /// AdalV3, logging each failure and leaving the cache unloaded if both fail.
        /// </summary>
        private void OverwriteBeforeAccess(TokenCacheNotificationArgs args)
        {
            if (_credentialsCache != null)
            {
                try
                {
                    args.TokenCache.DeserializeMsalV3(_credentialsCache);
                }
                catch (Exception ex)
                {
                    ApplicationLog.WriteError(ex);

                    try
                    {
                        args.TokenCache.DeserializeAdalV3(_credentialsCache);
                    }
                    catch (Exception ex2)
                    {
                        ApplicationLog.WriteError(ex2);
                    }
                }
            }
        }

        private void CacheTokensAfterAccess(TokenCacheNotificationArgs args)
        {
            if (args.HasStateChanged)
            {
                _credentialsCache = args.TokenCache.SerializeMsalV3();
            }
        }
    }
}
