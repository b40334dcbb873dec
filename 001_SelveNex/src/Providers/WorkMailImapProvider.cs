/*
 * Exposes one IMAP mailbox through MailKit for listing folders, paging headers, reading raw
 * messages and applying single or batched changes. Every public call runs inside RunAsync, which
 * admits one command at a time, sets response and time limits, and maps library failures to
 * ProviderMailboxException codes, discarding the client when its state is in doubt. Reads reopen
 * folders read-only and compare a UIDVALIDITY, UIDNEXT and count stamp before and after fetching.
 * Mutations reopen read-write, recheck identity and report whether a failure came before or after
 * the command was sent. The stored session address and secret let later calls reconnect.
 */
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;
using MailKit.Search;
using System.Net;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace SelveNex.Providers;

/// <summary>
/// Holds one ImapClient at a time in _client, and failure paths replace it rather than reuse it.
/// The static ...OnFolderAsync helpers take folders and capabilities as arguments and never touch
/// _client, while the instance wrappers resolve those inputs and call the helpers inside RunAsync.
/// </summary>
internal sealed class WorkMailImapProvider : IRecoverableActionConnection, IStartupInboxFlagProvider, IWritableMailProvider, IReadOnlyMailProvider, IAsyncDisposable, IWholeFolderHeaderSnapshotProvider, IBulkOriginalMailProvider, IEmptyTrashObserver, IProviderFolderActionTransport, IFolderDeletionTransport, IMarkReadMailProvider, IProviderRuleFlagTransport
{
    /// <summary>
    /// Headers per page in ReadPageAsync and ReadRetentionPageAsync, and the most headers
    /// ReadOriginalBatchAsync accepts in one call.
    /// </summary>
    internal const int PageSize = 50;
    /// <summary>
    /// Upper bound of 64 MiB on one raw message and on the summed sizes of one original batch;
    /// larger sizes are refused before any download starts.
    /// </summary>
    internal const int MaximumOriginal = 64 * 1024 * 1024;
    private readonly string _host;
    /// <summary>
    /// Null when the region does not parse as a custom connection; then port 993 with TLS on
    /// connect and PLAIN-only login are used.
    /// </summary>
    private readonly CustomMailConnection? _settings;
    /// <summary>
    /// Replaced, not reused: RunAsync disposes it on uncertain failures, and
    /// EnsureActionConnectionAsync and ReconnectReadOnlyAsync install a fresh instance from
    /// CreateClient.
    /// </summary>
    private MailKit.Net.Imap.ImapClient _client;
    private bool _disposed;
    /// <summary>
    /// Non-null exactly when the region is google-gmail, which the constructor enforces. It
    /// switches login to OAuth2 and makes identity checks compare Gmail message IDs as well as
    /// UIDs.
    /// </summary>
    private readonly GmailAccessSession? _gmail;
    /// <summary>
    /// Batch limits for purges and flag changes; the methods below check the same value of 2000
    /// inline.
    /// </summary>
    internal const int MaximumEmptyFolderBatch = 2000;
    /// <summary>
    /// Largest folder, by message count, that membership reads and whole-folder header snapshots
    /// will enumerate.
    /// </summary>
    internal const int MaximumFolderActionUids = 1_000_000;
    internal const int MaximumFolderFlagBatch = 2000;
    /// <summary>
    /// Most UIDs one folder batch command takes: the flag and purge batch limit.
    /// </summary>
    public int MaximumCommandBatch => MaximumFolderFlagBatch;
    /// <summary>
    /// Any of these attributes on a folder blocks its deletion in InspectDeletionTargetAsync:
    /// folders that cannot be selected or do not exist, and every special-use role such as Inbox,
    /// Sent, Trash or Junk.
    /// </summary>
    private const MailKit.FolderAttributes ProtectedFolderAttributes = FolderAttributes.NoSelect | FolderAttributes.NonExistent | FolderAttributes.All | FolderAttributes.Archive | FolderAttributes.Drafts | FolderAttributes.Flagged | FolderAttributes.Important | FolderAttributes.Inbox | FolderAttributes.Junk | FolderAttributes.Sent | FolderAttributes.Trash;
    /// <summary>
    /// Passed to every client built by CreateClient; RunAsync resets it with each call's maximum
    /// response size before the action runs.
    /// </summary>
    private readonly ImapResponseBudget _budget = new();
    /// <summary>
    /// Admits one IMAP operation at a time, because a single ImapClient cannot run overlapping
    /// commands. RunAsync holds it for the whole operation and DisposeAsync takes it once more.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Cancelled by DisposeAsync and linked into every RunAsync token, so queued and running calls
    /// stop.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Read-only copy of the login secret kept after a successful connect, so
    /// EnsureActionConnectionAsync and ReconnectReadOnlyAsync can log in again without the caller.
    /// </summary>
    private System.Security.SecureString? _sessionSecret;
    private string? _sessionAddress;
    /// <summary>
    /// Placeholder headers for messages whose header fetch failed, keyed by folder, UIDVALIDITY and
    /// UID, with the time they were recorded. FetchUidHeadersAsync reuses entries younger than five
    /// minutes, a later successful fetch removes an entry, and the map is cleared at 4096 entries,
    /// on connect and on disposal.
    /// </summary>
    private readonly Dictionary<(string Folder, uint Epoch, uint Uid), (ProviderHeader Header, DateTimeOffset Observed)> _unavailableHeaders = [];

    public bool ActionConnected => IsConnected;
    /// <summary>
    /// True only while not disposed and after a successful connect has stored the address and
    /// secret that a reconnect needs.
    /// </summary>
    public bool CanRecoverActions => !_disposed && _sessionSecret is not null && _sessionAddress is not null;
    public Task EnsureActionConnectionAsync(CancellationToken token) => RunAsync(async ct =>
    {
        if (!CanRecoverActions) throw new ProviderMailboxException("credential_required", null);
        // ActionConnectionHealth receives three steps: a connected check, a NOOP probe, and a
        // rebuild that disposes the client, connects a new one, refuses it with tls_required when
        // unencrypted, and logs in with the stored session credentials.
        await ActionConnectionHealth.EnsureAsync(() => IsConnected, inner => _client.NoOpAsync(inner), async inner =>
        {
            _client.Dispose(); _client = CreateClient();
            await _client.ConnectAsync(_host, _settings?.Port ?? 993, _settings?.IncomingTls ?? SecureSocketOptions.SslOnConnect, inner).ConfigureAwait(false);
            if (!_client.IsSecure) throw new ProviderMailboxException("tls_required", null);
            await AuthenticateAsync(_sessionAddress!, _sessionSecret!, inner).ConfigureAwait(false);
        }, ct).ConfigureAwait(false);
        return true;
    }, token);
    public Task<FolderUnreadObservation?> ReadFolderUnreadAsync(string folder, CancellationToken token) => RunAsync<FolderUnreadObservation?>(async ct =>
    {
        ValidateFolder(folder);
        var source = await _client.GetFolderAsync(folder, ct).ConfigureAwait(false);
        // STATUS is sent with the folder closed, since IMAP advises against STATUS on the
        // currently selected mailbox.
        if (source.IsOpen) await source.CloseAsync(false, ct).ConfigureAwait(false);
        // The time is taken before the command, so the observation never claims to be newer than
        // the count it carries.
        var started = DateTimeOffset.UtcNow;
        // A server that rejects STATUS yields null instead of an error.
        try { await source.StatusAsync(MailKit.StatusItems.Unread, ct).ConfigureAwait(false); }
        catch (ImapCommandException) { return null; }
        if (source.Unread < 0) throw new ProviderMailboxException("invalid_folder_count", null);
        return new FolderUnreadObservation(folder, source.Unread, started);
    }, token);
    /// <summary>
    /// One read-only membership pass collects every UID and the unread subset, then each UID is
    /// paired with its unread state. The 32 MiB budget also selects the ten-minute command window
    /// in RunAsync.
    /// </summary>
    public Task<StartupInboxFlagSnapshot?> ReadStartupInboxFlagsAsync(string folder, CancellationToken token) => RunAsync<StartupInboxFlagSnapshot?>(async ct =>
    {
        ValidateFolder(folder);
        var membership = await ReadMembershipOnFolderAsync(await _client.GetFolderAsync(folder, ct).ConfigureAwait(false), SearchQuery.All, true, null, true, ct).ConfigureAwait(false);
        // includeUnread is true in this call, so UnreadUids is always filled here.
        var unseen = membership.UnreadUids!.ToHashSet();
        return new StartupInboxFlagSnapshot(membership.Folder, membership.UidValidity, membership.UidNext, membership.Uids.Select(uid => new RuleMessageFlag(uid, unseen.Contains(uid))).ToArray(), 0);
    }, token, 32L * 1024 * 1024);
    public Task<ProviderActionResult> ExecuteAsync(ProviderHeader header, MailMessageAction action, string? destination, CancellationToken token) => RunAsync(async ct =>
    {
        // Zero UID or UIDVALIDITY is refused because IMAP never assigns either, so such a header
        // cannot name a real message.
        if (header.Uid == 0 || header.UidValidity == 0) throw new ProviderMailboxException("invalid_identity", null);
        ValidateFolder(header.Folder);
        var source = await _client.GetFolderAsync(header.Folder, ct).ConfigureAwait(false);
        // Archive on Gmail removes the Inbox label instead of moving; every other action, Gmail
        // included, goes through ExecuteOnFolderAsync, which resolves a destination only when one
        // is needed.
        if (_gmail is not null && action == MailMessageAction.Archive) return await ArchiveGmailAsync(source, header, ct).ConfigureAwait(false);
        return await ExecuteOnFolderAsync(source, _client.Capabilities, header, action, () => ResolveActionFolderAsync(action, destination, ct), ct).ConfigureAwait(false);
    }, token, mutation: true);
    internal static async Task<ProviderActionResult> ArchiveGmailAsync(MailKit.IMailFolder source, ProviderHeader header, CancellationToken token)
    {
        // The Gmail message ID confirms that the UID still names the same message; without it the
        // archive is refused.
        if (header.GmailMessageId is not > 0) throw new ProviderMailboxException("gmail_identity_unavailable", null);
        // Only INBOX membership can be removed here, so a header from any other folder is reported
        // as already archived.
        if (!source.FullName.Equals("INBOX", StringComparison.OrdinalIgnoreCase)) throw new ProviderMailboxException("already_archived", null);
        if (source.IsOpen) await source.CloseAsync(false, token).ConfigureAwait(false);
        if (await source.OpenAsync(MailKit.FolderAccess.ReadWrite, token).ConfigureAwait(false) != MailKit.FolderAccess.ReadWrite) throw new ProviderMailboxException("write_unavailable", null);
        var submitted = false; try
        {
            if (source.UidValidity != header.UidValidity) throw new ProviderMailboxException("identity_changed", null);
            // Exactly one summary must come back matching both the UID and the Gmail message ID
            // before anything is changed.
            var identity = (await source.FetchAsync([new UniqueId(header.Uid)], MessageSummaryItems.UniqueId | MessageSummaryItems.GMailMessageId, token).ConfigureAwait(false)).ToArray();
            if (identity.Length != 1 || identity[0].UniqueId.Id != header.Uid || identity[0].GMailMessageId != header.GmailMessageId) throw new ProviderMailboxException("identity_changed", null);
            // From here on the command may have reached the server, so unexpected errors become
            // action_uncertain instead of action_not_started.
            submitted = true;
            // Removing the Inbox label leaves the message's other labels in place.
            await source.RemoveLabelsAsync(new UniqueId(header.Uid), ["\\Inbox"], true, token).ConfigureAwait(false);
            // A UIDVALIDITY change after the store means the UID may have named another message,
            // so the outcome is uncertain.
            if (source.UidValidity != header.UidValidity) throw new ProviderMailboxException("action_uncertain", null);
            return new ProviderActionResult(null, null, null);
        }
        catch (ProviderMailboxException) { throw; }
        catch (MailKit.CommandException) { throw new ProviderMailboxException("action_rejected", null); }
        catch { throw new ProviderMailboxException(submitted ? "action_uncertain" : "action_not_started", null); }
        finally { if (source.IsOpen) try { await source.CloseAsync(false, token).ConfigureAwait(false); } catch { } }
    }
    internal static async Task<ProviderActionResult> ExecuteOnFolderAsync(MailKit.IMailFolder source, ImapCapabilities capabilities, ProviderHeader header, MailMessageAction action, Func<Task<MailKit.IMailFolder>> resolveTarget, CancellationToken ct)
    {
        // Closing first forces a fresh read-write open, so UIDVALIDITY reflects the current server
        // state; a read-only grant fails as write_unavailable before anything is sent.
        if (source.IsOpen) await source.CloseAsync(false, ct).ConfigureAwait(false);
        if (await source.OpenAsync(MailKit.FolderAccess.ReadWrite, ct).ConfigureAwait(false) != MailKit.FolderAccess.ReadWrite)
            throw new ProviderMailboxException("write_unavailable", null);
        // submitted marks that a mutating command may have been sent. acknowledged marks the point
        // from which a CommandException no longer proves the server refused the whole action.
        var submitted = false;
        var acknowledged = false;
        try
        {
            if (source.UidValidity != header.UidValidity) throw new ProviderMailboxException("identity_changed", null);
            var uid = new UniqueId(header.Uid);
            // The UID must still exist; a missing message is reported as original_missing instead
            // of becoming a silent no-op.
            var originals = await source.FetchAsync([uid], MessageSummaryItems.UniqueId, ct).ConfigureAwait(false);
            if (originals.Count != 1 || originals[0].UniqueId != uid) throw new ProviderMailboxException("original_missing", null);
            if (source.UidValidity != header.UidValidity) throw new ProviderMailboxException("identity_changed", null);
            // MarkRead and MarkUnread add or remove \Seen, Flag and Unflag add or remove \Flagged.
            // Silent suppresses the server's echo of the new flags.
            if (action is MailMessageAction.MarkRead or MailMessageAction.MarkUnread or MailMessageAction.Flag or MailMessageAction.Unflag)
            {
                var flag = action is MailMessageAction.MarkRead or MailMessageAction.MarkUnread ? MessageFlags.Seen : MessageFlags.Flagged;
                var add = action is MailMessageAction.MarkRead or MailMessageAction.Flag;
                submitted = true;
                // A false result from the store is reported as write_unavailable.
                if (!await source.StoreAsync(uid, new StoreFlagsRequest(add ? StoreAction.Add : StoreAction.Remove, flag) { Silent = true }, ct).ConfigureAwait(false)) throw new ProviderMailboxException("write_unavailable", null);
                return new ProviderActionResult(null, null, null);
            }
            // Every remaining action is a move to a destination folder.
            if (action is not (MailMessageAction.Move or MailMessageAction.Delete or MailMessageAction.Junk or MailMessageAction.Archive)) throw new ProviderMailboxException("unsupported_action", null);
            // Either MOVE or UIDPLUS must be present: MOVE moves in one command, while the
            // fallback needs UIDPLUS for the destination UID and for an expunge limited to this
            // one UID.
            if (!capabilities.HasFlag(ImapCapabilities.UidPlus) && !capabilities.HasFlag(ImapCapabilities.Move)) throw new ProviderMailboxException("safe_move_unavailable", null);
            // The destination is resolved only after the source checks pass, and moving into the
            // same folder is refused.
            var target = await resolveTarget().ConfigureAwait(false);
            if (target.FullName == source.FullName) throw new ProviderMailboxException("already_in_folder", null);
            // UIDVALIDITY is checked once more just before the move, because resolving the target
            // ran further commands.
            if (source.UidValidity != header.UidValidity) throw new ProviderMailboxException("identity_changed", null);
            // A CommandException before this point maps to action_rejected. Afterwards it falls
            // through to the general catch and becomes action_uncertain, because part of the move
            // may have happened.
            acknowledged = true;
            submitted = true;
            UniqueId? destination;
            // With MOVE the returned UniqueId is the destination UID when the server reports one,
            // otherwise null; either way it is passed back.
            if (capabilities.HasFlag(ImapCapabilities.Move)) destination = await source.MoveToAsync(uid, target, ct).ConfigureAwait(false);
            else
            {
                // The fallback copies, requires a valid destination UID, marks \Deleted and
                // expunges only this UID, so other messages already marked deleted in the folder
                // stay.
                destination = await source.CopyToAsync(uid, target, ct).ConfigureAwait(false);
                if (destination is not { IsValid: true } || source.UidValidity != header.UidValidity) throw new ProviderMailboxException("action_uncertain", null);
                if (!await source.StoreAsync(uid, new StoreFlagsRequest(StoreAction.Add, MessageFlags.Deleted) { Silent = true }, ct).ConfigureAwait(false)) throw new ProviderMailboxException("action_uncertain", null);
                await source.ExpungeAsync([uid], ct).ConfigureAwait(false);
            }
            // The result carries the destination folder and, when known, the destination UID and
            // its UIDVALIDITY.
            return new ProviderActionResult(target.FullName, destination?.Id, destination?.Validity);
        }
        catch (ProviderMailboxException) { throw; }
        catch (MailKit.CommandException) when (!acknowledged) { throw new ProviderMailboxException("action_rejected", null); }
        catch { throw new ProviderMailboxException(submitted ? "action_uncertain" : "action_not_started", null); }
        finally
        {
            if (source.IsOpen)
            {
                // Closing uses CancellationToken.None so a cancelled operation still releases the
                // selected folder; close errors are ignored because the action's outcome is
                // already decided.
                try { await source.CloseAsync(false, CancellationToken.None).ConfigureAwait(false); }
                catch { }
            }
        }
    }
    /// <summary>
    /// Move needs an explicit, validated path. Other actions map to a special-use folder: Delete to
    /// Trash, Junk to Junk, Archive to Archive, and anything else, such as Reply from
    /// AppendSentAsync, to Sent.
    /// </summary>
    private async Task<MailKit.IMailFolder> ResolveActionFolderAsync(MailMessageAction action, string? path, CancellationToken token)
    {
        if (action == MailMessageAction.Move)
        {
            if (path is null) throw new ProviderMailboxException("destination_required", null);
            ValidateFolder(path);
            return await _client.GetFolderAsync(path, token).ConfigureAwait(false);
        }
        var special = action switch { MailMessageAction.Delete => MailKit.SpecialFolder.Trash, MailMessageAction.Junk => MailKit.SpecialFolder.Junk, MailMessageAction.Archive => MailKit.SpecialFolder.Archive, _ => MailKit.SpecialFolder.Sent };
        // When the server does not support special-use lookup or has no such folder, the lookup
        // falls back to a search by name.
        try { if (_client.GetFolder(special) is { } folder) return folder; } catch (Exception failure) when (failure is MailKit.FolderNotFoundException or NotSupportedException) { }
        // Names are tried in list order against discovered folders that can be opened,
        // case-insensitively, so for Delete a folder named Deleted Items wins over Trash when both
        // exist.
        string[] names = action switch { MailMessageAction.Delete => ["Deleted Items", "Trash", "Deleted Messages"], MailMessageAction.Junk => ["Junk E-mail", "Junk Email", "Junk", "Spam"], MailMessageAction.Archive => ["Archive"], _ => ["Sent Items", "Sent", "Sent Messages"] };
        var folders = await DiscoverFoldersAsync(token).ConfigureAwait(false); var folder_ = names.Select(name => folders.FirstOrDefault(f => f.CanOpen && f.Path.Equals(name, StringComparison.OrdinalIgnoreCase))).FirstOrDefault(f => f is not null) ?? throw new ProviderMailboxException("destination_unavailable", null);
        return await _client.GetFolderAsync(folder_.Path, token).ConfigureAwait(false);
    }
    /// <summary>
    /// Gmail accounts complete immediately without appending. Otherwise the raw MIME is parsed, and
    /// it must carry a Message-ID because that header is how a repeated call finds the earlier
    /// copy.
    /// </summary>
    public Task AppendSentAsync(byte[] mime, CancellationToken token) => _gmail is not null ? Task.CompletedTask : RunAsync(async ct =>
    {
        using var input = new MemoryStream(mime, false); using var message = await MimeKit.MimeMessage.LoadAsync(input, ct).ConfigureAwait(false);
        if (string.IsNullOrEmpty(message.MessageId)) throw new ProviderMailboxException("invalid_identity", null);
        // Reply has no special folder of its own, so ResolveActionFolderAsync falls through to the
        // Sent lookup.
        var folder = await ResolveActionFolderAsync(MailMessageAction.Reply, null, ct).ConfigureAwait(false);
        if (folder.IsOpen) await folder.CloseAsync(false, ct).ConfigureAwait(false);
        await folder.OpenAsync(FolderAccess.ReadWrite, ct).ConfigureAwait(false);
        try
        {
            // The append happens only when no message in Sent has this Message-ID, so retrying
            // after an uncertain failure does not store a duplicate.
            if ((await folder.SearchAsync(SearchQuery.HeaderContains("Message-ID", message.MessageId), ct).ConfigureAwait(false)).Count == 0)
                await folder.AppendAsync(message, MessageFlags.Seen, message.Date, ct).ConfigureAwait(false);
            return true;
        }
        finally { if (folder.IsOpen) await folder.CloseAsync(false, ct).ConfigureAwait(false); }
    }, token, 80L * 1024 * 1024, true);
    public Task<IReadOnlyDictionary<uint, byte[]>> ReadOriginalBatchAsync(IReadOnlyList<ProviderHeader> headers, CancellationToken token) => RunAsync<IReadOnlyDictionary<uint, byte[]>>(async ct =>
    {
        // A batch is 1 to 50 headers from one folder and UIDVALIDITY, with distinct nonzero UIDs,
        // each size from 1 byte to 64 MiB and a combined size within 64 MiB. Anything else is
        // invalid_page before the server is contacted.
        if (headers.Count is < 1 or > PageSize || headers.Sum(h => h.Size) > MaximumOriginal || headers.Any(h => h.Size is < 1 or > MaximumOriginal || h.Uid == 0 || h.Folder != headers[0].Folder || h.UidValidity != headers[0].UidValidity) || headers.Select(h => h.Uid).Distinct().Count() != headers.Count)
            throw new ProviderMailboxException("invalid_page", null);
        // Maps each UID to its header, so the stream callback knows the exact byte count to
        // expect.
        var expected = headers.ToDictionary(h => h.Uid);
        var result = new Dictionary<uint, byte[]>();
        var folder = await _client.GetFolderAsync(headers[0].Folder, ct).ConfigureAwait(false);
        // Reopening read-only gives a fresh UIDVALIDITY; a mismatch means the UIDs may now name
        // other messages.
        await RefreshReadOnlyAsync(folder, ct).ConfigureAwait(false);
        if (Stamp(folder).UidValidity != headers[0].UidValidity) throw new ProviderMailboxException("identity_changed", null);
        try
        {
            // The callback runs once per message the server returns, in the server's order.
            await ((IImapFolder)folder).GetStreamsAsync(headers.Select(h => new UniqueId(h.Uid)).ToArray(), async (_, _, uid, stream, cancellation) =>
            {
                // A UID that was not requested, or one seen twice, means the response does not
                // match the request.
                if (!expected.TryGetValue(uid.Id, out var header) || result.ContainsKey(uid.Id)) throw new ProviderMailboxException("original_mismatch", null);
                // The buffer is sized from the header's Size, so the server's message must be
                // exactly that long.
                var bytes = new byte[(int)header.Size];
                try
                {
                    // ReadExactlyAsync throws EndOfStreamException when the message is shorter
                    // than Size, and one more readable byte means it is longer; both cases become
                    // original_mismatch.
                    await stream.ReadExactlyAsync(bytes, cancellation).ConfigureAwait(false);
                    if (await stream.ReadAsync(new byte[1], cancellation).ConfigureAwait(false) != 0) throw new ProviderMailboxException("original_mismatch", null);
                    result.Add(uid.Id, bytes);
                }
                catch (EndOfStreamException) { CryptographicOperations.ZeroMemory(bytes); throw new ProviderMailboxException("original_mismatch", null); }
                catch { CryptographicOperations.ZeroMemory(bytes); throw; }
            }, ct).ConfigureAwait(false);
            // Rechecked after the download, so bytes are never returned under a UIDVALIDITY that
            // changed during the fetch.
            if (folder.UidValidity != headers[0].UidValidity) throw new ProviderMailboxException("identity_changed", null);
            return result;
        }
        catch
        {
            // On any failure every buffer collected so far is zeroed before the exception leaves,
            // so partial message content does not stay readable in memory.
            foreach (var bytes in result.Values) CryptographicOperations.ZeroMemory(bytes);
            throw;
        }
    }, token, 80L * 1024 * 1024);

    /// <summary>
    /// A disposed provider reports disconnected without touching the client; otherwise both the
    /// connection and the login must be live.
    /// </summary>
    public bool IsConnected => !_disposed && _client.IsConnected && _client.IsAuthenticated;

    internal WorkMailImapProvider(string region, GmailAccessSession? gmail = null)
    {
        // A region that parses as a custom connection must name IMAP.
        _settings = CustomMailConnection.Parse(region);
        if (_settings is not null && _settings.Protocol != CustomMailProtocol.Imap) throw new ProviderMailboxException("invalid_server", null);
        _host = MailProviderEndpoint.Host(region);
        _gmail = gmail;
        // The Gmail session must be supplied for the google-gmail region and for no other, checked
        // in both directions.
        if ((region == "google-gmail") != (gmail is not null)) throw new ProviderMailboxException("gmail_authorization_required", null);
        // A client exists from construction on, so _client is never null.
        _client = CreateClient();
    }
    public Task<IReadOnlyList<ProviderFolder>> ConnectAsync(string address, System.Security.SecureString password, CancellationToken token)
        => ConnectAsync(address, password, null, token);
    public Task<IReadOnlyList<ProviderFolder>> ConnectAsync(string address, System.Security.SecureString password, IReadOnlyList<ProviderFolder>? knownFolders, CancellationToken token)
    {
        WorkMailEndpoint.ValidateAddress(address);
        // Passwords of 1 to 4096 characters are accepted.
        if (password.Length is < 1 or > 4096) throw new ProviderMailboxException("invalid_password", null);
        // The caller's SecureString is copied and frozen, so the caller can dispose its own.
        // ConnectCoreAsync disposes this copy when the connect completes.
        var secret = password.Copy(); secret.MakeReadOnly();
        return ConnectCoreAsync(address, secret, knownFolders, token);
    }
    private async Task<IReadOnlyList<ProviderFolder>> ConnectCoreAsync(string address, System.Security.SecureString secret, IReadOnlyList<ProviderFolder>? knownFolders, CancellationToken token)
    {
        using (secret)
            return await RunAsync(async ct =>
            {
                // Port 993 with TLS on connect is the default when there are no custom settings; a
                // connection that did not end up encrypted, possible with a custom TLS mode, is
                // refused.
                await _client.ConnectAsync(_host, _settings?.Port ?? 993, _settings?.IncomingTls ?? SecureSocketOptions.SslOnConnect, ct).ConfigureAwait(false);
                if (!_client.IsSecure) throw new ProviderMailboxException("tls_required", null);
                // The login secret comes from MailConnectionSecrets.Incoming using the settings,
                // and the finally below disposes it whether or not login succeeds.
                var incoming = MailConnectionSecrets.Incoming(secret, _settings);
                try
                {
                    await AuthenticateAsync(address, incoming, ct).ConfigureAwait(false);
                    // A new session forgets the placeholder headers of any earlier one.
                    _unavailableHeaders.Clear();
                    // Only after login succeeds is a read-only copy kept for later reconnects,
                    // replacing and disposing any earlier copy.
                    _sessionSecret?.Dispose(); _sessionSecret = incoming.Copy(); _sessionSecret.MakeReadOnly(); _sessionAddress = address;
                    // Folders supplied by the caller skip the LIST round trip.
                    return knownFolders ?? await DiscoverFoldersAsync(ct).ConfigureAwait(false);
                } finally { incoming?.Dispose(); }
            }, token).ConfigureAwait(false);
    }
    private async Task AuthenticateAsync(string address, System.Security.SecureString secret, CancellationToken token)
    {
        if (_gmail is not null)
        {
            // Gmail requires XOAUTH2 to be advertised; the secret is exchanged through the Gmail
            // session for an access token used in the SASL login.
            if (!_client.AuthenticationMechanisms.Contains("XOAUTH2")) throw new ProviderMailboxException("gmail_oauth_unavailable", null);
            var access = await _gmail.AccessAsync(address, secret, token).ConfigureAwait(false);
            await _client.AuthenticateAsync(new SaslMechanismOAuth2(address, access), token).ConfigureAwait(false);
            // X-GM-EXT-1 must be present after login, because every Gmail identity check depends
            // on the Gmail message IDs it provides.
            if (!_client.Capabilities.HasFlag(ImapCapabilities.GMailExt1))
                throw new ProviderMailboxException("gmail_identity_unavailable", null);
            return;
        }
        // Without custom settings the mechanism list is cut to PLAIN alone. With them, only the
        // OAuth mechanisms are removed, so MailKit chooses among the remaining password mechanisms
        // the server offered.
        if (_settings is null) { _client.AuthenticationMechanisms.Clear(); _client.AuthenticationMechanisms.Add("PLAIN"); }
        else
        {
            _client.AuthenticationMechanisms.Remove("XOAUTH2");
            _client.AuthenticationMechanisms.Remove("OAUTHBEARER");
        }
        // The login name is the configured username when set, otherwise the mail address.
        await _client.AuthenticateAsync(new NetworkCredential(_settings?.Username ?? address, secret), token).ConfigureAwait(false);
    }
    public Task<IReadOnlyList<ProviderFolder>> ReadFoldersAsync(CancellationToken token) => RunAsync(DiscoverFoldersAsync, token);
    private async Task<IReadOnlyList<ProviderFolder>> DiscoverFoldersAsync(CancellationToken ct)
    {
        var folders = new Dictionary<string, ProviderFolder>(StringComparer.Ordinal);
        foreach (var space in _client.PersonalNamespaces)
        {
            var observedAt = DateTimeOffset.UtcNow;
            // Unread counts are recorded only for selectable folders and only when the listing
            // with STATUS succeeded.
            var countsAvailable = true;
            IList<MailKit.IMailFolder> values;
            // Some servers reject LIST with STATUS; the listing is then repeated without counts,
            // and countsAvailable is cleared for this namespace.
            try { values = await _client.GetFoldersAsync(space, MailKit.StatusItems.Unread, false, ct).ConfigureAwait(false); }
            catch (ImapCommandException) { values = await _client.GetFoldersAsync(space, MailKit.StatusItems.None, false, ct).ConfigureAwait(false); countsAvailable = false; }
            foreach (var folder in values)
            {
                // Every folder name and parent name must pass ValidateFolder, so one unusable name
                // fails the whole listing.
                ValidateFolder(folder.FullName); if (folder.ParentFolder?.FullName is { Length: > 0 } parent) ValidateFolder(folder.ParentFolder.FullName);
                // NoSelect and NonExistent folders stay in the tree but are marked not selectable
                // and carry no unread count.
                var selectable = !folder.Attributes.HasFlag(FolderAttributes.NoSelect) && !folder.Attributes.HasFlag(FolderAttributes.NonExistent);
                // Keyed by full name with ordinal comparison; a name listed in two namespaces
                // keeps the later entry.
                folders[folder.FullName] = new(folder.FullName, folder.ParentFolder?.FullName, selectable, selectable && countsAvailable ? folder.Unread : null, selectable && countsAvailable ? observedAt : null) { ObservedAt = observedAt };
                // Listing stops with folder_limit as soon as more than 5000 distinct names are
                // collected.
                if (folders.Count > 5000) throw new ProviderMailboxException("folder_limit", null);
            }
        }
        // An account with no folders is an error; the result is sorted by path with ordinal
        // comparison, giving a stable order.
        if (folders.Count == 0) throw new ProviderMailboxException("no_folders", null);
        return [.. folders.Values.OrderBy(x => x.Path, StringComparer.Ordinal)];
    }
    /// <summary>
    /// Accepts non-empty names of at most 512 UTF-16 units with no control characters; the strict
    /// UTF-8 encoder then throws on unpaired surrogates, which have no UTF-8 form.
    /// </summary>
    private static void ValidateFolder(string path)
    {
        if (string.IsNullOrEmpty(path) || path.Length > 512 || path.Any(char.IsControl)) throw new ProviderMailboxException("unsupported_folder", null);
        _ = new UTF8Encoding(false, true).GetByteCount(path);
    }
    /// <summary>
    /// Pages from newest to oldest by sequence index, 50 at a time. Example: with 120 messages and
    /// no cursor the range is 70..119 and the returned cursor has BeforeIndex 69; the next pages
    /// are 20..69 and then 0..19, after which no cursor is returned.
    /// </summary>
    public Task<ProviderPage> ReadPageAsync(string folder, ProviderPageCursor? cursor, CancellationToken token) => RunAsync(async ct =>
    {
        ValidateFolder(folder);
        var source = await _client.GetFolderAsync(folder, ct).ConfigureAwait(false);
        await RefreshReadOnlyAsync(source, ct).ConfigureAwait(false);
        var stamp = Stamp(source);
        // A cursor stays valid only while UIDVALIDITY, UIDNEXT and count all match, so any
        // arrival, expunge or recreation ends the walk with folder_changed.
        if (cursor is not null && (stamp.UidValidity != cursor.UidValidity || stamp.UidNext != cursor.UidNext || stamp.Count != cursor.Count)) throw new ProviderMailboxException("folder_changed", null);
        var end = cursor?.BeforeIndex ?? stamp.Count - 1;
        // BeforeIndex may be -1, meaning nothing older remains, and then an empty page is
        // returned.
        if (end < -1 || end >= stamp.Count) throw new ProviderMailboxException("invalid_page", null);
        if (end < 0) return new ProviderPage([], null, stamp.Count);
        var start = Math.Max(0, end - PageSize + 1);
        var values = await FetchRangeHeadersAsync(source, start, end, ct).ConfigureAwait(false);
        // The folder is fetched and stamped again to confirm nothing changed while the headers
        // were read.
        source = await _client.GetFolderAsync(folder, ct).ConfigureAwait(false);
        var afterStamp = Stamp(source);
        if (afterStamp != stamp) throw new ProviderMailboxException("folder_changed", null);
        // Headers are returned newest UID first, and the page must hold exactly one distinct
        // nonzero UID per index.
        var ordered = values.OrderByDescending(x => x.Uid).ToArray();
        if (ordered.Length != end - start + 1 || ordered.Any(x => x.Uid == 0) || ordered.Select(x => x.Uid).Distinct().Count() != ordered.Length) throw new ProviderMailboxException("incomplete_headers", null);
        return new(ordered, start > 0 ? new(stamp.UidValidity, stamp.UidNext, stamp.Count, start - 1) : null, stamp.Count);
    }, token);
    /// <summary>
    /// Reads the identity triple of a folder opened read-only, so a stamp can only be taken after
    /// RefreshReadOnlyAsync or ReconnectReadOnlyAsync. Zero UIDVALIDITY or a missing UIDNEXT throws
    /// identity_unavailable. The tuple compares by value, so callers detect change with !=.
    /// </summary>
    private static (uint UidValidity, uint UidNext, int Count) Stamp(MailKit.IMailFolder folder)
    {
        if (folder.Access != MailKit.FolderAccess.ReadOnly || folder.UidValidity == 0 || folder.UidNext is not { Id: > 0 }) throw new ProviderMailboxException("identity_unavailable", null);
        return (folder.UidValidity, folder.UidNext.Value.Id, folder.Count);
    }
    /// <summary>
    /// Closing without expunging and then opening read-only makes the server report UIDVALIDITY,
    /// UIDNEXT and the message count afresh.
    /// </summary>
    internal static async Task RefreshReadOnlyAsync(MailKit.IMailFolder folder, CancellationToken token)
    {
        if (folder.IsOpen) await folder.CloseAsync(false, token).ConfigureAwait(false);
        await folder.OpenAsync(FolderAccess.ReadOnly, token).ConfigureAwait(false);
    }
    /// <summary>
    /// Walks a folder from the oldest UID up, resuming after the cursor's AfterUid. IndexHint is
    /// where the previous page stopped, and RetentionPosition.FindAsync turns both into a start
    /// index using UidAt probes.
    /// </summary>
    public Task<RetentionPage> ReadRetentionPageAsync(string folder, RetentionCursor? cursor, CancellationToken token) => RunAsync<RetentionPage>(async ct =>
    {
        ValidateFolder(folder); var source = await _client.GetFolderAsync(folder, ct).ConfigureAwait(false);
        await RefreshReadOnlyAsync(source, ct).ConfigureAwait(false);
        // A first call builds the cursor from the current stamp with AfterUid 0 and IndexHint 0,
        // so the walk starts at the lowest UID; the cursor's UidNext stays fixed as the ceiling
        // for the whole pass.
        var stamp = Stamp(source); var current = cursor ?? new RetentionCursor(stamp.UidValidity, stamp.UidNext, stamp.Count, 0, 0, false);
        if (current.UidValidity != stamp.UidValidity) throw new ProviderMailboxException("identity_changed", null);
        // A cursor whose AfterUid is at or past its ceiling has nothing left and is refused as
        // invalid_page.
        if (current.UidNext == 0 || current.AfterUid >= current.UidNext || current.InitialCount < 0) throw new ProviderMailboxException("invalid_page", null);
        // Fetches the UID at one sequence index and restamps the folder after every probe, so the
        // position search never runs against a changing folder.
        async Task<uint> UidAt(int index)
        {
            var values = (await source.FetchAsync(index, index, MailKit.MessageSummaryItems.UniqueId, ct).ConfigureAwait(false)).Where(x => x.Index == index).ToArray();
            ThrowIfIdentityChanged();
            if (values.Length != 1 || values[0].UniqueId.Id == 0) throw new ProviderMailboxException("incomplete_headers", null);
            return values[0].UniqueId.Id;
        }
        // It captures the source variable, so once source is reassigned below, it stamps the
        // refetched folder.
        void ThrowIfIdentityChanged()
        {
            var afterStamp = Stamp(source);
            if (afterStamp != stamp)
                throw new ProviderMailboxException("folder_changed", "folder_stamp_changed_during_page");
        }
        var start = await RetentionPosition.FindAsync(stamp.Count, current.AfterUid, current.IndexHint, UidAt).ConfigureAwait(false);
        ThrowIfIdentityChanged();
        // SourceChanged stays true once any page has seen UIDNEXT or the count differ from the
        // values the cursor began with.
        current = current with { SourceChanged = current.SourceChanged || current.UidNext != stamp.UidNext || current.InitialCount != stamp.Count };
        // A start at or past the count means no message above AfterUid remains.
        if (start >= stamp.Count) return new([], current, true);
        // Example: count 120 and start 100 give end 119, a page of twenty headers.
        var end = start + Math.Min(PageSize, stamp.Count - start) - 1;
        var values = await FetchRangeHeadersAsync(source, start, end, ct).ConfigureAwait(false);
        var ordered = values.OrderBy(x => x.Uid).ToArray();
        source = await _client.GetFolderAsync(folder, ct).ConfigureAwait(false);
        ThrowIfIdentityChanged();
        if (ordered.Length != end - start + 1) throw new ProviderMailboxException("incomplete_headers", null);
        // UIDs must rise strictly from AfterUid, which rules out overlap with the previous page.
        var previous = current.AfterUid; foreach (var item in ordered) { if (item.Uid <= previous) throw new ProviderMailboxException("invalid_page", null); previous = item.Uid; }
        // Messages at or above the ceiling arrived after the pass began and are left out. Example:
        // ceiling 500 and page UIDs 480, 490, 510 keep 480 and 490, set AfterUid to 490 and mark
        // the pass done.
        var data = ordered.TakeWhile(x => x.Uid < current.UidNext).ToArray();
        // IndexHint counts only the kept headers, so it points at the first index not yet
        // returned.
        var next = current with { AfterUid = data.LastOrDefault()?.Uid ?? current.AfterUid, IndexHint = start + data.Length };
        // The pass is done when headers were cut at the ceiling or the page reached the last
        // index.
        return new(data, next, data.Length < ordered.Length || end == stamp.Count - 1);
    }, token);
    /// <summary>
    /// Removes control characters rune by rune and keeps at most 2048 runes, so a surrogate pair is
    /// never split; null becomes an empty string.
    /// </summary>
    private static string Display(string? value) => string.Concat((value ?? "").EnumerateRunes().Where(c => !Rune.IsControl(c)).Take(2048).Select(c => c.ToString()));
    public Task<byte[]> ReadOriginalAsync(ProviderHeader header, CancellationToken token) => RunAsync(async ct =>
    {
        ValidateFolder(header.Folder);
        // Size must be 1 byte to 64 MiB, because the buffer is allocated from it in advance.
        if (header.Uid == 0 || header.Size is < 1 or > MaximumOriginal) throw new ProviderMailboxException("unsupported_size", null);
        var folder = await _client.GetFolderAsync(header.Folder, ct).ConfigureAwait(false);
        await RefreshReadOnlyAsync(folder, ct).ConfigureAwait(false);
        if (Stamp(folder).UidValidity != header.UidValidity) throw new ProviderMailboxException("identity_changed", null);
        var raw = new byte[(int)header.Size];
        try
        {
            var offset = 0;
            // Each pass asks the server for the bytes from offset to the end of the buffer and
            // requires exactly that many, with no byte beyond.
            while (offset < raw.Length)
            {
                var count = raw.Length - offset;
                await using var stream = await folder.GetStreamAsync(new UniqueId(header.Uid), offset, count, ct).ConfigureAwait(false);
                await stream.ReadExactlyAsync(raw.AsMemory(offset, count), ct).ConfigureAwait(false);
                if (await stream.ReadAsync(new byte[1], ct).ConfigureAwait(false) != 0) throw new ProviderMailboxException("original_mismatch", null);
                offset += count;
            }
            // UIDVALIDITY is checked again, so content is never returned for a UID whose meaning
            // changed during the download.
            if (folder.UidValidity != header.UidValidity) throw new ProviderMailboxException("identity_changed", null);
            return raw;
        }
        catch (EndOfStreamException) { CryptographicOperations.ZeroMemory(raw); throw new ProviderMailboxException("original_mismatch", null); }
        catch { CryptographicOperations.ZeroMemory(raw); throw; }
    }, token, 80L * 1024 * 1024);
    /// <summary>
    /// One minute plus 150 ms per message, clamped between 90 seconds and 10 minutes. Example: 200
    /// messages give 60,000 + 30,000 = 90,000 ms, 2000 give 360,000 ms, and from 3600 messages up
    /// the result is 600,000 ms. Counts below 1 throw.
    /// </summary>
    internal static int BulkMutationTimeoutMilliseconds(int count)
    {
        if (count < 1) throw new ArgumentOutOfRangeException(nameof(count));
        return (int)Math.Clamp(60_000L + 150L * count, 90_000L, 600_000L);
    }
    /// <summary>
    /// Waits for the gate under the admission token; if that token fires, even just after the wait
    /// succeeded, the gate is released again. Mutations then report action_not_started with
    /// cancelled_before_admission when the caller or disposal cancelled, else
    /// operation_timeout_before_admission; reads rethrow the cancellation.
    /// </summary>
    internal static async Task EnterCommandGateAsync(SemaphoreSlim gate, CancellationToken admission, CancellationToken caller, CancellationToken lifetime, bool mutation)
    {
        var entered = false;
        try { await gate.WaitAsync(admission).ConfigureAwait(false); entered = true; admission.ThrowIfCancellationRequested(); }
        catch (OperationCanceledException)
        {
            if (entered) gate.Release();
            if (mutation) throw new ProviderMailboxException("action_not_started", caller.IsCancellationRequested || lifetime.IsCancellationRequested ? "cancelled_before_admission" : "operation_timeout_before_admission");
            throw;
        }
    }
    /// <summary>
    /// The admission wait is bounded by the command window: 10 minutes when more than 8 MiB of
    /// response is allowed, 2 minutes otherwise. The action gets a separate token limited by the
    /// bulk mutation timeout when a batch count is given, else by the same window.
    /// </summary>
    internal async Task<T> RunAsync<T>(Func<CancellationToken, Task<T>> action, CancellationToken token, long maximumResponse = 8 * 1024 * 1024, bool mutation = false, int bulkMutationCount = 0)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // A bulk count is meaningful only for mutations; a negative count, or any count on a read,
        // throws.
        if (bulkMutationCount < 0 || bulkMutationCount > 0 && !mutation) throw new ArgumentOutOfRangeException(nameof(bulkMutationCount));
        var commandWindow = maximumResponse > 8L * 1024 * 1024 ? TimeSpan.FromMinutes(10) : TimeSpan.FromMinutes(2);
        using var operation = CancellationTokenSource.CreateLinkedTokenSource(token, _lifetime.Token);
        operation.CancelAfter(commandWindow);
        // Admission happens outside the try, so a failed wait never reaches the finally that
        // releases the gate.
        await EnterCommandGateAsync(_gate, operation.Token, token, _lifetime.Token, mutation).ConfigureAwait(false);
        using var timedOperation = CancellationTokenSource.CreateLinkedTokenSource(token, _lifetime.Token);
        var mutationTimeoutMilliseconds = bulkMutationCount is 0 ? (int?)null : BulkMutationTimeoutMilliseconds(bulkMutationCount);
        timedOperation.CancelAfter(mutationTimeoutMilliseconds is { } milliseconds ? TimeSpan.FromMilliseconds(milliseconds) : commandWindow);
        // The client in use is captured, so the timeout restored in finally goes to the same
        // instance even if _client is replaced meanwhile.
        var client = _client;
        int? oldTimeout = null;
        var responseStarted = false;
        try
        {
            // Checked again after admission, because disposal may have happened while this call
            // waited.
            ObjectDisposedException.ThrowIf(_disposed, this);
            oldTimeout = client.Timeout;
            // A mutation whose time ran out while queued fails as not started instead of being
            // sent late.
            if (mutation && timedOperation.IsCancellationRequested) throw new ProviderMailboxException("action_not_started", "cancelled_before_dispatch");
            // For large batches the per-command socket timeout is raised to the bulk window.
            if (mutationTimeoutMilliseconds is { } timeoutMilliseconds) client.Timeout = timeoutMilliseconds;
            _budget.Reset(maximumResponse);
            responseStarted = true;
            // Failures are translated below: login errors become authentication_failed, or
            // connection_failed when classified as a connection limit or throttling; TLS handshake
            // errors become tls_failed; missing messages and folders become original_missing and
            // folder_missing; any other exception discards the client and becomes
            // connection_failed.
            return await action(timedOperation.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested && !_lifetime.IsCancellationRequested)
        {
            // A cancellation that neither the caller nor disposal requested can only come from a
            // time limit. The connection may be mid-command, so the client is discarded and the
            // failure reported as operation_timeout.
            _client.Dispose();
            throw new ProviderMailboxException("connection_failed", "operation_timeout");
        }
        catch (OperationCanceledException) { _client.Dispose(); throw; }
        catch (ProviderMailboxException failure)
        {
            // response_limit and action_uncertain always discard the client. action_not_started
            // discards it only once the action has begun and its detail code names an
            // interruption, cancellation, timeout or transport failure. Other provider errors keep
            // the connection.
            if (failure.Code is "response_limit" or "action_uncertain" || (responseStarted && failure.Code == "action_not_started") && (failure.DetailCode?.EndsWith("_interrupted", StringComparison.Ordinal) == true || failure.DetailCode?.EndsWith("_cancelled", StringComparison.Ordinal) == true || failure.DetailCode is "operation_timeout" or "network_timeout" or "connection_reset" or "server_disconnected" or "imap_protocol_error" or "transport_io_failed" or "network_failed")) _client.Dispose();
            throw;
        }
        catch (MailKit.Security.AuthenticationException failure) { var reason = MailConnectionFailure.Classify(failure); throw new ProviderMailboxException(reason is "server_connection_limit" or "server_throttled" ? "connection_failed" : "authentication_failed", reason); }
        catch (MailKit.Security.SslHandshakeException) { throw new ProviderMailboxException("tls_failed", null); }
        catch (MailKit.MessageNotFoundException) { throw new ProviderMailboxException("original_missing", null); }
        catch (MailKit.FolderNotFoundException) { throw new ProviderMailboxException("folder_missing", null); }
        catch (Exception failure) { _client.Dispose(); throw new ProviderMailboxException("connection_failed", MailConnectionFailure.Classify(failure)); }
        finally
        {
            // The socket timeout is restored only when it was changed, and the gate is released in
            // an inner finally so a failed restore cannot leave it held.
            try { if (mutationTimeoutMilliseconds is not null && oldTimeout is { } timeout) try { client.Timeout = timeout; } catch (ObjectDisposedException) { } }
            finally { _gate.Release(); }
        }
    }
    /// <summary>
    /// Marks the provider disposed and cancels the lifetime first, so queued and running calls
    /// stop; then it takes the gate, so the client and secret are not disposed under a running
    /// operation. A second call returns at once.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true; _lifetime.Cancel(); await _gate.WaitAsync().ConfigureAwait(false);
        try { _client.Dispose(); _sessionSecret?.Dispose(); _sessionSecret = null; _sessionAddress = null; _unavailableHeaders.Clear(); }
        finally { _gate.Release(); _lifetime.Dispose(); }
    }
    public Task<EmptyTrashObservation?> ObserveEmptyTrashAsync(string folder, CancellationToken token) => RunAsync(async ct =>
    {
        // Gmail accounts return null; otherwise the named folder is compared with the resolved
        // trash folder.
        if (_gmail is not null) return null; var trash = await ResolveActionFolderAsync(MailMessageAction.Delete, null, ct).ConfigureAwait(false);
        return await ObserveEmptyTrashOnFolderAsync(trash, folder, ct).ConfigureAwait(false);
    }, token);
    /// <summary>
    /// Returns an observation with the trash folder's UIDVALIDITY only when folder is the trash
    /// folder and a fresh read-only open shows zero messages; every other case gives null.
    /// </summary>
    internal static async Task<EmptyTrashObservation?> ObserveEmptyTrashOnFolderAsync(MailKit.IMailFolder trash, string folder, CancellationToken token)
    {
        if (trash.FullName != folder) return null;
        await RefreshReadOnlyAsync(trash, token).ConfigureAwait(false);
        var stamp = Stamp(trash);
        return stamp.Count == 0 ? new(folder, stamp.UidValidity) : null;
    }
    /// <summary>
    /// Reports which UIDs of a purge batch are still in the trash folder. Whenever the membership
    /// or the server state does not fit, it returns null instead of throwing.
    /// </summary>
    public Task<PurgeBatchObservation?> InspectPurgeBatchAsync(FolderActionMembership membership, CancellationToken token) => RunAsync(async ct =>
    {
        ValidateFolder(membership.Folder); var source = await _client.GetFolderAsync(membership.Folder, ct).ConfigureAwait(false);
        var trash = await ResolveActionFolderAsync(MailMessageAction.Delete, null, ct).ConfigureAwait(false);
        return await InspectPurgeBatchOnFolderAsync(source, trash, membership, _gmail is not null, ct).ConfigureAwait(false);
    }, token);
    internal static async Task<PurgeBatchObservation?> InspectPurgeBatchOnFolderAsync(MailKit.IMailFolder source, MailKit.IMailFolder trash, FolderActionMembership membership, bool gmail, CancellationToken ct)
    {
        // The membership must describe the trash folder itself, with 1 to 2000 UIDs below UIDNEXT
        // in strictly ascending order. Sorted order is required because later checks use
        // Array.BinarySearch.
        if (source.FullName != trash.FullName || membership.Folder != source.FullName || membership.TrashFolder != source.FullName || membership.UidValidity == 0 || membership.UidNext == 0 || membership.Uids.Length is < 1 or > 2000 || membership.Uids.Any(uid => uid == 0 || !(uid < membership.UidNext)) || !membership.Uids.SequenceEqual(membership.Uids.Distinct().Order())) return null;
        await RefreshReadOnlyAsync(source, ct).ConfigureAwait(false);
        if (source.UidValidity != membership.UidValidity) return null;
        var ids = membership.Uids.Select(uid => new UniqueId(uid)).ToArray();
        // UID SEARCH over the batch returns only the UIDs still present.
        var found = await source.SearchAsync(MailKit.Search.SearchQuery.Uids(ids), ct).ConfigureAwait(false);
        if (source.UidValidity != membership.UidValidity) return null;
        // Example: batch 10, 11, 12 and a search returning 11 give remaining [11].
        var remaining = found.Select(id => id.Id).Order().ToArray();
        if (remaining.Distinct().Count() != remaining.Length || remaining.Any(uid => Array.BinarySearch(membership.Uids, uid) < 0)) return null;
        if (gmail)
        {
            // On Gmail every UID must still be present and each fetched Gmail message ID must
            // equal the recorded one; any partial state yields null.
            if (remaining.Length != ids.Length) return null;
            var identities = (await source.FetchAsync(ids, MessageSummaryItems.UniqueId | MessageSummaryItems.GMailMessageId, ct).ConfigureAwait(false)).Where(h => Array.BinarySearch(membership.Uids, h.UniqueId.Id) >= 0).ToArray();
            if (source.UidValidity != membership.UidValidity || membership.GmailIds is null || identities.Length != ids.Length || !identities.Select(h => h.UniqueId.Id).ToHashSet().SetEquals(membership.Uids) || identities.Any(h => !membership.GmailIds.TryGetValue(h.UniqueId.Id, out var gmailId) || h.GMailMessageId != gmailId)) return null;
        }
        return new(source.FullName, membership.UidValidity, remaining);
    }
    public Task<FolderMoveResult> EmptyFolderBatchAsync(FolderActionMembership membership, IReadOnlyList<uint> uids, CancellationToken token) => RunAsync(async ct =>
    {
        ValidateFolder(membership.Folder); var source = await _client.GetFolderAsync(membership.Folder, ct).ConfigureAwait(false);
        var trash = await ResolveActionFolderAsync(MailMessageAction.Delete, null, ct).ConfigureAwait(false);
        return await EmptyFolderBatchOnFolderAsync(source, trash, _client.Capabilities, membership, uids, _gmail is not null, ct).ConfigureAwait(false);
    }, token, mutation: true, bulkMutationCount: uids.Count);
    internal static async Task<FolderMoveResult> EmptyFolderBatchOnFolderAsync(MailKit.IMailFolder source, MailKit.IMailFolder trash, MailKit.Net.Imap.ImapCapabilities capabilities, FolderActionMembership membership, IReadOnlyList<uint> uids, bool gmail, CancellationToken token)
    {
        // Purging is allowed only inside the trash folder, and the membership must have been taken
        // there.
        if (source.FullName != trash.FullName || membership.Folder != source.FullName || membership.TrashFolder != source.FullName) throw new ProviderMailboxException("not_deleted_folder", null);
        // UIDPLUS is required so the expunge removes only these UIDs, not other messages already
        // marked \Deleted.
        if (!capabilities.HasFlag(MailKit.Net.Imap.ImapCapabilities.UidPlus)) throw new ProviderMailboxException("safe_empty_unavailable", null);
        // Each UID must be nonzero, below the membership's UIDNEXT and present in its sorted UID
        // list, with 1 to 2000 distinct UIDs.
        if (membership.UidValidity == 0 || membership.UidNext == 0 || uids.Count is < 1 or > 2000 || uids.Any(id => id == 0 || id >= membership.UidNext || Array.BinarySearch(membership.Uids, id) < 0) || uids.Distinct().Count() != uids.Count) throw new ProviderMailboxException("invalid_identity", null);
        if (source.IsOpen) await source.CloseAsync(false, token).ConfigureAwait(false);
        if (await source.OpenAsync(MailKit.FolderAccess.ReadWrite, token).ConfigureAwait(false) != MailKit.FolderAccess.ReadWrite) throw new ProviderMailboxException("write_unavailable", null);
        // stage names the step in progress and becomes the prefix of the detail code. Example: a
        // dropped connection during expunge gives action_uncertain with purge_expunge_interrupted.
        var submitted = false; var transportFailed = false; var stage = "purge_verify_before";
        try
        {
            if (source.UidValidity != membership.UidValidity) throw new ProviderMailboxException("identity_changed", null);
            var ids = uids.Order().Select(uid => new UniqueId(uid)).ToArray();
            var expected = uids.ToHashSet();
            MailKit.MessageSummaryItems headerItems = MailKit.MessageSummaryItems.UniqueId | (gmail ? MailKit.MessageSummaryItems.GMailMessageId : 0);
            // Every batch UID must still be present before anything is flagged; a gap means the
            // folder changed since the membership was read.
            var headers = (await source.FetchAsync(ids, headerItems, token).ConfigureAwait(false)).Where(h => expected.Contains(h.UniqueId.Id)).ToArray();
            if (source.UidValidity != membership.UidValidity) throw new ProviderMailboxException("identity_changed", null);
            if (headers.Length != ids.Length || !headers.Select(h => h.UniqueId.Id).ToHashSet().SetEquals(uids)) throw new ProviderMailboxException("folder_changed", null);
            if (gmail && headers.Any(h => h.GMailMessageId is not > 0 || membership.GmailIds is null || !membership.GmailIds.TryGetValue(h.UniqueId.Id, out var id) || h.GMailMessageId != id)) throw new ProviderMailboxException("identity_changed", null);
            submitted = true;
            stage = "purge_store";
            // The store reports UIDs it could not modify, and any such UID makes the result
            // uncertain.
            if ((await source.StoreAsync(ids, new StoreFlagsRequest(StoreAction.Add, MessageFlags.Deleted) { Silent = true }, token).ConfigureAwait(false)).Count != 0) throw new ProviderMailboxException("action_uncertain", null);
            stage = "purge_expunge";
            await source.ExpungeAsync(ids, token).ConfigureAwait(false);
            stage = "purge_verify_after";
            // Afterwards a UID SEARCH for the batch must find nothing, which shows the purge took
            // effect.
            if (source.UidValidity != membership.UidValidity ||
                (await source.SearchAsync(MailKit.Search.SearchQuery.Uids(ids), token).ConfigureAwait(false)).Count != 0)
                throw new ProviderMailboxException("action_uncertain", null);
            // No destination map is returned, because purged messages have no new location.
            return new(source.FullName, null, new Dictionary<uint, uint>(), membership.GmailIds);
        }
        catch (ProviderMailboxException) { throw; }
        catch (Exception failure)
        {
            // Set so the finally does not send CLOSE on a connection that has just failed.
            transportFailed = true;
            // A CommandException means the server refused, a cancellation means a token fired, and
            // anything else is treated as an interruption.
            var code = failure is MailKit.CommandException ? "rejected" : failure is OperationCanceledException ? "cancelled" : "interrupted";
            throw new ProviderMailboxException(submitted ? "action_uncertain" : "action_not_started", stage + "_" + code);
        }
        finally
        {
            if (!transportFailed && source.IsOpen)
            {
                // Closing gets its own five-second limit, so cleanup cannot hang after the
                // caller's token has expired.
                using var cleanup = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                try { await source.CloseAsync(false, cleanup.Token).ConfigureAwait(false); }
                catch { }
            }
        }
    }

    /// <summary>
    /// Membership for a folder action, without the unread list.
    /// </summary>
    public Task<FolderActionMembership> PrepareFolderActionAsync(string folder, MailMessageAction action, CancellationToken token)
        => ReadFolderActionMembershipAsync(folder, action, includeUnread: false, token);

    /// <summary>
    /// Membership for reviewing an empty-trash action, including the unread UIDs.
    /// </summary>
    public Task<FolderActionMembership> PrepareTrashReviewMembershipAsync(string folder, CancellationToken token)
        => ReadFolderActionMembershipAsync(folder, MailMessageAction.EmptyFolder, includeUnread: true, token);

    private Task<FolderActionMembership> ReadFolderActionMembershipAsync(
        string folder, MailMessageAction action, bool includeUnread, CancellationToken token) => RunAsync(async ct =>
    {
        // Only Delete, MarkRead, MarkUnread and EmptyFolder have memberships.
        if (action is not (MailMessageAction.Delete or MailMessageAction.MarkRead or MailMessageAction.MarkUnread or MailMessageAction.EmptyFolder)) throw new ProviderMailboxException("unsupported_action", null);
        ValidateFolder(folder);
        var source = await _client.GetFolderAsync(folder, ct).ConfigureAwait(false);
        string? trashFolder = null;
        // EmptyFolder must run on the trash folder and needs UIDPLUS; Delete must not start in
        // trash. The trash name goes into the membership, so later batches can confirm their
        // destination is unchanged.
        if (action is MailMessageAction.Delete or MailMessageAction.EmptyFolder)
        {
            var trash = await ResolveActionFolderAsync(MailMessageAction.Delete, null, ct).ConfigureAwait(false);
            if (action == MailMessageAction.EmptyFolder && source.FullName != trash.FullName) throw new ProviderMailboxException("not_deleted_folder", null);
            if (action == MailMessageAction.EmptyFolder && !_client.Capabilities.HasFlag(MailKit.Net.Imap.ImapCapabilities.UidPlus)) throw new ProviderMailboxException("safe_empty_unavailable", null);
            if (action == MailMessageAction.Delete && source.FullName == trash.FullName) throw new ProviderMailboxException("already_in_trash", null);
            trashFolder = trash.FullName;
        }
        return await ReadActionMembershipOnFolderAsync(source, action, trashFolder, includeUnread, ct).ConfigureAwait(false);
    }, token, 32L * 1024 * 1024);

    /// <summary>
    /// Delete and EmptyFolder must cover every message, so their search result must match the
    /// folder count exactly.
    /// </summary>
    internal static Task<FolderActionMembership> ReadActionMembershipOnFolderAsync(MailKit.IMailFolder source, MailMessageAction action, string? trashFolder, bool includeUnread, CancellationToken ct)
        => ReadMembershipOnFolderAsync(source, FolderActionQuery(action), action is MailMessageAction.Delete or MailMessageAction.EmptyFolder, trashFolder, includeUnread, ct);

    private static async Task<FolderActionMembership> ReadMembershipOnFolderAsync(MailKit.IMailFolder source, SearchQuery query, bool requiresAll, string? trashFolder, bool includeUnread, CancellationToken ct)
    {
        await RefreshReadOnlyAsync(source, ct).ConfigureAwait(false);
        // Folders with more than 1,000,000 messages are refused before searching.
        var stamp = Stamp(source); if (stamp.Count > MaximumFolderActionUids) throw new ProviderMailboxException("folder_action_limit", null);
        var capturedAt = DateTimeOffset.UtcNow;
        var matches = await source.SearchAsync(query, ct).ConfigureAwait(false);
        // The stamp is compared after the search, so the UID list is accepted only when no message
        // arrived or left during it.
        if (Stamp(source) != stamp) throw new ProviderMailboxException("folder_changed", null);
        var uids = matches.Select(id => id.Id).Order().ToArray();
        // With requiresAll the UID count must equal the message count; otherwise it may only be
        // smaller. UIDs must be nonzero, below UIDNEXT and distinct.
        if ((requiresAll ? uids.Length != stamp.Count : uids.Length > stamp.Count) || uids.Any(uid => uid == 0 || uid >= stamp.UidNext) || uids.Distinct().Count() != uids.Length) throw new ProviderMailboxException("headers_incomplete", null);
        var result = new FolderActionMembership(source.FullName, stamp.UidValidity, stamp.UidNext, capturedAt, uids, null, trashFolder);
        if (!includeUnread) return result;
        var unreadMatches = await source.SearchAsync(SearchQuery.NotSeen, ct).ConfigureAwait(false);
        if (Stamp(source) != stamp) throw new ProviderMailboxException("folder_changed", null);
        var unread = unreadMatches.Select(id => id.Id).ToArray();
        // The unread UIDs must be a distinct subset of the sorted membership UIDs, checked by
        // binary search.
        if (unread.Length > uids.Length || unread.Distinct().Count() != unread.Length || unread.Any(uid => Array.BinarySearch(uids, uid) < 0)) throw new ProviderMailboxException("headers_incomplete", null);
        return result with { UnreadUids = unread };
    }

    /// <summary>
    /// MarkRead only needs messages without \Seen and MarkUnread only those with it; every other
    /// action targets all messages.
    /// </summary>
    internal static SearchQuery FolderActionQuery(MailMessageAction action)
        => action is MailMessageAction.MarkRead
            ? SearchQuery.NotSeen
            : action is MailMessageAction.MarkUnread
                ? SearchQuery.Seen
                : SearchQuery.All;

    public Task SetFolderReadBatchAsync(FolderActionMembership membership, IReadOnlyList<uint> uids, bool unread, CancellationToken token)
        => RunAsync(async ct =>
        {
            ValidateFolder(membership.Folder);
            // The batch is checked before any folder lookup, and again in the static method, which
            // can also be called directly.
            if (membership.UidValidity == 0 || membership.UidNext == 0 || uids.Count is < 1 or > 2000 || uids.Any(id => id == 0 || id >= membership.UidNext || Array.BinarySearch(membership.Uids, id) < 0) || uids.Distinct().Count() != uids.Count) throw new ProviderMailboxException("invalid_identity", null);
            var source = await _client.GetFolderAsync(membership.Folder, ct).ConfigureAwait(false);
            await SetFolderReadBatchOnFolderAsync(source, membership, uids, unread, ct).ConfigureAwait(false);
            return true;
        }, token, mutation: true, bulkMutationCount: uids.Count);

    internal static async Task SetFolderReadBatchOnFolderAsync(MailKit.IMailFolder source, FolderActionMembership membership, IReadOnlyList<uint> uids, bool unread, CancellationToken token)
    {
        // Same batch rules as the wrapper, plus the folder must be the membership's folder.
        if (source.FullName != membership.Folder || membership.UidValidity == 0 || uids.Count is < 1 or > 2000 || uids.Any(id => id == 0 || id >= membership.UidNext || Array.BinarySearch(membership.Uids, id) < 0) || uids.Distinct().Count() != uids.Count) throw new ProviderMailboxException("invalid_identity", null);
        if (source.IsOpen) await source.CloseAsync(false, token).ConfigureAwait(false);
        if (await source.OpenAsync(MailKit.FolderAccess.ReadWrite, token).ConfigureAwait(false) != MailKit.FolderAccess.ReadWrite) throw new ProviderMailboxException("write_unavailable", null);
        var submitted = false; var acknowledged = false;
        try
        {
            if (source.UidValidity != membership.UidValidity) throw new ProviderMailboxException("identity_changed", null);
            var ids = uids.Order().Select(id => new UniqueId(id)).ToArray(); var expected = uids.ToHashSet();
            // Gmail IDs are fetched only when the membership recorded them.
            MailKit.MessageSummaryItems fetchItems = MailKit.MessageSummaryItems.UniqueId | MailKit.MessageSummaryItems.Flags | (membership.GmailIds is null ? 0 : MailKit.MessageSummaryItems.GMailMessageId);
            var values = await source.FetchAsync(ids, fetchItems, token).ConfigureAwait(false);
            var before = values.Where(value => expected.Contains(value.UniqueId.Id)).ToArray();
            // Shared by the checks before and after the store: before, flags is false and Gmail
            // IDs are compared; after, flags is true and each message's \Seen state must match the
            // request, so unread requires \Seen absent. A mismatch is folder_changed or
            // identity_changed before submission and action_uncertain after it.
            void ValidateFetched(IList<MailKit.IMessageSummary> values, bool flags)
            {
                if (source.UidValidity != membership.UidValidity) throw new ProviderMailboxException(submitted ? "action_uncertain" : "identity_changed", null);
                // Gmail IDs must have been recorded for exactly this batch's UIDs.
                if (!flags && membership.GmailIds is { } gmailIds && (gmailIds.Count != uids.Count || values.Any(value => value.GMailMessageId is not > 0 || !gmailIds.TryGetValue(value.UniqueId.Id, out var id) || id != value.GMailMessageId))) throw new ProviderMailboxException("identity_changed", null);
                if (values.Count != ids.Length || !values.Select(value => value.UniqueId.Id).ToHashSet().SetEquals(expected) || (flags && values.Any(value => !value.Flags.HasValue || value.Flags.Value.HasFlag(MailKit.MessageFlags.Seen) == unread))) throw new ProviderMailboxException(submitted ? "action_uncertain" : "folder_changed", null);
            }
            // Before the store only presence and identity are checked, so messages already in the
            // requested state are allowed.
            ValidateFetched(before, false);
            submitted = true;
            // The store reports UIDs it could not modify, and any such UID makes the result
            // uncertain.
            if ((await source.StoreAsync(ids, new StoreFlagsRequest(unread ? MailKit.StoreAction.Remove : MailKit.StoreAction.Add, MailKit.MessageFlags.Seen) { Silent = true }, token).ConfigureAwait(false)).Count != 0) throw new ProviderMailboxException("action_uncertain", null);
            // From here a CommandException on the verifying fetch becomes action_uncertain instead
            // of action_rejected.
            acknowledged = true;
            // Flags are fetched again to show that every message now has the requested state.
            ValidateFetched((await source.FetchAsync(ids, MailKit.MessageSummaryItems.UniqueId | MailKit.MessageSummaryItems.Flags, token).ConfigureAwait(false)).Where(value => expected.Contains(value.UniqueId.Id)).ToArray(), true);
        }
        catch (ProviderMailboxException) { throw; }
        catch (MailKit.CommandException) { throw new ProviderMailboxException(acknowledged ? "action_uncertain" : "action_rejected", null); }
        catch { throw new ProviderMailboxException(submitted ? "action_uncertain" : "action_not_started", null); }
        finally
        {
            if (source.IsOpen)
            {
                using var cleanup = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                try { await source.CloseAsync(false, cleanup.Token).ConfigureAwait(false); }
                catch { }
            }
        }
    }

    public bool SupportsFolderDeletion => true;

    public Task<FolderDeletionTarget> ReviewFolderDeletionAsync(string path, CancellationToken token)
        => RunAsync(async ct => (await InspectDeletionTargetAsync(path, ct).ConfigureAwait(false)).Review, token);

    public Task DeleteFolderAsync(FolderDeletionTarget target, CancellationToken token)
        => RunAsync(async ct =>
        {
            // The folder is inspected again and the fresh record must equal the reviewed one, so a
            // folder that gained or lost messages or was recreated since review is not deleted.
            var inspected = await InspectDeletionTargetAsync(target.Path, ct).ConfigureAwait(false);
            if (inspected.Review != target) throw new ProviderMailboxException("folder_changed", null);
            // Last cancellation check before the DELETE, which cannot be undone.
            ct.ThrowIfCancellationRequested();
            // ImapCommandException means the server refused; any other failure leaves it unknown
            // whether the folder is gone.
            try { await inspected.Folder.DeleteAsync(ct).ConfigureAwait(false); }
            catch (ImapCommandException) { throw new ProviderMailboxException("action_rejected", null); }
            catch (Exception failure) { throw new ProviderMailboxException("action_uncertain", MailConnectionFailure.Classify(failure)); }
            return true;
        }, token, mutation: true);

    private async Task<(MailKit.IMailFolder Folder, FolderDeletionTarget Review)> InspectDeletionTargetAsync(string path, CancellationToken token)
    {
        ValidateFolder(path);
        // Paths the deletion policy does not allow are refused before the server is asked.
        if (!FolderDeletionPolicy.IsEligiblePath(path)) throw new ProviderMailboxException("folder_delete_protected", null);
        foreach (var space in _client.PersonalNamespaces)
        {
            // Each personal namespace is listed without STATUS, and the first one containing the
            // exact path decides.
            var folders = await _client.GetFoldersAsync(space, MailKit.StatusItems.None, false, token).ConfigureAwait(false);
            if (folders.Count > 5000) throw new ProviderMailboxException("folder_limit", null);
            var folder = folders.SingleOrDefault(candidate => candidate.FullName == path);
            if (folder is null) continue;
            if ((folder.Attributes & ProtectedFolderAttributes) != 0) throw new ProviderMailboxException("folder_delete_protected", null);
            // Children are detected from the HasChildren attribute and from listed names under
            // path plus the separator; a separator of '\0' means a flat hierarchy with no names to
            // search.
            if (folder.Attributes.HasFlag(MailKit.FolderAttributes.HasChildren) || (folder.DirectorySeparator != '\0' && folders.Any(child => child.FullName.StartsWith(path + folder.DirectorySeparator, StringComparison.Ordinal))))
                throw new ProviderMailboxException("folder_delete_has_children", null);
            await RefreshReadOnlyAsync(folder, token).ConfigureAwait(false);
            try
            {
                var stamp = Stamp(folder);
                // The validation string serializes folder ID, UIDVALIDITY, UIDNEXT and count, so
                // equal strings at review and deletion mean no message arrived, none was expunged
                // and the folder was not recreated.
                var validation = System.Text.Json.JsonSerializer.Serialize(new { folder = folder.Id, uidValidity = stamp.UidValidity, uidNext = stamp.UidNext, count = stamp.Count });
                return (folder, new(path, validation, stamp.UidValidity, stamp.UidNext));
            }
            finally { await folder.CloseAsync(false, token).ConfigureAwait(false); }
        }
        // The path was not found in any personal namespace.
        throw new ProviderMailboxException("folder_missing", null);
    }

    public Task<Dictionary<uint, ulong>> ReadFolderMoveGmailIdsAsync(FolderActionMembership membership, IReadOnlyList<uint> uids, CancellationToken token) => RunAsync(async ct =>
    {
        // Gmail only: reads Gmail message IDs for a batch, so MoveFolderBatchOnFolderAsync can
        // later compare them.
        if (_gmail is null || uids.Count is < 1 or > 2000 || uids.Any(id => id == 0 || id >= membership.UidNext || Array.BinarySearch(membership.Uids, id) < 0) || uids.Distinct().Count() != uids.Count) throw new ProviderMailboxException("invalid_identity", null);
        var source = await _client.GetFolderAsync(membership.Folder, ct).ConfigureAwait(false);
        await RefreshReadOnlyAsync(source, ct).ConfigureAwait(false);
        if (source.UidValidity != membership.UidValidity) throw new ProviderMailboxException("identity_changed", null);
        var values = await source.FetchAsync(uids.Order().Select(id => new UniqueId(id)).ToArray(), MessageSummaryItems.UniqueId | MessageSummaryItems.GMailMessageId, ct).ConfigureAwait(false);
        if (source.UidValidity != membership.UidValidity) throw new ProviderMailboxException("identity_changed", null);
        return FolderMoveGmailIdentities(values, uids);
    }, token);

    /// <summary>
    /// Keeps only requested UIDs, requires the returned set to equal the requested set exactly, and
    /// requires every Gmail message ID to be positive.
    /// </summary>
    internal static Dictionary<uint, ulong> FolderMoveGmailIdentities(IEnumerable<MailKit.IMessageSummary> summaries, IReadOnlyList<uint> uids)
    {
        var expected = uids.ToHashSet();
        var values = summaries.Where(header => expected.Contains(header.UniqueId.Id)).ToArray();
        if (values.Length != uids.Count || !values.Select(header => header.UniqueId.Id).ToHashSet().SetEquals(expected)) throw new ProviderMailboxException("folder_changed", null);
        return values.ToDictionary(header => header.UniqueId.Id, header => header.GMailMessageId is > 0 ? header.GMailMessageId.Value : throw new ProviderMailboxException("gmail_identity_unavailable", null));
    }

    public Task<FolderMoveResult> MoveFolderBatchToTrashAsync(FolderActionMembership membership, IReadOnlyList<uint> uids, CancellationToken token) => RunAsync(async ct =>
    {
        ValidateFolder(membership.Folder);
        var source = await _client.GetFolderAsync(membership.Folder, ct).ConfigureAwait(false);
        var target = await ResolveActionFolderAsync(MailMessageAction.Delete, null, ct).ConfigureAwait(false);
        return await MoveFolderBatchOnFolderAsync(source, target, _client.Capabilities, membership, uids, _gmail is not null, ct).ConfigureAwait(false);
    }, token, mutation: true, bulkMutationCount: uids.Count);

    internal static async Task<FolderMoveResult> MoveFolderBatchOnFolderAsync(MailKit.IMailFolder source, MailKit.IMailFolder target, MailKit.Net.Imap.ImapCapabilities capabilities, FolderActionMembership membership, IReadOnlyList<uint> uids, bool gmail, CancellationToken token)
    {
        // Up to 500 UIDs per move, fewer than the 2000 allowed for flag and purge batches.
        if (source.FullName != membership.Folder || membership.UidValidity == 0 || membership.UidNext == 0 || uids.Count is < 1 or > 500 || uids.Any(id => id == 0 || id >= membership.UidNext || Array.BinarySearch(membership.Uids, id) < 0) || uids.Distinct().Count() != uids.Count) throw new ProviderMailboxException("invalid_identity", null);
        if (source.FullName == target.FullName) throw new ProviderMailboxException("already_in_trash", null);
        // When the membership recorded a trash folder, the resolved target must still be that
        // folder.
        if (membership.TrashFolder is not null && target.FullName != membership.TrashFolder) throw new ProviderMailboxException("folder_changed", null);
        if (!capabilities.HasFlag(MailKit.Net.Imap.ImapCapabilities.Move) && !capabilities.HasFlag(MailKit.Net.Imap.ImapCapabilities.UidPlus)) throw new ProviderMailboxException("safe_move_unavailable", null);
        if (source.IsOpen) await source.CloseAsync(false, token).ConfigureAwait(false);
        if (await source.OpenAsync(MailKit.FolderAccess.ReadWrite, token).ConfigureAwait(false) != MailKit.FolderAccess.ReadWrite) throw new ProviderMailboxException("write_unavailable", null);
        var submitted = false;
        try
        {
            if (source.UidValidity != membership.UidValidity) throw new ProviderMailboxException("identity_changed", null);
            var ids = uids.Order().Select(id => new UniqueId(id)).ToArray(); var expected = uids.ToHashSet();
            // Every batch UID must still be present before the move; a gap means the folder
            // changed since the membership was read.
            var before = (await source.FetchAsync(ids, MailKit.MessageSummaryItems.UniqueId | (gmail ? MailKit.MessageSummaryItems.GMailMessageId : 0), token).ConfigureAwait(false)).Where(header => expected.Contains(header.UniqueId.Id)).ToArray();
            if (source.UidValidity != membership.UidValidity) throw new ProviderMailboxException("identity_changed", null);
            if (before.Length != ids.Length || !before.Select(h => h.UniqueId.Id).ToHashSet().SetEquals(uids)) throw new ProviderMailboxException("folder_changed", null);
            // On Gmail each fetched message needs a positive Gmail ID, and the IDs must match the
            // membership's IDs for exactly this batch.
            var gmailIds = gmail ? before.ToDictionary(h => h.UniqueId.Id, h => h.GMailMessageId is > 0 ? h.GMailMessageId.Value : throw new ProviderMailboxException("gmail_identity_unavailable", null)) : null;
            if (gmail && (membership.GmailIds is null || membership.GmailIds.Count != uids.Count || gmailIds!.Any(pair => !membership.GmailIds.TryGetValue(pair.Key, out var id) || id != pair.Value))) throw new ProviderMailboxException("identity_changed", null);
            submitted = true;
            // Both MOVE and COPY return a UID map, which is empty when the server reports no
            // destination UIDs.
            UniqueIdMap map = capabilities.HasFlag(MailKit.Net.Imap.ImapCapabilities.Move)
                ? await source.MoveToAsync(ids, target, token).ConfigureAwait(false)
                : await source.CopyToAsync(ids, target, token).ConfigureAwait(false);
            // Without MOVE the copy must map every UID before the originals are marked \Deleted
            // and expunged by UID, so an incomplete copy stops before anything is removed.
            if (!capabilities.HasFlag(MailKit.Net.Imap.ImapCapabilities.Move))
            {
                ValidateMap(map, expected, requireComplete: true);
                if (source.UidValidity != membership.UidValidity
                    || (await source.StoreAsync(ids, new StoreFlagsRequest(StoreAction.Add, MessageFlags.Deleted) { Silent = true }, token).ConfigureAwait(false)).Count != 0)
                    throw new ProviderMailboxException("action_uncertain", null);
                await source.ExpungeAsync(ids, token).ConfigureAwait(false);
            }
            // With MOVE an empty map is accepted because the server may move without reporting
            // destination UIDs; a non-empty map must still be complete.
            ValidateMap(map, expected, requireComplete: false);
            // Afterwards none of the batch UIDs may remain in the source.
            if (source.UidValidity != membership.UidValidity
                || (await source.FetchAsync(ids, MailKit.MessageSummaryItems.UniqueId, token).ConfigureAwait(false)).Any(header => expected.Contains(header.UniqueId.Id)))
                throw new ProviderMailboxException("action_uncertain", null);
            // Destination UIDVALIDITY comes from the map, which ValidateMap has shown uses a
            // single value; an empty map gives null and an empty UID dictionary.
            return new(target.FullName, map.Count == 0 ? null : map.Destination[0].Validity, map.ToDictionary(p => p.Key.Id, p => p.Value.Id), gmailIds);
        }
        catch (ProviderMailboxException) { throw; }
        catch (MailKit.CommandException) { throw new ProviderMailboxException(submitted ? "action_uncertain" : "action_rejected", null); }
        catch { throw new ProviderMailboxException(submitted ? "action_uncertain" : "action_not_started", null); }
        finally
        {
            if (source.IsOpen)
            {
                using var cleanup = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                try { await source.CloseAsync(false, cleanup.Token).ConfigureAwait(false); }
                catch { }
            }
        }
    }
    /// <summary>
    /// An empty map passes only when completeness is not required. Otherwise the map must cover
    /// exactly the expected UIDs, with valid, distinct destination UIDs that all share one nonzero
    /// UIDVALIDITY.
    /// </summary>
    private static void ValidateMap(MailKit.UniqueIdMap map, HashSet<uint> expected, bool requireComplete)
    {
        if (map.Count == 0 && !requireComplete) return;
        if (map.Count != expected.Count || !map.Source.Select(id => id.Id).ToHashSet().SetEquals(expected) || map.Destination.Any(id => !id.IsValid || id.Validity == 0) || map.Destination.Select(id => id.Id).Distinct().Count() != map.Count || map.Destination.Select(id => id.Validity).Distinct().Count() != 1) throw new ProviderMailboxException("action_uncertain", null);
    }
    /// <summary>
    /// Header fetch items: UID, flags, internal date, size and envelope, plus the Gmail message ID
    /// for Gmail accounts.
    /// </summary>
    private MessageSummaryItems HeaderItems => (_gmail is null ? 0 : MessageSummaryItems.GMailMessageId) | MessageSummaryItems.UniqueId | MessageSummaryItems.Flags | MessageSummaryItems.InternalDate | MessageSummaryItems.Size | MessageSummaryItems.Envelope;
    /// <summary>
    /// Each client is given _budget, a 20-second command timeout, certificate revocation checks,
    /// and only TLS 1.2 and 1.3.
    /// </summary>
    private MailKit.Net.Imap.ImapClient CreateClient()
    {
        var client = new MailKit.Net.Imap.ImapClient(_budget) { Timeout = 20000, CheckCertificateRevocation = true, SslProtocols = System.Security.Authentication.SslProtocols.Tls12 | System.Security.Authentication.SslProtocols.Tls13 };
        return client;
    }
    /// <summary>
    /// Rebuilds the connection during a header read: replaces the client, waits half a second,
    /// reconnects over TLS, logs in with the stored credentials and reopens the folder read-only. A
    /// changed UIDVALIDITY means the UIDs being read no longer name the same messages.
    /// </summary>
    private async Task<MailKit.IMailFolder> ReconnectReadOnlyAsync(string folder, uint epoch, CancellationToken token)
    {
        if (_sessionSecret is null || _sessionAddress is null) throw new ProviderMailboxException("connect_required", null);
        _client.Dispose(); _client = CreateClient(); await Task.Delay(500, token).ConfigureAwait(false);
        await _client.ConnectAsync(_host, _settings?.Port ?? 993, _settings?.IncomingTls ?? SecureSocketOptions.SslOnConnect, token).ConfigureAwait(false);
        if (!_client.IsSecure) throw new ProviderMailboxException("tls_required", null);
        await AuthenticateAsync(_sessionAddress, _sessionSecret, token).ConfigureAwait(false);
        var source = await _client.GetFolderAsync(folder, token).ConfigureAwait(false); await source.OpenAsync(FolderAccess.ReadOnly, token).ConfigureAwait(false);
        if (source.UidValidity != epoch) throw new ProviderMailboxException("identity_changed", null);
        return source;
    }
    /// <summary>
    /// Turns a fetched summary into a ProviderHeader: text fields pass through Display and Unread
    /// is the absence of \Seen. A missing size is incomplete_headers, and on Gmail a missing or
    /// zero Gmail message ID is gmail_identity_unavailable.
    /// </summary>
    private ProviderHeader HeaderFromSummary(string folder, uint epoch, MailKit.IMessageSummary value)
        => new(folder, epoch, value.UniqueId.Id, Display(value.Envelope?.From?.ToString()), Display(value.Envelope?.From?.Mailboxes.FirstOrDefault()?.Address), Display(value.Envelope?.Subject), Display(value.Envelope?.To?.ToString()), value.InternalDate?.ToUniversalTime(), value.Size ?? throw new ProviderMailboxException("incomplete_headers", null), !(value.Flags ?? 0).HasFlag(MessageFlags.Seen), (value.Flags ?? 0).HasFlag(MessageFlags.Flagged), Cc: Display(value.Envelope?.Cc?.ToString()), SentAt: value.Envelope?.Date?.ToUniversalTime(),
            GmailMessageId: _gmail is null ? null : value.GMailMessageId is > 0 ? value.GMailMessageId : throw new ProviderMailboxException("gmail_identity_unavailable", null));
    private async Task<IReadOnlyList<ProviderHeader>> FetchUidHeadersAsync(string folder, uint epoch, IReadOnlyList<uint> uids, CancellationToken token, bool failedAlready = false)
    {
        // Placeholders younger than five minutes are reused with only their flags read again; all
        // other UIDs go to HeaderFetchRecovery.ReadAsync.
        var cached = new List<ProviderHeader>(); var uncached = new List<uint>();
        foreach (var uid in uids) if (_unavailableHeaders.TryGetValue((folder, epoch, uid), out var known) && DateTimeOffset.UtcNow - known.Observed < TimeSpan.FromMinutes(5)) cached.Add(known.Header); else uncached.Add(uid);
        int reconnects = 0;
        // Three callbacks are passed: a batch fetch, a reconnect allowed at most 32 times per
        // call, and a single-UID fallback that records a placeholder.
        var fetched = await HeaderFetchRecovery.ReadAsync(uncached, async (ids, ct) =>
        {
            var values = await _client.GetFolderAsync(folder, ct).ConfigureAwait(false);
            // The batch fetch refuses to read once UIDVALIDITY has changed.
            if (values.UidValidity != epoch) throw new ProviderMailboxException("identity_changed", null);
            var response = await values.FetchAsync(ids.Select(uid => new UniqueId(uid)).ToArray(), HeaderItems, ct).ConfigureAwait(false);
            var requested = ids.ToHashSet();
            var parsed = response.Where(value => requested.Contains(value.UniqueId.Id)).Select(value => HeaderFromSummary(folder, epoch, value)).ToArray();
            // A UID whose real header arrives drops its placeholder.
            foreach (var header in parsed) _unavailableHeaders.Remove((folder, epoch, header.Uid));
            return parsed;
        }, async ct =>
        {
            if (++reconnects > 32) throw new ProviderMailboxException("connection_failed", "source_fetch_failed");
            await ReconnectReadOnlyAsync(folder, epoch, ct).ConfigureAwait(false);
        }, async (uid, ct) =>
        {
            // The fallback still fetches the date and flags of the UID, and a UID the server no
            // longer returns means the folder changed.
            var values = await (await _client.GetFolderAsync(folder, ct).ConfigureAwait(false)).FetchAsync([new UniqueId(uid)], MessageSummaryItems.UniqueId | MessageSummaryItems.InternalDate | MessageSummaryItems.Flags, ct).ConfigureAwait(false);
            var value = values.SingleOrDefault(v => v.UniqueId.Id == uid) ?? throw new ProviderMailboxException("folder_changed", "source_uid_not_returned");
            // The placeholder has size 0 and the detail source_unavailable.
            var unavailable = new ProviderHeader(folder, epoch, uid, "", "", "Message unavailable from mail server", "", value.InternalDate?.ToUniversalTime(), 0, !(value.Flags ?? 0).HasFlag(MessageFlags.Seen), (value.Flags ?? 0).HasFlag(MessageFlags.Flagged), null, null, null, "source_unavailable", null, true);
            // The cache is bounded by clearing it completely once it holds 4096 entries.
            if (_unavailableHeaders.Count >= 4096) _unavailableHeaders.Clear();
            _unavailableHeaders[(folder, epoch, uid)] = (unavailable, DateTimeOffset.UtcNow);
            return unavailable;
        }, token, failedAlready).ConfigureAwait(false);
        if (cached.Count > 0)
        {
            // Cached placeholders are returned with their current unread and flagged state.
            var flags = await RefreshUnavailableHeaderFlagsAsync(await _client.GetFolderAsync(folder, token).ConfigureAwait(false), folder, epoch, cached, token).ConfigureAwait(false);
            cached = [.. flags];
        }
        // Cached and fetched headers are merged and sorted by UID.
        return [.. cached.Concat(fetched).OrderBy(h => h.Uid)];
    }
    /// <summary>
    /// Takes at most 500 placeholders from one folder and UIDVALIDITY with distinct nonzero UIDs.
    /// Every one must come back with flags, otherwise cached_flags_unverified, and Unread and
    /// Flagged are then set on record copies.
    /// </summary>
    internal static async Task<IReadOnlyList<ProviderHeader>> RefreshUnavailableHeaderFlagsAsync(MailKit.IMailFolder source, string folder, uint epoch, IReadOnlyList<ProviderHeader> cached, CancellationToken token)
    {
        if (cached.Count == 0) return [];
        if (source.FullName != folder || epoch == 0 || cached.Count > 500 || cached.Any(h => h.Folder != folder || h.UidValidity != epoch || h.Uid == 0) || cached.Select(h => h.Uid).Distinct().Count() != cached.Count) throw new ProviderMailboxException("invalid_identity", null);
        if (source.UidValidity != epoch) throw new ProviderMailboxException("identity_changed", null);
        var requested = cached.Select(h => h.Uid).ToHashSet();
        var values = (await source.FetchAsync([.. requested.Order().Select(uid => new UniqueId(uid))], MessageSummaryItems.UniqueId | MessageSummaryItems.Flags, token).ConfigureAwait(false)).Where(value => requested.Contains(value.UniqueId.Id)).ToArray();
        if (source.UidValidity != epoch) throw new ProviderMailboxException("identity_changed", null);
        if (values.Length != requested.Count || values.Any(value => value.Flags is null) || !values.Select(value => value.UniqueId.Id).ToHashSet().SetEquals(requested)) throw new ProviderMailboxException("headers_incomplete", "cached_flags_unverified");
        var flags = values.ToDictionary(value => value.UniqueId.Id, value => value.Flags!.Value);
        return [.. cached.Select(h => h with { Unread = !flags[h.Uid].HasFlag(MessageFlags.Seen), Flagged = flags[h.Uid].HasFlag(MessageFlags.Flagged) })];
    }
    /// <summary>
    /// The fast path fetches full headers for the index range in one command and runs only when no
    /// placeholder exists for this folder and UIDVALIDITY. When placeholders exist, or a source
    /// fetch failure forced a reconnect, the range is resolved to UIDs and read through
    /// FetchUidHeadersAsync, which can reuse or create placeholders.
    /// </summary>
    private async Task<IReadOnlyList<ProviderHeader>> FetchRangeHeadersAsync(MailKit.IMailFolder source, int start, int end, CancellationToken token)
    {
        var stamp = Stamp(source);
        var folder = source.FullName;
        var failed = false;
        if (!_unavailableHeaders.Keys.Any(k => k.Folder == folder && k.Epoch == stamp.UidValidity))
            try
            {
                return [.. (await source.FetchAsync(start, end, HeaderItems, token).ConfigureAwait(false)).Where(v => v.Index >= start && v.Index <= end).Select(v => HeaderFromSummary(folder, stamp.UidValidity, v)).OrderBy(h => h.Uid)];
            }
            catch (Exception failure) when (MailConnectionFailure.IsSourceFetchFailure(failure))
            {
                source = await ReconnectReadOnlyAsync(folder, stamp.UidValidity, token).ConfigureAwait(false);
                failed = true;
            }
        var repaired = Stamp(source);
        // After a reconnect the folder must carry the same stamp, or the index positions would no
        // longer match.
        if (repaired != stamp) throw new ProviderMailboxException("folder_changed", "folder_stamp_changed_on_repair");
        var values = (await source.FetchAsync(start, end, MessageSummaryItems.UniqueId, token).ConfigureAwait(false)).Where(v => v.Index >= start && v.Index <= end).OrderBy(v => v.Index).Select(v => v.UniqueId.Id).ToArray();
        // Exactly one distinct nonzero UID per index is required.
        if (values.Length != end - start + 1 || values.Any(uid => uid == 0) || values.Distinct().Count() != values.Length) throw new ProviderMailboxException("incomplete_headers", null);
        // failed passes on whether the fast path already failed.
        return await FetchUidHeadersAsync(folder, stamp.UidValidity, values, token, failed).ConfigureAwait(false);
    }
    public Task<ProviderHeaderSnapshot> BeginHeaderSnapshotAsync(string folder, CancellationToken token) => RunAsync(async ct =>
    {
        ValidateFolder(folder); var source = await _client.GetFolderAsync(folder, ct).ConfigureAwait(false);
        await RefreshReadOnlyAsync(source, ct).ConfigureAwait(false); var stamp = Stamp(source);
        if (stamp.Count > MaximumFolderActionUids) throw new ProviderMailboxException("header_snapshot_limit", null);
        var capturedAt = DateTimeOffset.UtcNow; var uids = await source.SearchAsync(SearchQuery.All, ct).ConfigureAwait(false);
        if (source.UidValidity != stamp.UidValidity) throw new ProviderMailboxException("identity_changed", null);
        // UIDs at or above the stamped UIDNEXT arrived after the stamp and are dropped; the rest
        // must number exactly the stamped count.
        var values = uids.Select(uid => uid.Id).Where(uid => uid < stamp.UidNext).Order().ToArray();
        if (values.Length != stamp.Count || values.Length > MaximumFolderActionUids || values.Any(uid => uid == 0) || values.Distinct().Count() != values.Length) throw new ProviderMailboxException("headers_incomplete", null);
        return new ProviderHeaderSnapshot(folder, stamp.UidValidity, stamp.UidNext, capturedAt, values, false);
    }, token);

    public Task<ProviderHeaderSnapshot?> BeginUnreadHeaderSnapshotAsync(string folder, CancellationToken token) => RunAsync(async ct =>
    {
        ValidateFolder(folder); var source = await _client.GetFolderAsync(folder, ct).ConfigureAwait(false);
        await RefreshReadOnlyAsync(source, ct).ConfigureAwait(false); var stamp = Stamp(source);
        var capturedAt = DateTimeOffset.UtcNow; var uids = await source.SearchAsync(SearchQuery.NotSeen, ct).ConfigureAwait(false);
        // A changed stamp, or more than 2000 unread messages, yields null instead of an error.
        if (Stamp(source) != stamp || uids.Count > 2000) return null;
        var values = uids.Select(uid => uid.Id).Order().ToArray();
        if (values.Any(uid => uid == 0 || uid >= stamp.UidNext) || values.Distinct().Count() != values.Length) throw new ProviderMailboxException("headers_incomplete", null);
        return new ProviderHeaderSnapshot(folder, stamp.UidValidity, stamp.UidNext, capturedAt, values, true);
    }, token);
    public Task<IReadOnlyList<ProviderHeader>> ReadHeaderSnapshotBatchAsync(ProviderHeaderSnapshot snapshot, IReadOnlyList<uint> uids, CancellationToken token) => RunAsync(async ct =>
    {
        ValidateFolder(snapshot.Folder);
        // Requires 1 to 500 distinct UIDs, each nonzero, below the snapshot's UIDNEXT and in its
        // UID list. Contains relies on that list being ascending, as both Begin methods build it.
        if (snapshot.UidValidity == 0 || snapshot.UidNext == 0 || uids.Count is < 1 or > 500 || snapshot.Uids.Count > MaximumFolderActionUids || uids.Any(uid => uid == 0 || uid >= snapshot.UidNext || !Contains(snapshot.Uids, uid)) || uids.Distinct().Count() != uids.Count) throw new ProviderMailboxException("headers_incomplete", null);
        var source = await _client.GetFolderAsync(snapshot.Folder, ct).ConfigureAwait(false);
        await RefreshReadOnlyAsync(source, ct).ConfigureAwait(false);
        if (source.UidValidity != snapshot.UidValidity) throw new ProviderMailboxException("identity_changed", null);
        var requested = uids.ToHashSet();
        var values = await FetchUidHeadersAsync(snapshot.Folder, snapshot.UidValidity, uids, ct).ConfigureAwait(false);
        source = await _client.GetFolderAsync(snapshot.Folder, ct).ConfigureAwait(false);
        // UIDVALIDITY is checked again after the fetch, and the result must match the requested
        // UIDs exactly.
        if (source.UidValidity != snapshot.UidValidity) throw new ProviderMailboxException("identity_changed", null);
        var ordered = values.Where(value => requested.Contains(value.Uid)).OrderBy(header => header.Uid).ToArray();
        if (ordered.Length != requested.Count || !ordered.Select(header => header.Uid).ToHashSet().SetEquals(requested)) throw new ProviderMailboxException("headers_incomplete", null);
        return (IReadOnlyList<ProviderHeader>)ordered;
    }, token);
    /// <summary>
    /// Binary search over an ascending list; the midpoint form avoids int overflow, and an empty
    /// list returns false at once.
    /// </summary>
    private static bool Contains(IReadOnlyList<uint> values, uint uid)
    {
        var low = 0; var high = values.Count - 1;
        while (low <= high) { var middle = low + (high - low) / 2; if (values[middle] == uid) return true; if (values[middle] < uid) low = middle + 1; else high = middle - 1; }
        return false;
    }
    public Task MarkReadAsync(ProviderHeader header, CancellationToken token) => RunAsync(async ct =>
    {
        ValidateFolder(header.Folder); if (header.Uid == 0 || header.UidValidity == 0) throw new ProviderMailboxException("invalid_identity", null);
        var folder = await _client.GetFolderAsync(header.Folder, ct).ConfigureAwait(false);
        // A CommandException from the server maps to read_flag_unavailable.
        try { await MarkReadInFolderAsync(folder, header, ct).ConfigureAwait(false); }
        catch (MailKit.CommandException) { throw new ProviderMailboxException("read_flag_unavailable", null); }
        return true;
    }, token, mutation: true);
    /// <summary>
    /// Reopens read-write, verifies UIDVALIDITY and that the UID exists, and stores \Seen only when
    /// it is not already set, so an already read message causes no write.
    /// </summary>
    internal static async Task MarkReadInFolderAsync(MailKit.IMailFolder folder, ProviderHeader header, CancellationToken ct)
    {
        if (header.Uid == 0 || header.UidValidity == 0) throw new ProviderMailboxException("invalid_identity", null);
        if (folder.IsOpen) await folder.CloseAsync(false, ct).ConfigureAwait(false);
        var access = await folder.OpenAsync(MailKit.FolderAccess.ReadWrite, ct).ConfigureAwait(false);
        try
        {
            // Access is checked inside the try, so the folder is still closed when write access
            // was refused.
            if (access != MailKit.FolderAccess.ReadWrite) throw new ProviderMailboxException("read_flag_unavailable", null);
            if (folder.UidValidity != header.UidValidity) throw new ProviderMailboxException("identity_changed", null);
            var uid = new UniqueId(header.Uid);
            var values = (await folder.FetchAsync([uid], MailKit.MessageSummaryItems.UniqueId | MailKit.MessageSummaryItems.Flags, ct).ConfigureAwait(false)).Where(value => value.UniqueId.Id == uid.Id).ToArray();
            if (values.Length != 1 || values[0].UniqueId != uid) throw new ProviderMailboxException("original_missing", null);
            if (!(values[0].Flags ?? 0).HasFlag(MailKit.MessageFlags.Seen) &&
                !await folder.StoreAsync(uid, new MailKit.StoreFlagsRequest(MailKit.StoreAction.Add, MailKit.MessageFlags.Seen) { Silent = true }, ct).ConfigureAwait(false))
                throw new ProviderMailboxException("read_flag_not_saved", null);
            if (folder.UidValidity != header.UidValidity) throw new ProviderMailboxException("identity_changed", null);
        }
        finally
        {
            if (folder.IsOpen)
            {
                using var cleanup = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                try { await folder.CloseAsync(false, cleanup.Token).ConfigureAwait(false); }
                catch { }
            }
        }
    }
    public Task<RuleFlagObservation> ReadRuleFlagsAsync(string folder, uint epoch, IReadOnlyList<uint> uids, CancellationToken token) => RunAsync(async ct =>
    {
        ValidateFolder(folder);
        // Requires 1 to 500 distinct nonzero UIDs and a nonzero UIDVALIDITY; the folder is
        // reopened read-only before reading.
        if (epoch == 0 || uids.Count is < 1 or > 500 || uids.Any(id => id == 0) || uids.Distinct().Count() != uids.Count) throw new ProviderMailboxException("invalid_identity", null);
        var source = await _client.GetFolderAsync(folder, ct).ConfigureAwait(false);
        await RefreshReadOnlyAsync(source, ct).ConfigureAwait(false);
        return await ReadRuleFlagsOnFolderAsync(source, folder, epoch, uids, ct).ConfigureAwait(false);
    }, token);
    /// <summary>
    /// Unlike the other batch readers, missing UIDs are allowed, so messages expunged since are
    /// simply absent. Example: requesting 5, 6 and 7 after 6 was expunged gives flags for 5 and 7.
    /// </summary>
    internal static async Task<RuleFlagObservation> ReadRuleFlagsOnFolderAsync(MailKit.IMailFolder source, string folder, uint epoch, IReadOnlyList<uint> uids, CancellationToken token)
    {
        if (source.FullName != folder || epoch == 0 || uids.Count is < 1 or > 500 || uids.Any(id => id == 0) || uids.Distinct().Count() != uids.Count) throw new ProviderMailboxException("invalid_identity", null);
        if (source.UidValidity != epoch) throw new ProviderMailboxException("identity_changed", null);
        var requested = uids.ToHashSet();
        var values = (await source.FetchAsync(uids.Order().Select(id => new UniqueId(id)).ToArray(), MessageSummaryItems.UniqueId | MessageSummaryItems.Flags, token).ConfigureAwait(false)).Where(value => requested.Contains(value.UniqueId.Id)).ToArray();
        if (source.UidValidity != epoch) throw new ProviderMailboxException("identity_changed", null);
        // UIDNEXT is returned as the ceiling; every returned UID must lie below it and carry
        // flags.
        var ceiling = source.UidNext?.Id ?? 0;
        if (ceiling == 0 || values.Any(value => !value.UniqueId.IsValid || !requested.Contains(value.UniqueId.Id) || value.UniqueId.Id >= ceiling || !value.Flags.HasValue) || values.Select(value => value.UniqueId.Id).Distinct().Count() != values.Length) throw new ProviderMailboxException("headers_incomplete", null);
        // Entries are sorted by UID, each marked unread when \Seen is absent.
        return new RuleFlagObservation(folder, epoch, ceiling, values.OrderBy(value => value.UniqueId.Id).Select(value => new RuleMessageFlag(value.UniqueId.Id, !value.Flags!.Value.HasFlag(MessageFlags.Seen))).ToArray());
    }
}
