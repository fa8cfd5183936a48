using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Text;
using JumpList;
using JumpList.Automatic;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.TimeProviders;

namespace Plugins.CustomTitle
{
    public class JumpListRecentFileRetriever
    {
        private readonly TimeSpan historyRetainPeriod;
        private readonly TimeSpan jumpListCheckPeriod;
        private readonly string[] documentLessformatAppIds;
        private readonly Dictionary<string, AutomaticDestinationWithTimestamp> cache;
        private readonly LruCache<int, string> lastJumpList;
        private readonly object lockObject;
        private bool isInitialized;
        private bool isEnabled;

        public bool IsEnabled
        {
            get { return isEnabled; }
            private set { isEnabled = value; }
        }

        public void SetIsEnabled(bool enabled)
        {
            IsEnabled = enabled;

            if (enabled)
            {
                Initialize();
            }
        }

        public JumpListRecentFileRetriever()
        {
            // JumpList keeps most recently used files for each applicaition for period of 30 days
            this.historyRetainPeriod = TimeSpan.FromDays(30);
            this.jumpListCheckPeriod = TimeSpan.FromHours(4);
            //AcroRd32.exe is PDF viewer - This application amend recent document in jump list too late, so we will skip it to not return wrong recent file
            //ms-windows-store.exe is Microsoft Store - This application uri id to the application but it is not recent file, we will skip it
            this.documentLessformatAppIds = new[] {"AcroRd32.exe", "ms-windows-store.exe"};
            this.cache = new();
            this.lastJumpList = new(10, TimeSpan.FromHours(1));
            this.lockObject = new();
        }

        internal class RecentFileEntry
        {
            public string FilePath { get; }
            public string AppId { get; }
            public DateTime LastWriteTime { get; }

            public RecentFileEntry(string filePath, string appId, DateTime lastWriteTime)
            {
                FilePath = filePath;
                AppId = appId;
                LastWriteTime = lastWriteTime;
            }

            public static RecentFileEntry Create(string filePath, DateTime lastWriteTime)
            {
                var appId = Path.GetFileNameWithoutExtension(filePath);
                return new RecentFileEntry(filePath, appId, lastWriteTime);
            }
        }

        private (string AppId, string Path, DateTimeOffset? LastModified) _get(string fileName)
        {
            UpdateCache();
            return GetFromCache(fileName, cache.Values.ToArray());
        }

        private (string AppId, string Path, DateTimeOffset? LastModified) _get(AutomaticDestinationWithTimestamp jumpList, string fileName)
        {
            UpdateCache(jumpList);
            // UpdateCache puts a reloaded copy in the cache when the file changed; search that copy.
            jumpList = cache.GetValueOrDefault(jumpList.AutomaticDestination.AppId.AppId) ?? jumpList;
            var file = GetFromCache(fileName, [jumpList]);
            if (!file.IsNull())
            {
                return file;
            }
            return _get(fileName);
        }

        private AutomaticDestinationWithTimestamp GetCachedDestination(int key)
        {
            var jumpFileName = lastJumpList.GetValueOrDefault(key);
            if (jumpFileName == null)
            {
                return null;
            }
            return cache.GetValueOrDefault(jumpFileName);
        }

        /// <summary>
        ///     The path of the most recent jump list entry for the file name, trying first the jump
        ///     list that last answered for the process; the jump list that answers is remembered for
        ///     the process. IsRetrieved is false only when the lookup itself failed.
        /// </summary>
        public (string FilePath, bool IsRetrieved) GetRecentFilePathDocument(string fileName, int processId)
        {
            lock (lockObject)
            {
                try
                {
                    var jumpList = GetCachedDestination(processId);
                    var file = jumpList != null ? _get(jumpList, fileName) : _get(fileName);
                    if (!file.IsNull())
                    {
                        lastJumpList[processId] = file.AppId;
                    }
                    return (file.Path, true);
                }
                catch (Exception ex)
                {
                    ApplicationLog.WriteError(ex);
                    return (null, false);
                }
            }
        }

        /// <summary>
        ///     Retrieve the most recent jump list entry whose path matches the filename
        /// </summary>
        /// <param name="fileName">
        ///     The filename to match
        /// </param>
        /// <returns>
        ///     The app id, path and last modified time of the matching entry, or nulls
        /// </returns>
        private (string AppId, string Path, DateTimeOffset? LastModified) GetFromCache(
            string fileName, params AutomaticDestinationWithTimestamp[] cache)
        {
            var destLists = cache
                .SelectMany(dest => dest.AutomaticDestination.DestListEntries.Select(i => new {Item = i, dest.AutomaticDestination.AppId.AppId}))
                .Where(p => p.Item.Path.Contains(fileName, StringComparison.OrdinalIgnoreCase))
                .Select(p =>
                {
                    try
                    {
                        return new
                        {
                            p.Item.Path,
                            JumpFileName = Path.GetFileName(p.Item.Path),
                            p.Item.LastModified,
                            p.AppId
                        };
                    }
                    catch (Exception)
                    {
                        return null;
                    }
                })
                .Where(p => p != null)
                .Where(p => IsJumpListPathMatch(p.JumpFileName, fileName))
                .OrderByDescending(p => p.LastModified)
                .ToArray();

            var mostRecentDestList = destLists.FirstOrDefault();
            var appId = mostRecentDestList?.AppId;
            var path = mostRecentDestList?.Path;
            DateTimeOffset? lastModified = mostRecentDestList?.LastModified;
            return (appId, path, lastModified);
        }

        /// <summary>
        ///     Retrieve all automatic jump list files and update
        ///     the cache with the most recent copies of the
        ///     automatic jump list files
        /// </summary>
        private void UpdateCache(AutomaticDestinationWithTimestamp destinationWithTimestamp = null)
        {
            // Retrieve all Automatic Destination Jump List files
            var jumpFiles = GetJumpFileList(destinationWithTimestamp?.AutomaticDestination.SourceFile);

            foreach (var jumpFile in jumpFiles)
            {
                // If we have already cache the Jump File, check for update
                var cached = cache.GetValueOrDefault(jumpFile.AppId);
                if (cached != null)
                {
                    // Check if the cached version of this AutomaticDestination is newer than the on disk version
                    // If so, skip this jump list. If the on disk version is newer,
                    // load the new AutomaticDestination
                    // Source AD files are overwritten, not replaced, so we can't compare
                    // AD.Created times directly, but we can compare the file save time.
                    if (jumpFile.LastWriteTime <= cached.Timestamp)
                    {
                        continue;
                    }
                }

                // Load and cache the AutomaticDestination
                var ad = JumpList.JumpList.LoadAutoJumplist(jumpFile.FilePath);
                cache[jumpFile.AppId] = new AutomaticDestinationWithTimestamp(ad, jumpFile.LastWriteTime);
            }

            // Remove Automatic Destinations older than the history retain period from the cache
            var oldFiles = cache.Values
                .Where(p => p.Timestamp < Clock.System.DateTimeToday().Subtract(historyRetainPeriod))
                .Select(p => p.AutomaticDestination.AppId.AppId)
                .ToArray();
            foreach (var oldFile in oldFiles)
            {
                cache.Remove(oldFile);
            }
        }

        /// <summary>
        ///     Retrieves the given Automatic Destination jump file, or all recently
        ///     modified Automatic Destination jump files
        /// </summary>
        private RecentFileEntry[] GetJumpFileList(string jumpFileCachedPath)
        {
            string jumpFilePath;
            FileInfo jumpJsonFile = null;
            RecentFileEntry jumpFile = default;
            if (jumpFileCachedPath != null)
            {
                jumpFilePath = jumpFileCachedPath;
                jumpJsonFile = new FileInfo(jumpFilePath);
                jumpFile = RecentFileEntry.Create(jumpFilePath, jumpJsonFile.LastWriteTime);    
                return [jumpFile];
            }
            
            // Retrieve all the JumpList files from the automatic destinations folder
            jumpFilePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                @"Microsoft\Windows\Recent\AutomaticDestinations");

            var customDestinations = (new DirectoryInfo(jumpFilePath)).GetFiles("*-ms");

            // We need to transform the files into an easier to process type (RecentFileEntry)
            return customDestinations
                .Select(f => RecentFileEntry.Create(f.FullName, f.LastWriteTime))
                .Where(f => f.LastWriteTime > Clock.System.DateTimeToday().Subtract(historyRetainPeriod)
                            && !documentLessformatAppIds.Contains(f.AppId))
                .ToArray();
        }

        private void Initialize()
        {
            lock (lockObject)
            {
                if (isInitialized)
                {
                    return;
                }

                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                isInitialized = true;
            }
        }

        /// <summary>
        ///     Attempt to match the filename to an AutoDestList entry.
        ///     The entry matches if it equals the filename, or if it continues
        ///     the filename with a single peg starting with '@'.
        /// </summary>
        /// <param name="destlistFileName">The filename part of the AutoDestList Path field</param>
        /// <param name="fileName">The filename to match</param>
        /// <returns>
        ///     True if destlistFileName matches fileName, with or without a single peg after it.
        ///     False if not.
        /// </returns>
        internal static bool IsJumpListPathMatch(string destlistFileName, string fileName)
        {
            if (string.IsNullOrEmpty(destlistFileName)) return false;
            if (!destlistFileName.StartsWith(fileName, StringComparison.OrdinalIgnoreCase)) return false;

            // We didn't get a straight match, check for a peg starting the filename
            var remaining = destlistFileName[fileName.Length..];
            if ((!remaining.StartsWith('@')
                || remaining.LastIndexOf('@') != remaining.IndexOf('@'))
                && remaining != string.Empty) return false;

            return true;
        }
    }

    internal static class JumpListLookupExtensions
    {
        /// <summary>True when the lookup found no entry.</summary>
        public static bool IsNull(this (string AppId, string Path, DateTimeOffset? LastModified) file)
        {
            return file.Path == null;
        }
    }
}
