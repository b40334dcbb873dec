/*
 * Turns fetch-run counters and provider folders into display values. The progress record derives
 * its percentage, heading and notice from its own fields, and the static helper names folders,
 * detects deleted-item folders and moves the root inbox to the front.
 */
namespace SelveNex.Providers;

/// <summary>Snapshot of a mail fetch run with its display texts.</summary>
internal sealed record MailFetchProgress(
    Guid MailboxId, Guid RunId, string Folder, int FoldersProcessed, int FolderCount, long Processed,
    long Failed, int Unavailable, long FolderProcessed, int? FolderTotal, bool Running, bool Pausing,
    bool Ended, string? StopCode, bool SourceChanged, DateTimeOffset StartedAt,
    DateTimeOffset? ConnectedAt, long SessionSaved, long SessionBytes, int Workers, int ActiveWorkers,
    IReadOnlyList<FolderFetchState>? Folders = null, string? ConnectionDetails = null, int ConnectionFailures = 0)
{
    /// <summary>
    /// Gives zero when the total is missing or not positive, which avoids dividing by zero. For
    /// example, 30 of 120 gives 25, and overshoot is clamped to 100.
    /// </summary>
    internal double FolderPercent => FolderTotal is > 0
        ? Math.Clamp(100d * FolderProcessed / FolderTotal.Value, 0, 100) : 0;
    /// <summary>
    /// Pausing outranks Running. Any stop code other than "paused" means attention is needed.
    /// </summary>
    internal string Heading => Pausing
        ? "Pausing mail download…"
        : Running ? "Getting your mail" : StopCode is null or "paused"
            ? Ended ? "Download pass finished" : "Mail download paused" : "Mail download needs attention";
    /// <summary>
    /// Failures or unavailable folders outrank the finished and source-changed texts.
    /// </summary>
    internal string Notice => StopCode is null or "paused"
        ? Failed > 0 || Unavailable > 0
            ? "Some messages or folders need attention. Check download coverage for details."
            : Ended
                ? "The pass has finished. Check coverage to verify every folder and saved original."
                : SourceChanged
                    ? "The folder changed during this pass. Coverage will show what still needs checking."
                    : "Complete messages and attachments are saved to your local archive. Closing this window keeps Get Mail running."
        : "The download was interrupted. Saved mail is preserved. Choose Resume to retry.";
}

/// <summary>Pure display policy for grouped mail folders.</summary>
internal static class MailFolderPresentation
{
    /// <summary>
    /// Only the last path segment is tested, with backslashes read as slashes. So "Archive/Trash"
    /// matches, but "Trash/Old" does not.
    /// </summary>
    internal static bool LooksLikeDeletedFolder(string path) => path.Replace('\\', '/').Split('/').Last()
        .ToLowerInvariant() is "deleted items" or "deleted messages" or "trash" or "bin";

    internal static bool IsRootInbox(ProviderFolder folder) =>
        string.IsNullOrEmpty(folder.ParentPath) && folder.Path.Equals("INBOX", StringComparison.OrdinalIgnoreCase);

    internal static string Name(ProviderFolder folder) => IsRootInbox(folder)
        ? "Inbox"
        : folder.ParentPath is { Length: > 0 } parent && folder.Path.StartsWith(parent, StringComparison.Ordinal)
            ? folder.Path[parent.Length..].TrimStart('/', '\\', '.')
            : folder.Path;

    internal static IReadOnlyList<T> InboxFirst<T>(IEnumerable<T> roots, Func<T, ProviderFolder> folder)
    {
        // The input is materialised once so both filters read the same items, each group keeping
        // its order.
        var value = roots.ToArray();
        return value.Where(item => IsRootInbox(folder(item))).Concat(value.Where(item => !IsRootInbox(folder(item)))).ToArray();
    }
}

internal sealed record MailFolderSort(MailFolderSortField Field, bool Descending = false);
