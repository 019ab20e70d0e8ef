/*
 * Measures artwork loads along two paths. In the first, a caller brackets a load with StartRequest
 * and CompleteRequest, and the request waits in an id-keyed active map until it is completed. In
 * the second, a caller reports a load it has already timed through RecordCompletedRequest. Both
 * paths update lock-free running counters, push the finished request into a history queue capped
 * at 200 entries, and raise ArtworkLoaded. Lifetime totals come from the counters, while
 * GetStatistics takes per-type counts, the recent average and the longest load from the capped
 * history alone.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MusicBeePlugin.Clouseau.Core;

namespace MusicBeePlugin.Clouseau.Introspection
{
    /// <summary>
    /// Tracks artwork loading pipeline performance and request patterns.
    /// </summary>
    public class ArtworkPipeline : IDisposable
    {
        /// <summary>
        /// Holds requests that have started but not finished, keyed by the id StartRequest
        /// returned. An id that is never completed stays here until Dispose clears the map.
        /// </summary>
        private readonly ConcurrentDictionary<long, ArtworkRequest> _activeRequests;
        /// <summary>
        /// First-in, first-out history of finished requests from both paths, trimmed to
        /// MaxHistorySize by EnqueueCompleted.
        /// </summary>
        private readonly ConcurrentQueue<ArtworkRequest> _completedRequests;
        private const int MaxHistorySize = 200;
        /// <summary>
        /// Both paths draw ids from this one counter, so ids are unique across them and the first
        /// id is 1.
        /// </summary>
        private long _requestCounter;
        private bool _disposed;

        // Statistics
        private long _totalRequests;
        private long _successfulRequests;
        private long _failedRequests;
        /// <summary>
        /// Sums load times of successful requests only, so AverageLoadTimeMs divides by
        /// _successfulRequests. Example: successes of 100 ms and 300 ms plus one failure give 400 /
        /// 2 = 200 ms.
        /// </summary>
        private long _totalLoadTimeMs;
        /// <summary>
        /// Grows only when a request succeeds and the caller supplied a size.
        /// </summary>
        private long _totalBytesLoaded;

        /// <summary>
        /// Raised when artwork is loaded.
        /// </summary>
        public event EventHandler<ArtworkRequest> ArtworkLoaded;

        public ArtworkPipeline()
        {
            _activeRequests = new ConcurrentDictionary<long, ArtworkRequest>();
            _completedRequests = new ConcurrentQueue<ArtworkRequest>();
        }

        /// <summary>
        /// Current number of active requests.
        /// </summary>
        public int ActiveRequestCount => _activeRequests.Count;

        /// <summary>
        /// Total requests made.
        /// </summary>
        public long TotalRequests => _totalRequests;

        /// <summary>
        /// Successful requests.
        /// </summary>
        public long SuccessfulRequests => _successfulRequests;

        /// <summary>
        /// Average load time.
        /// </summary>
        public double AverageLoadTimeMs => _successfulRequests > 0
            ? (double)_totalLoadTimeMs / _successfulRequests
            : 0;

        /// <summary>
        /// Starts tracking an artwork request.
        /// </summary>
        public long StartRequest(ArtworkRequestType type, string sourceFile = null, string url = null)
        {
            // Interlocked.Increment gives concurrent callers distinct ids.
            var id = Interlocked.Increment(ref _requestCounter);
            Interlocked.Increment(ref _totalRequests);

            var request = new ArtworkRequest
            {
                RequestId = id,
                RequestTime = DateTime.Now,
                SourceFile = sourceFile,
                Type = type,
                RequestedUrl = url
            };

            // The id is fresh, so this store adds an entry and never overwrites one.
            _activeRequests[id] = request;

            LogManager.Core.Trace($"Artwork request started: ID={id}, Type={type}");
            return id;
        }

        /// <summary>
        /// Completes an artwork request (success or failure).
        /// </summary>
        public void CompleteRequest(long requestId, bool success, int? width = null, int? height = null, long? sizeBytes = null, string errorMessage = null)
        {
            // TryRemove lets each id complete at most once. An unknown id, or a second completion
            // of the same id, changes no counter, adds no history and raises no event.
            if (_activeRequests.TryRemove(requestId, out var request))
            {
                request.CompletionTime = DateTime.Now;
                // The duration spans from the StartRequest call to this call, so it includes any
                // time the caller spent between the two.
                request.LoadDuration = request.CompletionTime.Value - request.RequestTime;
                request.Success = success;
                request.ImageWidth = width;
                request.ImageHeight = height;
                request.ImageSizeBytes = sizeBytes;
                request.ErrorMessage = errorMessage;

                if (success)
                {
                    Interlocked.Increment(ref _successfulRequests);
                    // The cast truncates to whole milliseconds; a 12.9 ms load adds 12.
                    Interlocked.Add(ref _totalLoadTimeMs, (long)request.LoadDuration.Value.TotalMilliseconds);
                    if (sizeBytes.HasValue)
                        Interlocked.Add(ref _totalBytesLoaded, sizeBytes.Value);
                }
                else
                {
                    Interlocked.Increment(ref _failedRequests);
                }

                EnqueueCompleted(request);

                LogManager.Core.Trace($"Artwork request completed: ID={requestId}, Success={success}, Duration={request.LoadDuration?.TotalMilliseconds:F0}ms");
                // The event fires after the request is already in the history, on the thread that
                // completed it. An exception from a handler reaches the caller of CompleteRequest.
                OnArtworkLoaded(request);
            }
        }

        /// <summary>
        /// Records a pre-completed request (from PerformanceWatcher which already measured timing).
        /// </summary>
        public void RecordCompletedRequest(
            ArtworkRequestType type,
            string sourceFile,
            long durationMs,
            bool success,
            int? width = null,
            int? height = null,
            long? sizeBytes = null,
            Plugin.PictureLocations? locations = null)
        {
            long id = Interlocked.Increment(ref _requestCounter);
            Interlocked.Increment(ref _totalRequests);

            // The request never enters the active map. Its start time is rebuilt backwards: a
            // durationMs of 250 puts RequestTime 250 ms before now. Each timestamp reads the clock
            // separately, so the two can differ by a tick.
            var request = new ArtworkRequest
            {
                RequestId = id,
                RequestTime = DateTime.Now.AddMilliseconds(-durationMs),
                CompletionTime = DateTime.Now,
                SourceFile = sourceFile,
                Type = type,
                LoadDuration = TimeSpan.FromMilliseconds(durationMs),
                Success = success,
                ImageWidth = width,
                ImageHeight = height,
                ImageSizeBytes = sizeBytes,
                Locations = locations
            };

            if (success)
            {
                Interlocked.Increment(ref _successfulRequests);
                // Unlike CompleteRequest, this path adds the caller's durationMs as given, with no
                // rounding.
                Interlocked.Add(ref _totalLoadTimeMs, durationMs);
                if (sizeBytes.HasValue)
                    Interlocked.Add(ref _totalBytesLoaded, sizeBytes.Value);
            }
            else
            {
                Interlocked.Increment(ref _failedRequests);
            }

            EnqueueCompleted(request);
            OnArtworkLoaded(request);
        }

        /// <summary>
        /// Gets recent completed requests.
        /// </summary>
        public IReadOnlyList<ArtworkRequest> GetRecentRequests(int count = 50)
        {
            // Takes the newest entries from a snapshot and returns them oldest first. With 200
            // stored and count 50, it skips 150. If count exceeds the length, Math.Max clamps the
            // skip to zero and the whole history comes back; a count of 0 returns an empty list.
            var array = _completedRequests.ToArray();
            return array.Skip(Math.Max(0, array.Length - count)).ToList();
        }

        /// <summary>
        /// Gets currently active requests.
        /// </summary>
        public IReadOnlyList<ArtworkRequest> GetActiveRequests()
        {
            // Returns a copy, so later completions do not change the list the caller holds.
            return _activeRequests.Values.ToList();
        }

        /// <summary>
        /// Gets pipeline statistics.
        /// </summary>
        public ArtworkPipelineStatistics GetStatistics()
        {
            // One snapshot feeds every history-based figure, so they all describe the same set of
            // requests.
            var recentCompleted = _completedRequests.ToArray();
            // Success is a nullable bool, so the comparison is written as == true.
            var successful = recentCompleted.Where(r => r.Success == true).ToList();

            // The Total, Successful, Failed, bytes and average figures cover the whole lifetime.
            // RequestsByType, RecentAverageLoadTimeMs and LongestLoadTimeMs cover at most the last
            // 200 finished requests, and RequestsByType counts failures as well.
            return new ArtworkPipelineStatistics
            {
                TotalRequests = _totalRequests,
                SuccessfulRequests = _successfulRequests,
                FailedRequests = _failedRequests,
                ActiveRequests = _activeRequests.Count,
                AverageLoadTimeMs = AverageLoadTimeMs,
                TotalBytesLoaded = _totalBytesLoaded,
                RequestsByType = recentCompleted
                    .GroupBy(r => r.Type)
                    .ToDictionary(g => g.Key, g => g.Count()),
                RecentAverageLoadTimeMs = successful.Count > 0
                    ? successful.Average(r => r.LoadDuration?.TotalMilliseconds ?? 0)
                    : 0,
                LongestLoadTimeMs = successful.Count > 0
                    ? successful.Max(r => r.LoadDuration?.TotalMilliseconds ?? 0)
                    : 0
            };
        }

        /// <summary>
        /// Enqueues the request, then drops the oldest entries until at most MaxHistorySize remain;
        /// the 201st entry pushes out the first.
        /// </summary>
        private void EnqueueCompleted(ArtworkRequest request)
        {
            _completedRequests.Enqueue(request);
            while (_completedRequests.Count > MaxHistorySize)
            {
                _completedRequests.TryDequeue(out _);
            }
        }

        protected virtual void OnArtworkLoaded(ArtworkRequest request)
        {
            ArtworkLoaded?.Invoke(this, request);
        }

        /// <summary>
        /// Clears only the active map. The history and counters stay readable, and repeated calls
        /// do nothing.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                _activeRequests.Clear();
                _disposed = true;
            }
        }
    }

    /// <summary>
    /// Information about an artwork request.
    /// </summary>
    public class ArtworkRequest
    {
        /// <summary>
        /// Unique request identifier.
        /// </summary>
        public long RequestId { get; set; }

        /// <summary>
        /// When the request was made.
        /// </summary>
        public DateTime RequestTime { get; set; }

        /// <summary>
        /// When the request completed.
        /// </summary>
        public DateTime? CompletionTime { get; set; }

        /// <summary>
        /// Source file path.
        /// </summary>
        public string SourceFile { get; set; }

        /// <summary>
        /// Type of artwork request.
        /// </summary>
        public ArtworkRequestType Type { get; set; }

        /// <summary>
        /// Requested URL (for browser requests).
        /// </summary>
        public string RequestedUrl { get; set; }

        /// <summary>
        /// Load duration.
        /// </summary>
        public TimeSpan? LoadDuration { get; set; }

        /// <summary>
        /// Whether load was successful.
        /// </summary>
        public bool? Success { get; set; }

        /// <summary>
        /// Image width.
        /// </summary>
        public int? ImageWidth { get; set; }

        /// <summary>
        /// Image height.
        /// </summary>
        public int? ImageHeight { get; set; }

        /// <summary>
        /// Image size in bytes.
        /// </summary>
        public long? ImageSizeBytes { get; set; }

        /// <summary>
        /// Artwork locations (front cover, back cover, etc.).
        /// </summary>
        public Plugin.PictureLocations? Locations { get; set; }

        /// <summary>
        /// Error message if failed.
        /// </summary>
        public string ErrorMessage { get; set; }

        /// <summary>
        /// True until a completion time is set. Requests from RecordCompletedRequest are never
        /// active.
        /// </summary>
        public bool IsActive => CompletionTime == null;
    }

    /// <summary>
    /// Summary statistics for artwork pipeline.
    /// </summary>
    public class ArtworkPipelineStatistics
    {
        public long TotalRequests { get; set; }
        public long SuccessfulRequests { get; set; }
        public long FailedRequests { get; set; }
        public int ActiveRequests { get; set; }
        public double AverageLoadTimeMs { get; set; }
        public long TotalBytesLoaded { get; set; }
        public Dictionary<ArtworkRequestType, int> RequestsByType { get; set; }
        public double RecentAverageLoadTimeMs { get; set; }
        public double LongestLoadTimeMs { get; set; }
        /// <summary>
        /// Gives a percentage from 0 to 100 over lifetime totals. Requests still active count in
        /// the denominator: 8 successes out of 10 started requests give 80.
        /// </summary>
        public double SuccessRate => TotalRequests > 0
            ? (double)SuccessfulRequests / TotalRequests * 100
            : 0;
    }

    /// <summary>
    /// Source of an artwork request.
    /// </summary>
    public enum ArtworkRequestType
    {
        NowPlaying,
        ArtistPicture,
        Browser
    }
}
