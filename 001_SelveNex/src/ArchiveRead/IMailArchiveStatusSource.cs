namespace SelveNex.ArchiveRead;

// Presentation boundary for human-visible archival health. It deliberately
// reports only a bounded code, not accessors, object paths, keys, or MIME.
internal interface IMailArchiveStatusSource
{
    /// <summary>
    /// Returns a code for display only.
    /// </summary>
    Task<string> ReadAsync(CancellationToken token);
}
