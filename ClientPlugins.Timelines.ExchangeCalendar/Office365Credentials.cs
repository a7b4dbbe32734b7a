/*
 * Holds the current Office 365 access token, its UTC expiry, the account email and the serialized
 * MSAL token cache with its format tag. It is filled either from an MSAL AuthenticationResult or
 * from values saved in the timeline options, and Office365Authentication reads
 * SerializedTokenCache to restore MSAL's cache.
 */
using Microsoft.Identity.Client;
using System;
using System.Linq;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365Credentials
    {
        internal DateTimeOffset ValidUntilUtc { get; private set; }

        internal string AccessToken { get; private set; }

        internal string Email { get; private set; }

        internal byte[] SerializedTokenCache { get; private set; }

        internal string SerializedTokenCacheFormat { get; private set; }

        /// <summary>
        /// SerializedTokenCacheFormat stays null with this constructor.
        /// </summary>
        public Office365Credentials(DateTimeOffset validUntilUtc, string accessToken, string email, byte[] serializedTokenCache)
        {
            ValidUntilUtc = validUntilUtc;
            AccessToken = accessToken;
            Email = email;
            SerializedTokenCache = serializedTokenCache;
        }

        public Office365Credentials()
        { }

        public void SetGlobalCredentials(AuthenticationResult authResult, byte[] serializedTokenCache, string serializedTokenCacheFormat)
        {
            // Converted so ValidUntilUtc carries a zero offset.
            ValidUntilUtc = authResult
                .ExpiresOn
                .ToUniversalTime();
            AccessToken = authResult.AccessToken;
            Email = authResult.Account.Username;
            SerializedTokenCache = serializedTokenCache;
            SerializedTokenCacheFormat = serializedTokenCacheFormat;
        }

        public void SetGlobalCredentialsFromTimelineOptions(ExchangeCalendarTimeline timeline)
        {
            try
            {
                ValidUntilUtc = DateTimeOffset.Parse(timeline.ValidUntilUtc);
            }
            catch (FormatException)
            {
                // An unparsable saved expiry becomes the earliest possible value rather than
                // failing.
                ValidUntilUtc = DateTimeOffset.MinValue;
            }

            // Email is not set here and keeps any earlier value.
            AccessToken = timeline.AccessToken;
            // Each saved element is narrowed to one byte.
            SerializedTokenCache = timeline.SerializedTokenCache.Select(x => (byte)x).ToArray();
            SerializedTokenCacheFormat = timeline.SerializedTokenCacheFormat;
        }
    }
}
