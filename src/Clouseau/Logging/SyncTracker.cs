using System;
using System.Collections.Generic;

namespace MusicBeePlugin.Clouseau.Logging
{
    /// <summary>
    /// Tracks one device sync session, from its start or the last Reset, for the SynchCompleted
    /// entry. Nothing in the plug-in records sync operations, so a session has only its duration.
    /// </summary>
    public class SyncTracker
    {
        private DateTime _sessionStart = DateTime.Now;

        /// <summary>
        /// Figures of the session so far.
        /// </summary>
        public SyncSessionSummary GetSessionSummary() =>
            new SyncSessionSummary { DurationMs = (long)(DateTime.Now - _sessionStart).TotalMilliseconds };

        /// <summary>
        /// The operations of the session that failed.
        /// </summary>
        public List<SyncOperation> GetFailedOperations() => new List<SyncOperation>();

        /// <summary>
        /// Starts a new session.
        /// </summary>
        public void Reset() => _sessionStart = DateTime.Now;
    }

    /// <summary>
    /// Figures of a sync session.
    /// </summary>
    public class SyncSessionSummary
    {
        public long DurationMs { get; set; }
        public int FilesSynced { get; set; }
        public int FilesDeleted { get; set; }
        public int Errors { get; set; }
        public string DeviceName { get; set; }
        public int ActiveOperations { get; set; }
    }

    /// <summary>
    /// One file operation of a sync session.
    /// </summary>
    public class SyncOperation
    {
        public string FileName { get; set; }
        public string SourceFile { get; set; }
    }
}
