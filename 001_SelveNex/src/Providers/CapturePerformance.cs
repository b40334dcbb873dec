/*
 * Adds up elapsed Stopwatch ticks and sample counts for two capture stages, download and local
 * save, and formats their averages into one summary line. Record expects a start value taken from
 * Stopwatch.GetTimestamp before the timed work.
 */
using System.Diagnostics;
namespace SelveNex.Providers;

/// <summary>Thread-safe diagnostic timings for historical batch capture.</summary>
internal sealed class CapturePerformance
{
    internal sealed class Samples
    {
        private long _ticks;
        private long _count;
        internal long Count => Interlocked.Read(ref _count);
        /// <summary>
        /// Ticks become milliseconds through Stopwatch.Frequency. For example, 30,000,000 ticks at
        /// a frequency of 10,000,000 across 3 samples gives 1000 ms. An empty sample set reports 0
        /// rather than dividing by zero.
        /// </summary>
        internal double AverageMilliseconds => Count == 0 ? 0
            : 1000d * Interlocked.Read(ref _ticks) / Stopwatch.Frequency / Count;
        internal void Record(long start)
        {
            Interlocked.Add(ref _ticks, Stopwatch.GetTimestamp() - start);
            Interlocked.Increment(ref _count);
        }
    }

    internal readonly Samples Download = new();
    internal readonly Samples Archive = new();
    internal string Summary => $"Historical batch timing (averages, including waits): "
        + $"download {Download.AverageMilliseconds:N1} ms across {Download.Count:N0} batches; "
        + $"local save {Archive.AverageMilliseconds:N1} ms across {Archive.Count:N0} batches.";
}
