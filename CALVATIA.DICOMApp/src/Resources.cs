/*
 * Holds process-wide maps keyed by session id, access token or web connection key. Per session
 * they track view, storage and export status and the cancellation sources for storage and export
 * work; per token they keep bags of string and time pairs, and per connection the last access
 * time. Nothing here adds, expires or removes entries.
 */
using CALVATIA.DSP.Entities;
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace CALVATIA.DICOMApp
{
    /// <summary>
    /// The fields are public and not readonly, so assigning one replaces the whole map for every
    /// caller; ConcurrentDictionary makes only the per-entry calls thread-safe.
    /// </summary>
    public static class Resources
    {
        /// <summary>
        /// SessionId, ViewStatus
        /// </summary>
        public static ConcurrentDictionary<string, ViewStatus> ViewStatuses = new ConcurrentDictionary<string, ViewStatus>();

        /// <summary>
        /// SessionId, StorageStatus
        /// </summary>
        public static ConcurrentDictionary<string, StorageStatus> StorageStatuses = new ConcurrentDictionary<string, StorageStatus>();
        /// <summary>
        /// SessionId, CancellationTokenSource
        /// </summary>
        public static ConcurrentDictionary<string, CancellationTokenSource> StorageCancels = new ConcurrentDictionary<string, CancellationTokenSource>();



        /// <summary>
        /// SessionId, ExportStatus
        /// </summary>
        public static ConcurrentDictionary<string, ExportStatus> ExportStatuses = new ConcurrentDictionary<string, ExportStatus>();
        /// <summary>
        /// SessionId, CancellationTokenSource
        /// </summary>
        public static ConcurrentDictionary<string, CancellationTokenSource> ExportCancels = new ConcurrentDictionary<string, CancellationTokenSource>();



        /// <summary>
        /// AccessToken, Bag
        /// </summary>
        public static ConcurrentDictionary<string, ConcurrentBag<Tuple<string, DateTime>>> OTPs = new ConcurrentDictionary<string, ConcurrentBag<Tuple<string, DateTime>>>();

        /// <summary>
        /// Web connection key, last access (UTC)
        /// </summary>
        public static ConcurrentDictionary<string, DateTime> HTTPConnections = new ConcurrentDictionary<string, DateTime>();


    }

}
