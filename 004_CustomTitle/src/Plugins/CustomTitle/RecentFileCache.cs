using System;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle
{
    public class RecentFileCache
    {
        public int _retryCount;

        private CachedDocument _cache = null;

        public void Cache(ApplicationInfo applicationInfo, DocumentInfo documentInfo)
        {
            this._cache = new CachedDocument(applicationInfo, documentInfo, DocumentCacheOption.Window);
        }

        public DocumentInfo GetOrClearFromCache(ApplicationInfo applicationInfo)
        {
            if (this._cache is null)
            {
                return null;
            }

            if (this._cache.MatchesCurrentWindow(applicationInfo))
            {
                return this._cache.Document;
            }

            this._cache = null;
            this._retryCount = 0;
            return null;
        }

        /// <summary>
        ///     Try a retry check
        /// </summary>
        /// <param name="incrementCounter">Whether to increment the retry counter</param>
        /// <returns>Whether too many retries are attempted</returns>
        public bool CheckJumpListFileRetryExceeded(bool incrementCounter = true)
        {
            if (incrementCounter)
            {
                _cache = null;
                _retryCount = _retryCount + 1;
            }

            return _retryCount > 7;
        }

        internal class CachedDocument : DocumentCache
        {
            public nint WindowHandle { get; set; }

            public CachedDocument(
                ApplicationInfo applicationInfo,
                DocumentInfo documentInfo,
                DocumentCacheOption documentCacheOption)
                : base(applicationInfo, documentInfo, documentCacheOption)
            {
                WindowHandle = applicationInfo.WindowHandle;
            }


            public bool MatchesCurrentWindow(ApplicationInfo applicationInfo)
            {
                return IsUpToDate() && applicationInfo.WindowHandle.Equals(this.WindowHandle) && base.IsMatch(applicationInfo);
            }
        }
    }
}
