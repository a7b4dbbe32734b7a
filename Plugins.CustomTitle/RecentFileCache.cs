/*
 * Keeps at most one document per window and returns it while the same window and application still
 * match, otherwise dropping it. A retry counter limits repeated attempts, and each counted retry
 * also discards the cached entry.
 */
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle
{
    public class RecentFileCache
    {
        private DocumentCacheEntry? _documentCache = null;
        public int _retryCount = 0;
        public void Cache(ApplicationInfo applicationInfo, DocumentInfo documentInfo)
        {
            _documentCache =  new DocumentCacheEntry(applicationInfo, documentInfo, DocumentCacheOption.CacheFileWithJumpListOnly);
        }

        public DocumentInfo? GetOrClearFromCache(ApplicationInfo applicationInfo)
        {
            if (_documentCache == null)
                return null;

            if (_documentCache.MatchesApplication(applicationInfo))
                return _documentCache.Document;

            // A mismatch clears both the entry and the retry count, so a different window starts
            // again from zero retries.
            _documentCache = null;
            _retryCount = 0;
            return null;
        }

        /// <summary>
        /// Checks if retry counter has exceeded the limit.
        /// </summary>
        /// <param name="incrementCounter">True if counter should be incremented.</param>
        /// <returns>True if retry count has been exceeded.</returns>
        public bool CheckJumpListFileRetryExceeded(bool incrementCounter = true)
        {
            if (incrementCounter)
            {
                _documentCache = null;
                _retryCount++;
            }

            // With the default argument, the eleventh call is the first to return true, since the
            // count then reaches 11.
            return _retryCount > 10;
        }

        internal class DocumentCacheEntry : DocumentCache
        {
            public nint CachedWindowHandle { get; set; }
            public DocumentCacheEntry(ApplicationInfo applicationInfo, DocumentInfo documentInfo, DocumentCacheOption option) : base(applicationInfo, documentInfo, option)
            {
                CachedWindowHandle = applicationInfo.WindowHandle;
            }

            public bool MatchesApplication(ApplicationInfo applicationInfo)
            {
                // The entry must still be current and hold the same window handle before the base
                // match is consulted.
                if (IsUpToDate() && applicationInfo.WindowHandle.Equals(CachedWindowHandle))
                    return base.IsMatch(applicationInfo);

                return false;
            }
        }
    }
}
