namespace SelveNex.Providers;

using System;
using System.Linq;
using SelveNex.ArchiveUpload;

/// <summary>A verified, sorted, duplicate-free consenting mail-folder selection.</summary>
/// <param name="Subject">The editor account echoed in the receipt.</param>
/// <param name="Binding">The verified archive binding.</param>
/// <param name="ConsentVersion">The archive's accepted consent version.</param>
/// <param name="Enabled">Whether the scanner may capture messages.</param>
/// <param name="WithdrawalPending">The repository holds an unreceipted revocation delta.</param>
/// <param name="Folders">The consenting folders, or <see langword="null" /> for a legacy all-folder archive.</param>
internal sealed record MailboxDatabaseSelection(string Subject, ArchiveCaptureBinding Binding,
    int ConsentVersion, bool Enabled, bool WithdrawalPending = false, string[]? Folders = null)
{
    internal bool IncludesFolder(string folder)
    {
        // A disabled selection includes no folder, even a legacy all-folder one; names match
        // case-sensitively.
        return Enabled && (Folders is null || Array.Exists(Folders, value => string.Equals(value, folder,
            StringComparison.Ordinal)));
    }

    internal bool SameAs(MailboxDatabaseSelection? other)
    {
        // Record equality compares arrays by reference, so Folders is nulled in both copies and
        // compared separately by ordinal sequence.
        return other is not null && this with { Folders = null } == other with { Folders = null }
                                 && (Folders is null ? other.Folders is null
                                     : other.Folders is not null && Folders.SequenceEqual(other.Folders,
                                         StringComparer.Ordinal));
    }
}
