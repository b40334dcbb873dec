/*
 * Writes a one-off JSON report of per-mailbox download coverage from an already unlocked local
 * archive and returns a process exit code. It validates the output path and opens the archive,
 * building its own service with key recovery disabled when none is passed. It lists mailboxes
 * through a read-only manager under a ten-minute deadline, then writes either the coverage entries
 * or an error-only report. Exit code 0 is a full report and 3 is cancellation or timeout; 2 covers
 * a bad or existing path, an inspection failure or a write failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using SelveNex.Archives;
using SelveNex.Providers;

namespace SelveNex.Composition;

/// <summary>
/// MailboxNumber is the 1-based position in enumeration order.
/// </summary>
internal sealed record DownloadCoverageReportEntry(int MailboxNumber, MailboxDownloadCoverage Coverage);
internal sealed record DownloadCoverageReportData(DateTimeOffset CheckedAt, string Scope, string? Error, IReadOnlyList<DownloadCoverageReportEntry> Mailboxes);

internal static class DownloadCoverageReport
{
    internal const string Argument = "--download-coverage-report";
    /// <summary>
    /// Scope goes into every report, whether the run succeeded or failed.
    /// </summary>
    private const string Scope = "Local folder membership and original-blob presence only; no live server check or full MIME integrity sweep. No subjects, bodies, addresses or keys are exported.";

    internal static async Task<int> RunAsync(string outputPath, PortableArchiveService? configuredArchive = null, CancellationToken token = default)
    {
        // Relative paths, paths starting with two backslashes and non-.json extensions return 2.
        // The extension check ignores case, so C:\out\r.JSON is accepted and C:\out\r.txt is
        // rejected.
        if (!Path.IsPathFullyQualified(outputPath) || outputPath.StartsWith(@"\\", StringComparison.Ordinal) ||
            !string.Equals(Path.GetExtension(outputPath), ".json", StringComparison.OrdinalIgnoreCase)) return 2;
        outputPath = Path.GetFullPath(outputPath);
        if (File.Exists(outputPath)) return 2; // never overwrite potentially useful diagnostic evidence.

        // Fires when the caller cancels or after ten minutes, whichever comes first.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromMinutes(10));
        var ownedArchive = configuredArchive is null
            ? new PortableArchiveService(new OfflineRecovery(), _ => Task.FromResult<ArchiveKeyAccess?>(null)) : null;
        try
        {
            var archive = configuredArchive ?? ownedArchive!;
            int exitCode;
            DownloadCoverageReportData report;
            try
            {
                await archive.InitializeAsync(deadline.Token).ConfigureAwait(false);
                // A missing root or protection throws here, and the general catch turns that into
                // exit code 2.
                if (!archive.State.IsReady || archive.State.Root is not { } root || archive.Protection is not { } protection)
                    throw new PortableArchiveException("Local archive must already be unlocked on this Windows user.");
                var manager = await ProviderMailboxManager.OpenReadOnlyForCoverageAsync(root, protection, deadline.Token).ConfigureAwait(false);
                await using (manager)
                {
                    var entries = new List<DownloadCoverageReportEntry>();
                    foreach (var mailbox in await manager.MailboxesAsync(deadline.Token).ConfigureAwait(false))
                        entries.Add(new(entries.Count + 1, await manager.DownloadCoverageAsync(mailbox, deadline.Token).ConfigureAwait(false)));
                    report = new(DateTimeOffset.UtcNow, Scope, null, entries);
                }
                exitCode = 0;
            }
            catch (OperationCanceledException)
            { report = new(DateTimeOffset.UtcNow, Scope, "Inspection stopped or timed out. Coverage is not verified.", []); exitCode = 3; }
            catch (Exception)
            { report = new(DateTimeOffset.UtcNow, Scope, "Local inspection could not verify this archive. No existing messages or settings were changed.", []); exitCode = 2; }

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);
                // CreateNew fails if the file appeared after the existence check, and the catch
                // below turns that into 2.
                await using var output = new FileStream(outputPath, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
                // The caller's token is used rather than the deadline, so an error report can
                // still be written after a timeout.
                await JsonSerializer.SerializeAsync(output, report, new JsonSerializerOptions { WriteIndented = true }, token).ConfigureAwait(false);
                await output.FlushAsync(token).ConfigureAwait(false);
                return exitCode;
            }
            catch (Exception)
            {
                // A write failure overrides whatever exit code the inspection produced.
                return 2;
            }
        }
        finally { if (ownedArchive is not null) await ownedArchive.DisposeAsync(); }
    }

    /// <summary>
    /// Both operations throw, so the owned archive service can never create or recover a key during
    /// a report run.
    /// </summary>
    private sealed class OfflineRecovery : IArchiveKeyRecovery
    {
        public Task<ArchiveRecoveredKey> CreateAsync(ArchiveKeyAccess access, Guid requestId, CancellationToken token) => throw new NotSupportedException("Diagnostic recovery is disabled.");
        public Task<ArchiveRecoveredKey> RecoverAsync(ArchiveKeyAccess access, Guid archiveId, CancellationToken token) => throw new NotSupportedException("Diagnostic recovery is disabled.");
    }
}
