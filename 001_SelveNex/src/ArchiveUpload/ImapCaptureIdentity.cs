/*
 * Turns the identity of a retained IMAP message into a canonical JSON source id plus folder-chain
 * evidence, checks that a source id is in exactly that canonical form, and builds a validator that
 * checks evidence against a folder list. The validator and FromRetained both build the chain leaf
 * first, following ParentPath links until a folder has no known parent, with at most 64 levels.
 * The file also declares the per-mailbox database state record and the archive interface, whose
 * default members report an empty folder state or fail.
 */
using System.Globalization;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SelveNex.ArchiveRead;
using SelveNex;
using SelveNex.LocalStore;
using SelveNex.Providers;

namespace SelveNex.ArchiveUpload;

internal static class ImapCaptureIdentity
{
    /// <summary>
    /// The same path always hashes to the same id, so a chain built at capture time and one rebuilt
    /// later compare equal element by element.
    /// </summary>
    static string FolderId(string path) => "f_" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(path)));
    /// <summary>
    /// The inventory is snapshotted when the validator is created, so later folder changes are not
    /// seen. Chains are cached per leaf path and shared by every call of the returned closure.
    /// </summary>
    internal static Func<ArchiveSourceEvidence, bool> CreateEvidenceValidator(IReadOnlyList<ProviderFolder> folders)
    {
        Dictionary<string, ProviderFolder> inventory = folders.ToDictionary(folder => folder.Path, StringComparer.Ordinal);
        ConcurrentDictionary<string, ArchiveSourceFolder[]> chains = new(StringComparer.Ordinal);
        return evidence =>
        {
            // Accepts only evidence with no revision, exactly one folder id and 1 to 64 folders.
            if (evidence.SourceRevision is not null || evidence.FolderIds.Length != 1 ||
                evidence.Folders.Length is < 1 or > 64)
                return false;
            ArchiveSourceFolder? leaf = evidence.Folders.FirstOrDefault(folder => folder.Id == evidence.FolderIds[0]);
            if (leaf is null)
                return false;
            // GetOrAdd may run the factory more than once under concurrency; each run yields the
            // same chain. A cycle or a depth over 64 throws out of the validator instead of
            // returning false.
            ArchiveSourceFolder[] expected = chains.GetOrAdd(leaf.Name, name =>
            {
                List<ArchiveSourceFolder> chain = [];
                HashSet<string> seen = new(StringComparer.Ordinal);
                while (true)
                {
                    if (!seen.Add(name) || seen.Count > 64)
                        throw new DatabaseArchiveException("invalid_source_identity");
                    // A path missing from the inventory, or one with an empty parent, ends the
                    // chain as a root.
                    string? parent = inventory.TryGetValue(name, out ProviderFolder? folder) &&
                        !string.IsNullOrEmpty(folder.ParentPath) ? folder.ParentPath : null;
                    chain.Add(new(FolderId(name), parent is null ? null : FolderId(parent), name, "folder"));
                    if (parent is null) return chain.ToArray();
                    name = parent;
                }
            });
            // The order must be exactly leaf to root, compared with the element type's own
            // equality.
            return evidence.FolderIds[0] == expected[0].Id &&
                evidence.Folders.AsSpan().SequenceEqual(expected);
        };
    }
    /// <summary>
    /// Only backslash and quote are escaped, and uid and validity go in unquoted-escaped. For
    /// example, `A"b` with uid 7 and validity 3 gives
    /// {"mailbox":"A\"b","uid":"7","uidvalidity":"3"}. Control characters are left unescaped, which
    /// is why callers reject them.
    /// </summary>
    static string Canonical(string folder, string uid, string validity) =>
        "{\"mailbox\":\"" + folder.Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("\"", "\\\"", StringComparison.Ordinal) + "\",\"uid\":\"" + uid +
        "\",\"uidvalidity\":\"" + validity + "\"}";
    /// <summary>
    /// The wire form is exactly what Canonical writes: a mailbox path of 1 to 512 characters
    /// without control characters and nonzero 32-bit uid and uidvalidity without leading zeros.
    /// </summary>
    internal static void ValidateWire(string sourceId)
    {
        // Parses the input, re-renders it with Canonical and requires the result to match. This
        // rejects extra whitespace, other key order and leading zeros: "007" parses to 7, renders
        // as "7" and no longer matches.
        try
        {
            using var document = JsonDocument.Parse(sourceId);
            var root = document.RootElement;
            ArchiveReadJson.Exact(root, "mailbox", "uid", "uidvalidity");
            var path = root.GetProperty("mailbox").GetString();
            if (path is null || path.Length is < 1 or > 512 || path.Any(char.IsControl) ||
                !uint.TryParse(root.GetProperty("uid").GetString(), NumberStyles.None, CultureInfo.InvariantCulture, out uint uid) || uid == 0 ||
                !uint.TryParse(root.GetProperty("uidvalidity").GetString(), NumberStyles.None, CultureInfo.InvariantCulture, out uint validity) || validity == 0 ||
                Canonical(path, uid.ToString(CultureInfo.InvariantCulture), validity.ToString(CultureInfo.InvariantCulture)) != sourceId)
                throw new ArchiveIngestionException("invalid_payload", false);
        }
        catch (Exception error) when (error is JsonException or InvalidOperationException or ArchiveReadException)
        {
            throw new ArchiveIngestionException("invalid_payload", false);
        }
    }
    /// <summary>
    /// Returns null for a message from another mailbox or namespace, and throws on a malformed
    /// stored id.
    /// </summary>
    internal static (string SourceId, ArchiveSourceEvidence Evidence)? FromRetained(
        ProviderMailbox box, StoredMailMessage message, IReadOnlyList<ProviderFolder> folders, DateTimeOffset now)
    {
        if (message.AccountId != box.Id || message.Content.SourceNamespace != WorkMailEndpoint.SourceNamespace(box))
            return null;
        string source = message.Content.SourceId;
        int uidIndex = source.IndexOf(";u=", StringComparison.Ordinal);
        int folderIndex = source.IndexOf(";f=", StringComparison.Ordinal);
        // For "v=5;u=12;f=INBOX/Sub", uidIndex is 3 and folderIndex is 8. That gives validity "5",
        // uid "12" (length 8-3-3) and path "INBOX/Sub". A uidIndex under 3 means an empty
        // validity; folderIndex <= uidIndex+3 means an empty uid.
        if (!source.StartsWith("v=", StringComparison.Ordinal) || uidIndex < 3 || folderIndex <= uidIndex + 3 ||
            !uint.TryParse(source.AsSpan(2, uidIndex - 2), NumberStyles.None, CultureInfo.InvariantCulture, out uint validity) || validity == 0 ||
            !uint.TryParse(source.AsSpan(uidIndex + 3, folderIndex - uidIndex - 3), NumberStyles.None, CultureInfo.InvariantCulture, out uint uid) || uid == 0)
            throw new DatabaseArchiveException("invalid_source_identity");
        string path = source[(folderIndex + 3)..];
        // Rebuilding the stored form rejects leading zeros and any other non-canonical spelling.
        if (path.Length is < 1 or > 512 || path.Any(char.IsControl) ||
            source != "v=" + validity.ToString(CultureInfo.InvariantCulture) + ";u=" + uid.ToString(CultureInfo.InvariantCulture) + ";f=" + path)
            throw new DatabaseArchiveException("invalid_source_identity");
        string uidText = uid.ToString(CultureInfo.InvariantCulture);
        string validityText = validity.ToString(CultureInfo.InvariantCulture);
        string canonical = Canonical(path, uidText, validityText);
        // The length is counted in Unicode scalar values, so a surrogate pair counts once toward
        // the 1024 cap.
        if (canonical.EnumerateRunes().Count() > 1024)
            throw new DatabaseArchiveException("invalid_source_identity");
        // Duplicate folder paths make ToDictionary throw. The walk mirrors the validator's, so the
        // chain's first id equals FolderId(path), which is the single leaf id put in the evidence.
        Dictionary<string, ProviderFolder> inventory = folders.ToDictionary(f => f.Path, StringComparer.Ordinal);
        List<ArchiveSourceFolder> chain = [];
        HashSet<string> seen = new(StringComparer.Ordinal);
        string current = path;
        while (true)
        {
            if (!seen.Add(current) || seen.Count > 64) throw new DatabaseArchiveException("invalid_source_identity");
            string? parent = inventory.TryGetValue(current, out ProviderFolder? folder) &&
                !string.IsNullOrEmpty(folder.ParentPath) ? folder.ParentPath : null;
            chain.Add(new(FolderId(current), parent is null ? null : FolderId(parent), current, "folder"));
            if (parent is null) break;
            current = parent;
        }
        return (canonical, new(null, now, chain.ToArray(), [FolderId(path)]));
    }
}

/// <summary>
/// The defaults describe a mailbox whose database storage is off and whose counts are all zero.
/// </summary>
internal sealed record MailboxDatabaseState(
    bool Enabled = false, bool Available = false, bool Eligible = false, bool AuthorizationNeeded = false,
    bool Running = false, long Local = 0, long Queued = 0, long Retained = 0, long? Projected = null,
    long Failed = 0, string Notice = "Database storage is off for this mailbox.", bool NeedsAttention = false,
    bool EnrollmentNeeded = false, ArchiveCaptureSizeCounts KeptLocal = default);

internal interface IMailboxDatabaseArchive : IAsyncDisposable
{
    bool IsConfigured { get; }
    event EventHandler? Changed;
    MailboxDatabaseState CachedState(Guid mailbox);
    Task<MailboxDatabaseState> RefreshAsync(ProviderMailbox mailbox, CancellationToken token);
    Task SetEnabledAsync(ProviderMailbox mailbox, bool enabled, CancellationToken token);
    Task RunPassAsync(ProviderMailbox mailbox, int? maximumNewOriginals, CancellationToken token);
    Task RetryAsync(ProviderMailbox mailbox, CancellationToken token);
    Task ResumeAsync(CancellationToken token);
    /// <summary>
    /// Folder state defaults to an empty state. Folder toggling and recovery pages fail with
    /// service_unavailable, and removal is unsupported unless an implementation overrides these
    /// members.
    /// </summary>
    FolderDatabaseState CachedFolderState(Guid mailbox, string folder) => new();
    Task<FolderDatabaseState> RefreshFolderAsync(ProviderMailbox mailbox, string folder, CancellationToken token,
        bool force = false) => Task.FromResult(new FolderDatabaseState());
    Task SetFolderEnabledAsync(ProviderMailbox mailbox, string folder, bool enabled, CancellationToken token) =>
        Task.FromException(new DatabaseArchiveException("service_unavailable"));
    Task<ArchiveRead.RecoveryPage> RecoveryPageAsync(ProviderMailbox mailbox, string kind, string? cursor,
        CancellationToken token) => Task.FromException<ArchiveRead.RecoveryPage>(
            new DatabaseArchiveException("service_unavailable"));
    Task RemoveMailboxAsync(ProviderMailbox mailbox, CancellationToken token) =>
        Task.FromException(new NotSupportedException("Coordinated mailbox removal is unavailable."));
}
