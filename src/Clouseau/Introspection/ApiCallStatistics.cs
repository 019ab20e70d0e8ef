using System;
using System.Threading;
using MusicBeePlugin.Clouseau.Core;

namespace MusicBeePlugin.Clouseau.Introspection
{
    /// <summary>
    /// Tracks call statistics for a single API method.
    /// </summary>
    public class ApiCallStatistics
    {
        private long _callCount;
        private long _errorCount;
        private long _totalDurationMs;
        private long _maxDurationMs;
        /// <summary>
        /// long.MaxValue marks "no call recorded yet" so the first duration always becomes the
        /// minimum; MinDurationMs reports 0 while this sentinel is still in place.
        /// </summary>
        private long _minDurationMs = long.MaxValue;
        private readonly object _lock = new object();

        public ApiCallStatistics(string methodName)
        {
            MethodName = methodName;
            // Set at construction, so CallsPerSecond counts from when this object was created
            // rather than from the first RecordCall.
            FirstCallTime = DateTime.Now;
            IsWrapped = true;
        }

        /// <summary>
        /// Method name.
        /// </summary>
        public string MethodName { get; }

        /// <summary>
        /// First call time.
        /// </summary>
        public DateTime FirstCallTime { get; private set; }

        /// <summary>
        /// Last call time.
        /// </summary>
        public DateTime LastCallTime { get; private set; }

        /// <summary>
        /// Whether this method is wrapped with instrumentation.
        /// </summary>
        public bool IsWrapped { get; set; }

        /// <summary>
        /// Total call count.
        /// </summary>
        public long CallCount => Interlocked.Read(ref _callCount);

        /// <summary>
        /// Error count.
        /// </summary>
        public long ErrorCount => Interlocked.Read(ref _errorCount);

        /// <summary>
        /// Total duration in milliseconds.
        /// </summary>
        public long TotalDurationMs => Interlocked.Read(ref _totalDurationMs);

        /// <summary>
        /// Maximum single call duration in milliseconds.
        /// </summary>
        public long MaxDurationMs => Interlocked.Read(ref _maxDurationMs);

        /// <summary>
        /// Minimum single call duration in milliseconds.
        /// </summary>
        public long MinDurationMs
        {
            // Read once, so a Reset between the sentinel test and the read cannot show the sentinel.
            get
            {
                var min = Interlocked.Read(ref _minDurationMs);
                return min == long.MaxValue ? 0 : min;
            }
        }

        /// <summary>
        /// Average call duration in milliseconds.
        /// </summary>
        public double AverageDurationMs => CallCount > 0 ? (double)TotalDurationMs / CallCount : 0;

        /// <summary>
        /// Calls per second (based on time since first call).
        /// </summary>
        public double CallsPerSecond
        {
            // Rate over the whole lifetime: 30 calls with FirstCallTime 60 seconds ago gives 0.5
            // per second, so bursts are flattened into the average.
            get
            {
                var seconds = (DateTime.Now - FirstCallTime).TotalSeconds;
                return seconds > 0 ? CallCount / seconds : 0;
            }
        }

        /// <summary>
        /// Records a call with its duration.
        /// </summary>
        public void RecordCall(long durationMs, bool hadError)
        {
            // Count and total are updated atomically but separately, so a reader between these
            // lines can see an average computed from a count that already includes this call and a
            // total that does not yet.
            Interlocked.Increment(ref _callCount);
            Interlocked.Add(ref _totalDurationMs, durationMs);

            if (hadError)
                Interlocked.Increment(ref _errorCount);

            // Update min/max (not atomic but close enough for statistics)
            lock (_lock)
            {
                // Max and min are compared and written only under _lock; two concurrent callers
                // could otherwise both pass the test and the smaller value could win.
                if (durationMs > _maxDurationMs)
                    _maxDurationMs = durationMs;
                if (durationMs < _minDurationMs)
                    _minDurationMs = durationMs;

                // LastCallTime is only ever set here, so it stays at its default value until the
                // first call is recorded.
                LastCallTime = DateTime.Now;
            }
        }

        /// <summary>
        /// Resets the statistics.
        /// </summary>
        public void Reset()
        {
            // Counters are cleared under _lock, but RecordCall increments them outside it, so a
            // call running during Reset can survive partially in the cleared totals.
            lock (_lock)
            {
                _callCount = 0;
                _errorCount = 0;
                _totalDurationMs = 0;
                _maxDurationMs = 0;
                // Restores the "no call yet" sentinel so the next recorded duration becomes the
                // new minimum.
                _minDurationMs = long.MaxValue;
                // Restarting FirstCallTime makes CallsPerSecond measure only the calls since this
                // reset.
                FirstCallTime = DateTime.Now;
            }
        }

        /// <summary>
        /// Returns a string representation.
        /// </summary>
        public override string ToString()
        {
            // Average is shown to one decimal place, e.g. 7 calls totalling 50 ms print as "avg
            // 7.1ms".
            return $"{MethodName}: {CallCount} calls, avg {AverageDurationMs:F1}ms, max {MaxDurationMs}ms";
        }
    }

    /// <summary>
    /// Record of a single API call.
    /// </summary>
    public class ApiCallRecord
    {
        /// <summary>
        /// Sequence number within the monitor session.
        /// </summary>
        public long SequenceNumber { get; set; }

        /// <summary>
        /// When the call was made.
        /// </summary>
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// Method name.
        /// </summary>
        public string MethodName { get; set; }

        /// <summary>
        /// Duration in milliseconds.
        /// </summary>
        public long DurationMs { get; set; }

        /// <summary>
        /// Whether an exception was thrown.
        /// </summary>
        public bool HadError { get; set; }

        /// <summary>
        /// Calling thread ID.
        /// </summary>
        public int CallingThread { get; set; }
    }

    /// <summary>
    /// Event args for slow API call detection.
    /// </summary>
    public class SlowApiCallEventArgs : EventArgs
    {
        /// <summary>
        /// Method name.
        /// </summary>
        public string MethodName { get; set; }

        /// <summary>
        /// Call duration in milliseconds.
        /// </summary>
        public long DurationMs { get; set; }

        /// <summary>
        /// Severity level.
        /// </summary>
        public SlowCallSeverity Severity { get; set; }

        /// <summary>
        /// Timestamp of the call.
        /// </summary>
        public DateTime Timestamp { get; set; }
    }

    /// <summary>
    /// Event args for API anomaly detection.
    /// </summary>
    public class ApiAnomalyEventArgs : EventArgs
    {
        /// <summary>
        /// Method name.
        /// </summary>
        public string MethodName { get; set; }

        /// <summary>
        /// Type of anomaly.
        /// </summary>
        public ApiAnomalyType AnomalyType { get; set; }

        /// <summary>
        /// Description of the anomaly.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Timestamp.
        /// </summary>
        public DateTime Timestamp { get; set; }
    }

    /// <summary>
    /// Severity of a slow API call: past the warning or past the error threshold.
    /// </summary>
    public enum SlowCallSeverity
    {
        Warning,
        Error
    }

    /// <summary>
    /// Kind of anomaly found in API usage.
    /// </summary>
    public enum ApiAnomalyType
    {
        RapidFireCalls,
        HighErrorRate
    }
}
