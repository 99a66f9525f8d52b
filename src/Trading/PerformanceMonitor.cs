using System;
using System.Diagnostics;

namespace Trading
{
    /// <summary>
    /// Performance profiling and benchmarking utilities.
    /// </summary>
    public static class PerformanceMonitor
    {
        /// <summary>
        /// All counters and the ring buffer are read and written only under this lock, so
        /// RecordElapsed may be called from many threads.
        /// </summary>
        private static readonly object _lock = new object();
        private static long _callCount = 0;
        private static long _totalTicks = 0;
        private static long _maxTicks = 0;
        /// <summary>
        /// long.MaxValue marks that no call has been recorded yet. GetSnapshot reports a minimum of
        /// 0 in that state.
        /// </summary>
        private static long _minTicks = long.MaxValue;

        // Circular buffer for recent measurements (last 100 calls)
        private const int _bufferSize = 100;
        /// <summary>
        /// Values are Stopwatch timestamp units, not TimeSpan ticks. GetSnapshot converts them
        /// using Stopwatch.Frequency.
        /// </summary>
        private static readonly long[] _recentMeasurements = new long[_bufferSize];
        private static int _bufferIndex = 0;
        private static int _bufferCount = 0;

        // Memory tracking
        private static DateTime _lastMemoryCheck = DateTime.MinValue;
        private static long _currentMemoryBytes = 0;
        private static long _maxMemoryBytes = 0;

        // Throughput tracking
        private static DateTime _lastSecond = DateTime.MinValue;
        private static double _currentThroughput = 0.0;

        /// <summary>
        /// Measure execution time for a region of code.
        /// </summary>
        /// <returns>Timer that records the elapsed time when disposed</returns>
        public static TimingScope StartTimer()
        {
            return new TimingScope(0);
        }

        /// <summary>
        /// Internal method to record a measurement.
        /// </summary>
        internal static void RecordElapsed(long ticks)
        {
            lock (_lock)
            {
                _callCount++;
                _totalTicks += ticks;

                if (ticks > _maxTicks) _maxTicks = ticks;
                if (ticks < _minTicks) _minTicks = ticks;

                // Add to circular buffer
                _recentMeasurements[_bufferIndex] = ticks;
                // Once 100 entries are stored, the oldest is overwritten and _bufferCount stays at
                // 100.
                _bufferIndex = (_bufferIndex + 1) % _bufferSize;
                if (_bufferCount < _bufferSize) _bufferCount++;

                // Track throughput
                var now = DateTime.UtcNow;
                if (_lastSecond != DateTime.MinValue)
                {
                    double delta = (now - _lastSecond).TotalSeconds;
                    // Zero gaps and gaps of one second or more are ignored. After an idle pause
                    // the rate keeps its previous value instead of dropping.
                    if (delta > 0 && delta < 1.0)
                    {
                        // The rate from the gap since the previous call is blended in at 10%.
                        // Starting from 0 with calls 0.1 s apart, the value is 1.0 after one
                        // update and approaches 10 over some dozens of calls.
                        double lastThroughput = 1.0 / delta;
                        // Simple exponential moving average
                        _currentThroughput = _currentThroughput * 0.9 + lastThroughput * 0.1;
                    }
                }
                // Updated on every call, including ignored gaps, so the next gap is always
                // measured from this call.
                _lastSecond = now;

                // Update memory usage (sample every 5 minutes)
                if ((now - _lastMemoryCheck).TotalMinutes > 5.0)
                {
                    // Set before the try, so a failing process query is retried only after another
                    // five minutes. The first call samples immediately because the field starts at
                    // MinValue.
                    _lastMemoryCheck = now;
                    try
                    {
                        using (var process = System.Diagnostics.Process.GetCurrentProcess())
                        {
                            var workingSet = process.WorkingSet64;
                            _currentMemoryBytes = workingSet;
                            if (workingSet > _maxMemoryBytes)
                                _maxMemoryBytes = workingSet;
                        }
                    }
                    catch
                    {
                        // Ignore if unable to get process info
                    }
                }
            }
        }

        /// <summary>
        /// Get performance statistics.
        /// </summary>
        /// <returns>Performance statistics report</returns>
        public static TimingStats GetSnapshot()
        {
            lock (_lock)
            {
                // Example: with a 10,000,000 Hz Stopwatch, one tick is 0.0001 ms.
                double tickFrequency = 1000.0 / System.Diagnostics.Stopwatch.Frequency;  // ms per tick

                double averageTicks = _callCount > 0 ? (double)_totalTicks / _callCount * tickFrequency : 0;
                double maximumMs = _maxTicks * tickFrequency;
                double minimumMs = _minTicks == long.MaxValue ? 0 : _minTicks * tickFrequency;

                // Calculate recent average
                double recentAverage = 0;
                if (_bufferCount > 0)
                {
                    long sum = 0;
                    // Before wrap-around the filled slots are 0 to _bufferCount − 1, and
                    // afterwards all 100 are filled, so summing from 0 covers exactly the stored
                    // values.
                    for (int i = 0; i < _bufferCount; i++)
                        sum += _recentMeasurements[i];
                    recentAverage = (double)sum / _bufferCount * tickFrequency;
                }

                // Build report
                var report = new TimingStats
                {
                    Count = _callCount,
                    MeanMilliseconds = averageTicks,
                    MaxMilliseconds = maximumMs,
                    MinMilliseconds = minimumMs,
                    RecentMeanMilliseconds = recentAverage,
                    RequestsPerSecond = _currentThroughput,
                    WorkingSetMegabytes = _currentMemoryBytes / 1048576.0,  // Convert to MB
                    PeakWorkingSetMegabytes = _maxMemoryBytes / 1048576.0   // Convert to MB
                };

                return report;
            }
        }

        /// <summary>
        /// Reset the performance counters.
        /// </summary>
        public static void Reset()
        {
            lock (_lock)
            {
                _callCount = 0;
                _totalTicks = 0;
                _maxTicks = 0;
                _minTicks = long.MaxValue;

                _bufferIndex = 0;
                _bufferCount = 0;

                _lastSecond = DateTime.MinValue;
                _currentThroughput = 0.0;

                // The current working set and the time of the last memory sample are kept, so the
                // peak stays 0 until the next five-minute sample.
                _maxMemoryBytes = 0;

                // Clear the buffer
                Array.Clear(_recentMeasurements, 0, _bufferSize);
            }
        }
    }

    /// <summary>
    /// Disposable timer that automatically measures execution time.
    /// </summary>
    public struct TimingScope : IDisposable
    {
        private readonly long _startTime;
        /// <summary>
        /// Each copy of this struct carries its own flag, so disposing two copies records the time
        /// twice.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// default(TimingScope) skips this constructor and keeps a start of 0, so its Dispose
        /// records the raw timestamp. Create scopes through StartTimer.
        /// </summary>
        public TimingScope(int _ = 0)
        {
            _startTime = System.Diagnostics.Stopwatch.GetTimestamp();
            _disposed = false;
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;

            long ticks = System.Diagnostics.Stopwatch.GetTimestamp() - _startTime;
            PerformanceMonitor.RecordElapsed(ticks);
        }
    }

    /// <summary>
    /// Performance statistics snapshot.
    /// </summary>
    public class TimingStats
    {
        /// <summary>
        /// Total number of profiled calls.
        /// </summary>
        public long Count { get; set; }

        /// <summary>
        /// Average execution time in milliseconds.
        /// </summary>
        public double MeanMilliseconds { get; set; }

        /// <summary>
        /// Recent average (last 100 calls) in milliseconds.
        /// </summary>
        public double RecentMeanMilliseconds { get; set; }

        /// <summary>
        /// Maximum execution time in milliseconds.
        /// </summary>
        public double MaxMilliseconds { get; set; }

        /// <summary>
        /// Minimum execution time in milliseconds.
        /// </summary>
        public double MinMilliseconds { get; set; }

        /// <summary>
        /// Current throughput in calls per second.
        /// </summary>
        public double RequestsPerSecond { get; set; }

        /// <summary>
        /// Current memory usage in MB.
        /// </summary>
        public double WorkingSetMegabytes { get; set; }

        /// <summary>
        /// Peak memory usage in MB.
        /// </summary>
        public double PeakWorkingSetMegabytes { get; set; }

        public override string ToString()
        {
            return $"Calls: {Count}, " +
                   $"Avg: {MeanMilliseconds:F3}ms, Recent: {RecentMeanMilliseconds:F3}ms, " +
                   $"Max: {MaxMilliseconds:F3}ms, Min: {MinMilliseconds:F3}ms, " +
                   $"Throughput: {RequestsPerSecond:F1} calls/sec, " +
                   $"Memory: {WorkingSetMegabytes:F2}MB, Peak: {PeakWorkingSetMegabytes:F2}MB";
        }
    }
}
