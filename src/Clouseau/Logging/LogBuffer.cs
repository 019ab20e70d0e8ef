/*
 * Keeps a fixed-capacity ring of LogEntry objects behind a reader-writer lock: Add writes at the
 * head slot and wraps around, so once the ring is full each new entry replaces the oldest one.
 * Every retrieval method takes the read lock, walks the ring from oldest to newest through
 * GetEntriesInternal, filters, and copies the result into a list before it releases the lock.
 * Export takes the same kind of snapshot under the lock, then writes a text, JSON or CSV file
 * after releasing it. Dispose releases the lock object, so it has to be the last call made on the
 * buffer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace MusicBeePlugin.Clouseau.Logging
{
    /// <summary>
    /// Thread-safe circular buffer of log entries. Overwrites the oldest entry when full.
    /// </summary>
    public class LogBuffer : IEnumerable<LogEntry>, IDisposable
    {
        /// <summary>
        /// Slots that have not been written yet, or that were wiped by Clear, stay null.
        /// </summary>
        private readonly LogEntry[] _buffer;
        private readonly int _maxSize;
        private readonly ReaderWriterLockSlim _lock;
        /// <summary>
        /// Index of the slot the next Add writes to. Once the ring is full, this is also the slot
        /// holding the oldest entry.
        /// </summary>
        private int _head;
        /// <summary>
        /// Number of valid entries, capped at _maxSize. While the ring is not full, it always
        /// equals _head.
        /// </summary>
        private int _count;
        /// <summary>
        /// Set by Dispose(bool) so that a second Dispose call does nothing.
        /// </summary>
        private bool _disposed;

        public int MaxSize => _maxSize;

        public int Count
        {
            get
            {
                // Reads the count under the read lock, so it never sees a value in the middle of
                // an Add or Clear.
                _lock.EnterReadLock();
                try { return _count; }
                finally { _lock.ExitReadLock(); }
            }
        }

        public LogBuffer(int maxSize = 10000)
        {
            // A zero size would make the modulo in Add divide by zero, so any non-positive size is
            // rejected here.
            if (maxSize <= 0)
                throw new ArgumentOutOfRangeException(nameof(maxSize), "Max size must be positive.");

            _maxSize = maxSize;
            _buffer = new LogEntry[maxSize];
            _lock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
            _head = 0;
            _count = 0;
        }

        /// <summary>
        /// Adds a new entry to the buffer. Overwrites oldest entry when buffer is full.
        /// </summary>
        public void Add(LogEntry entry)
        {
            if (entry == null)
                throw new ArgumentNullException(nameof(entry));

            _lock.EnterWriteLock();
            try
            {
                // Example with maxSize 3: four adds move _head 0→1→2→0→1. The fourth add
                // overwrites slot 0, and _count stays at 3.
                _buffer[_head] = entry;
                _head = (_head + 1) % _maxSize;
                if (_count < _maxSize)
                    _count++;
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Clears all entries from the buffer.
        /// </summary>
        public void Clear()
        {
            _lock.EnterWriteLock();
            try
            {
                // Nulling the slots drops the references to the old entries. Resetting _head and
                // _count to zero brings back the not-full state that GetEntriesInternal relies on.
                Array.Clear(_buffer, 0, _buffer.Length);
                _head = 0;
                _count = 0;
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        #region Retrieval Methods

        /// <summary>
        /// Gets all entries in chronological order.
        /// </summary>
        public IEnumerable<LogEntry> GetAll()
        {
            _lock.EnterReadLock();
            try
            {
                // GetEntriesInternal is a lazy iterator. Calling ToList inside the try makes it
                // run while the read lock is held. Otherwise the caller would enumerate the ring
                // after the lock is released, while Add could be changing it.
                return GetEntriesInternal().ToList();
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        /// <summary>
        /// Gets entries filtered by category.
        /// </summary>
        public IEnumerable<LogEntry> GetByCategory(string category)
        {
            // A null or empty category means no filter. The lock is not taken here because GetAll
            // takes it itself.
            if (string.IsNullOrEmpty(category))
                return GetAll();

            _lock.EnterReadLock();
            try
            {
                return GetEntriesInternal()
                    .Where(e => string.Equals(e.Category, category, StringComparison.OrdinalIgnoreCase))
                    .ToList();
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        /// <summary>
        /// Gets entries filtered by multiple categories.
        /// </summary>
        public IEnumerable<LogEntry> GetByCategories(IEnumerable<string> categories)
        {
            if (categories == null || !categories.Any())
                return GetAll();

            // The set is built before taking the lock, which keeps the locked section short. Its
            // comparer makes category matching case-insensitive, like GetByCategory.
            var categorySet = new HashSet<string>(categories, StringComparer.OrdinalIgnoreCase);

            _lock.EnterReadLock();
            try
            {
                return GetEntriesInternal()
                    .Where(e => categorySet.Contains(e.Category))
                    .ToList();
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        /// <summary>
        /// Gets entries filtered by level.
        /// </summary>
        public IEnumerable<LogEntry> GetByLevel(string level)
        {
            if (string.IsNullOrEmpty(level))
                return GetAll();

            _lock.EnterReadLock();
            try
            {
                return GetEntriesInternal()
                    .Where(e => string.Equals(e.Level, level, StringComparison.OrdinalIgnoreCase))
                    .ToList();
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        /// <summary>
        /// Gets entries at or above a certain level.
        /// </summary>
        /// <param name="minLevel">Minimum level: "Debug", "Info", "Warn", "Error"</param>
        public IEnumerable<LogEntry> GetByMinLevel(string minLevel)
        {
            // An unknown or null minLevel ranks as Info. Example: "Warn" gives 2, which keeps
            // Warn, Warning and Error entries. An entry with the level "Trace" ranks as 1 and is
            // dropped.
            int minLevelValue = GetLevelValue(minLevel);

            _lock.EnterReadLock();
            try
            {
                return GetEntriesInternal()
                    .Where(e => GetLevelValue(e.Level) >= minLevelValue)
                    .ToList();
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        /// <summary>
        /// Search entries using text matching.
        /// </summary>
        public IEnumerable<LogEntry> Search(string searchText, bool ignoreCase = true)
        {
            if (string.IsNullOrEmpty(searchText))
                return GetAll();

            // This comparison applies to every field that MatchesSearch checks.
            var comparison = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

            _lock.EnterReadLock();
            try
            {
                return GetEntriesInternal()
                    .Where(e => MatchesSearch(e, searchText, comparison))
                    .ToList();
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        /// <summary>
        /// Search entries using regex pattern.
        /// </summary>
        public IEnumerable<LogEntry> SearchRegex(string pattern, RegexOptions options = RegexOptions.IgnoreCase)
        {
            if (string.IsNullOrEmpty(pattern))
                return GetAll();

            Regex regex;
            try
            {
                // An invalid pattern makes the Regex constructor throw ArgumentException. That
                // case returns no entries, while an empty pattern returns all of them.
                regex = new Regex(pattern, options);
            }
            catch (ArgumentException)
            {
                return Enumerable.Empty<LogEntry>();
            }

            _lock.EnterReadLock();
            try
            {
                return GetEntriesInternal()
                    .Where(e => MatchesRegex(e, regex))
                    .ToList();
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        /// <summary>
        /// Gets entries within a time range.
        /// </summary>
        public IEnumerable<LogEntry> GetByTimeRange(DateTime start, DateTime end)
        {
            _lock.EnterReadLock();
            try
            {
                // Both ends of the range are inclusive. DateTime comparison uses ticks only and
                // ignores Kind, so start and end should use the same clock as the entry
                // timestamps.
                return GetEntriesInternal()
                    .Where(e => e.Timestamp >= start && e.Timestamp <= end)
                    .ToList();
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        /// <summary>
        /// Gets the most recent N entries.
        /// </summary>
        public IEnumerable<LogEntry> GetRecent(int count)
        {
            // A zero or negative count returns an empty sequence, not all entries.
            if (count <= 0)
                return Enumerable.Empty<LogEntry>();

            _lock.EnterReadLock();
            try
            {
                var allEntries = GetEntriesInternal().ToList();
                // Example: with 5 entries and count 3, this skips 2 and returns the newest 3,
                // oldest first. With count 10, it skips 0 and returns all 5.
                return allEntries.Skip(Math.Max(0, allEntries.Count - count)).ToList();
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        #endregion

        #region Export Methods

        /// <summary>
        /// Exports log entries to a file.
        /// </summary>
        /// <param name="path">Output file path</param>
        /// <param name="format">Export format: "Text", "Json", "Csv"</param>
        /// <param name="filter">Optional filter predicate</param>
        public void Export(string path, ExportFormat format, Func<LogEntry, bool> filter = null)
        {
            // An empty path is also rejected, and it also raises ArgumentNullException.
            if (string.IsNullOrEmpty(path))
                throw new ArgumentNullException(nameof(path));

            _lock.EnterReadLock();
            IEnumerable<LogEntry> entries;
            try
            {
                entries = GetEntriesInternal();
                if (filter != null)
                    entries = entries.Where(filter);
                // The filter delegate runs under the read lock while the list is built. The slower
                // file I/O below runs after the lock is released, so Add is blocked only while the
                // snapshot is taken.
                entries = entries.ToList();
            }
            finally
            {
                _lock.ExitReadLock();
            }

            // Ensure directory exists
            var directory = System.IO.Path.GetDirectoryName(path);
            // For a bare file name, GetDirectoryName yields an empty value, so no directory is
            // created and the file is written relative to the current directory.
            if (!string.IsNullOrEmpty(directory) && !System.IO.Directory.Exists(directory))
            {
                System.IO.Directory.CreateDirectory(directory);
            }

            switch (format)
            {
                case ExportFormat.Json:
                    ExportAsJson(path, entries);
                    break;
                case ExportFormat.Csv:
                    ExportAsCsv(path, entries);
                    break;
                case ExportFormat.Text:
                // Any value outside the defined members also falls back to plain text.
                default:
                    ExportAsText(path, entries);
                    break;
            }
        }

        #endregion

        #region Private Methods

        private IEnumerable<LogEntry> GetEntriesInternal()
        {
            // An empty buffer yields nothing, even if slots still hold stale references.
            if (_count == 0)
                yield break;

            int start;
            // While the ring is not full, entries sit in slots 0 to _count-1. Once it is full,
            // _head points at the oldest entry.
            if (_count < _maxSize)
            {
                start = 0;
            }
            else
            {
                start = _head;
            }

            for (int i = 0; i < _count; i++)
            {
                // Example with maxSize 3 after four adds: start is 1, so the slots read are 1, 2
                // and 0, which is oldest to newest.
                int index = (start + i) % _maxSize;
                // Null slots are skipped.
                if (_buffer[index] != null)
                    yield return _buffer[index];
            }
        }

        /// <summary>
        /// Checks Message, EventType, SourceFile, then each context value. A null field turns the
        /// comparison into a null int?, which counts as no match, so null fields are skipped
        /// without throwing.
        /// </summary>
        private bool MatchesSearch(LogEntry entry, string searchText, StringComparison comparison)
        {
            // Search in message, event type, and source file
            if (entry.Message?.IndexOf(searchText, comparison) >= 0)
                return true;
            if (entry.EventType?.IndexOf(searchText, comparison) >= 0)
                return true;
            if (entry.SourceFile?.IndexOf(searchText, comparison) >= 0)
                return true;

            // Search in context values
            if (entry.Context != null)
            {
                foreach (var value in entry.Context.Values)
                {
                    var strValue = value?.ToString();
                    // Context values are matched through their ToString text. Null values are
                    // skipped.
                    if (strValue?.IndexOf(searchText, comparison) >= 0)
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Checks the same fields in the same order as MatchesSearch, but tests each one with the
        /// compiled regex. Null fields and null context values are never passed to IsMatch.
        /// </summary>
        private bool MatchesRegex(LogEntry entry, Regex regex)
        {
            if (entry.Message != null && regex.IsMatch(entry.Message))
                return true;
            if (entry.EventType != null && regex.IsMatch(entry.EventType))
                return true;
            if (entry.SourceFile != null && regex.IsMatch(entry.SourceFile))
                return true;

            if (entry.Context != null)
            {
                foreach (var value in entry.Context.Values)
                {
                    var strValue = value?.ToString();
                    if (strValue != null && regex.IsMatch(strValue))
                        return true;
                }
            }

            return false;
        }

        private int GetLevelValue(string level)
        {
            // Ranks levels for GetByMinLevel: Debug 0, Info 1, Warn and Warning 2, Error 3.
            // Matching ignores case, and null or unknown names rank as 1.
            switch (level?.ToLowerInvariant())
            {
                case "debug": return 0;
                case "info": return 1;
                case "warn":
                case "warning": return 2;
                case "error": return 3;
                default: return 1;
            }
        }

        private void ExportAsText(string path, IEnumerable<LogEntry> entries)
        {
            // The false argument overwrites an existing file rather than appending to it.
            using (var writer = new System.IO.StreamWriter(path, false, System.Text.Encoding.UTF8))
            {
                writer.WriteLine("mb_clouseau Event Log Export");
                writer.WriteLine($"Exported: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                writer.WriteLine(new string('=', 80));
                writer.WriteLine();

                foreach (var entry in entries)
                {
                    // Each entry is one ToString line, followed by indented key/value lines for
                    // its context and then a blank line.
                    writer.WriteLine(entry.ToString());
                    if (entry.Context != null && entry.Context.Count > 0)
                    {
                        foreach (var kvp in entry.Context)
                        {
                            writer.WriteLine($"    {kvp.Key}: {kvp.Value}");
                        }
                    }
                    writer.WriteLine();
                }
            }
        }

        private void ExportAsJson(string path, IEnumerable<LogEntry> entries)
        {
            // Writes an indented JSON array of the snapshot and leaves out null properties. The K
            // specifier adds the time zone offset for local timestamps.
            var json = Newtonsoft.Json.JsonConvert.SerializeObject(
                entries,
                Newtonsoft.Json.Formatting.Indented,
                new Newtonsoft.Json.JsonSerializerSettings
                {
                    DateFormatString = "yyyy-MM-ddTHH:mm:ss.fffK",
                    NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore
                });
            // Replaces any existing file with the whole JSON text in a single write.
            System.IO.File.WriteAllText(path, json, System.Text.Encoding.UTF8);
        }

        private void ExportAsCsv(string path, IEnumerable<LogEntry> entries)
        {
            using (var writer = new System.IO.StreamWriter(path, false, System.Text.Encoding.UTF8))
            {
                // Header
                writer.WriteLine("Timestamp,SequenceNumber,Level,Category,EventType,EventTypeValue,SourceFile,Message,Context");

                foreach (var entry in entries)
                {
                    // Context is written as compact JSON inside a single column. Because that JSON
                    // contains commas and quotes, EscapeCsv quotes it.
                    var contextStr = entry.Context != null && entry.Context.Count > 0
                        ? Newtonsoft.Json.JsonConvert.SerializeObject(entry.Context, Newtonsoft.Json.Formatting.None)
                        : "";

                    // The column order must stay in step with the header line above. The two
                    // numeric columns are written without escaping because they cannot contain
                    // separators.
                    writer.WriteLine($"{EscapeCsv(entry.Timestamp.ToString("yyyy-MM-dd HH:mm:ss.fff"))}," +
                                   $"{entry.SequenceNumber}," +
                                   $"{EscapeCsv(entry.Level)}," +
                                   $"{EscapeCsv(entry.Category)}," +
                                   $"{EscapeCsv(entry.EventType)}," +
                                   $"{entry.EventTypeValue}," +
                                   $"{EscapeCsv(entry.SourceFile)}," +
                                   $"{EscapeCsv(entry.Message)}," +
                                   $"{EscapeCsv(contextStr)}");
                }
            }
        }

        private string EscapeCsv(string value)
        {
            // Null and empty values both become an empty field.
            if (string.IsNullOrEmpty(value))
                return "";
            // A value is quoted only when it contains a comma, a double quote, CR or LF. Inner
            // quotes are doubled: say "hi" becomes "say ""hi""" in the file.
            if (value.Contains(",") || value.Contains("\"") || value.Contains("\n") || value.Contains("\r"))
            {
                return $"\"{value.Replace("\"", "\"\"")}\"";
            }
            return value;
        }

        #endregion

        #region IEnumerable Implementation

        public IEnumerator<LogEntry> GetEnumerator()
        {
            // Enumerates the list copy returned by GetAll, so a foreach over the buffer does not
            // hold the lock and sees no later Adds.
            return GetAll().GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion

        #region IDisposable Implementation

        public void Dispose()
        {
            // Follows the standard dispose pattern. SuppressFinalize tells the runtime not to run
            // a finalizer for this object.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                // The lock is released only on an explicit Dispose call, not when disposing is
                // false. Either way, _disposed is set.
                if (disposing)
                {
                    _lock?.Dispose();
                }
                _disposed = true;
            }
        }

        #endregion
    }

    /// <summary>
    /// File format of a log export.
    /// </summary>
    public enum ExportFormat
    {
        Text,
        Json,
        Csv
    }
}
