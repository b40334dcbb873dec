/*
 * Records describe a folder's per-uid unread flags, and a helper turns a processor count into a
 * bounded worker count.
 */
using System.Security.Cryptography;

namespace SelveNex.Providers;

internal sealed record RuleMessageFlag(uint Uid, bool Unread);

internal sealed record RuleFlagObservation(
    string Folder,
    uint Epoch,
    uint Ceiling,
    IReadOnlyList<RuleMessageFlag> Items);

/// <summary>
/// Fixed upper bound for parallel account/folder work.
/// </summary>
internal static class MailDownloadConcurrency
{
    internal const int MaximumWorkers = 64;

    /// <summary>
    /// Zero processors yields 1 and 100 yields 64.
    /// </summary>
    internal static int ForCpu(int logicalProcessors) =>
        Math.Clamp(logicalProcessors, 1, MaximumWorkers);
}
