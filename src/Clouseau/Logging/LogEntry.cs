using System;
using System.Collections.Generic;
using System.Threading;

namespace MusicBeePlugin.Clouseau.Logging
{
    /// <summary>
    /// A single log record held by the LogBuffer.
    /// </summary>
    public class LogEntry
    {
        /// <summary>
        /// Shared by all entries across threads; Interlocked keeps numbers unique even when entries
        /// are created concurrently.
        /// </summary>
        private static long _sequenceCounter = 0;

        /// <summary>
        /// Timestamp when the entry was created.
        /// </summary>
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// Monotonically increasing sequence number for ordering entries with identical timestamps.
        /// </summary>
        public long SequenceNumber { get; set; }

        /// <summary>
        /// Category/stream type (e.g., "Library", "Playback", "Metadata", "System", "Error").
        /// </summary>
        public string Category { get; set; }

        /// <summary>
        /// The event type name (e.g., TrackChanged, PlayerStateChanged).
        /// </summary>
        public string EventType { get; set; }

        /// <summary>
        /// The numeric value of the event type.
        /// </summary>
        public int EventTypeValue { get; set; }

        /// <summary>
        /// Log level: "Info", "Warn", "Error", "Debug".
        /// </summary>
        public string Level { get; set; }

        /// <summary>
        /// Source file where the event originated (e.g., "mb_clouseau.cs").
        /// </summary>
        public string SourceFile { get; set; }

        /// <summary>
        /// Human-readable message describing the event.
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// Additional context data as key-value pairs.
        /// </summary>
        public Dictionary<string, object> Context { get; set; }

        public LogEntry()
        {
            Timestamp = DateTime.Now;
            Context = new Dictionary<string, object>();
            Level = "Info";
            // Assigned at construction, not when the entry is added, so the buffer order follows
            // Add order, and SequenceNumber follows creation order; the two can differ.
            SequenceNumber = Interlocked.Increment(ref _sequenceCounter);
        }
        public LogEntry(string category, string eventType, int eventTypeValue, string message, string level = "Info")
            : this()
        {
            Category = category;
            EventType = eventType;
            EventTypeValue = eventTypeValue;
            Message = message;
            // An explicit null level overrides the "Info" default set by this().
            Level = level;
        }

        /// <summary>
        /// Adds a context value to the entry.
        /// </summary>
        public LogEntry WithContext(string key, object value)
        {
            // Context can be set to null through the public setter, so it is recreated here. An
            // existing key is overwritten rather than duplicated.
            if (Context == null)
                Context = new Dictionary<string, object>();
            Context[key] = value;
            return this;
        }

        /// <summary>
        /// Sets the source file.
        /// </summary>
        public LogEntry WithSourceFile(string sourceFile)
        {
            SourceFile = sourceFile;
            return this;
        }

        /// <summary>
        /// Sets the log level.
        /// </summary>
        public LogEntry WithLevel(string level)
        {
            Level = level;
            return this;
        }

        /// <summary>
        /// Returns a string representation for text export.
        /// </summary>
        public override string ToString()
        {
            var sourceInfo = string.IsNullOrEmpty(SourceFile) ? "" : $" [{SourceFile}]";
            return $"[{Timestamp:HH:mm:ss.fff}] [{Level}] [{Category}] {EventType}: {Message}{sourceInfo}";
        }

        /// <summary>
        /// Resets the sequence counter.
        /// </summary>
        internal static void ResetSequenceCounter()
        {
            // The next entry created gets 1 again, so sequence numbers stay unique only between
            // resets.
            Interlocked.Exchange(ref _sequenceCounter, 0);
        }
    }

}
