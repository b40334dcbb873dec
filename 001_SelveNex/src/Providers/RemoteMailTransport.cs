/*
 * Cleans header text for storage, limits concurrent download bytes, and exposes a POP3 maildrop as
 * a single INBOX folder. Every public POP3 operation passes through Run. Run serializes calls on
 * one semaphore, resets the response budget, and turns authentication, TLS and socket failures
 * into ProviderMailboxException codes. Listing reads UIDs and sizes, validates them, and fetches
 * headers in batches of 100. When the server cannot return headers alone, it downloads whole
 * messages instead and keeps them in a small cache, so ReadOriginalAsync can return them without a
 * second download. Message bytes are zeroed whenever they are dropped.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using MailKit.Net.Pop3;
using MimeKit;

namespace SelveNex.Providers;

internal static class RemoteMailHeaders
{
    /// <summary>
    /// Removes control runes and keeps at most 2048 runes; null becomes empty. For example,
    /// "A\r\nB" becomes "AB". The limit counts runes, so a surrogate pair is never split.
    /// </summary>
    internal static string Text(string? value)
    {
        return string.Concat((value ?? "").EnumerateRunes().Where(c => !Rune.IsControl(c)).Take(2048).Select(c => c.ToString()));
    }

    internal static ProviderHeader FromMime(MimeMessage message, string folder, uint size)
    {
        // The date is passed twice and becomes null when the message has no Date header, which
        // MimeKit reports as the default value.
        return new(
            folder, 0, 0, Text(message.From.ToString()), Text(message.From.Mailboxes.FirstOrDefault()?.Address),
            Text(message.Subject), Text(message.To.ToString()), message.Date == default ? null : message.Date.ToUniversalTime(),
            size, true, false, null, Text(message.Cc.ToString()), message.Date == default ? null : message.Date.ToUniversalTime());
    }
}

/// <summary>
/// Works as a counting semaphore measured in bytes. With capacity 100 and a 70-byte lease held, a
/// request for 40 waits until that lease is disposed.
/// </summary>
internal sealed class OriginalDownloadBudget(long capacity)
{
    private sealed class Lease(OriginalDownloadBudget owner, long bytes) : IDisposable
    {
        private int _disposed;
        /// <summary>
        /// The Interlocked swap makes a second Dispose do nothing, so bytes are never returned
        /// twice.
        /// </summary>
        public void Dispose() { if (Interlocked.Exchange(ref _disposed, 1) == 0) owner.Release(bytes); }
    }

    private readonly object _gate = new();
    private long _available = capacity;
    /// <summary>
    /// Every waiter awaits this task. Release completes it and swaps in a fresh one, so all waiters
    /// wake and recheck the available bytes. Asynchronous continuations keep the woken waiters from
    /// running inside Release.
    /// </summary>
    private TaskCompletionSource _changed = new(TaskCreationOptions.RunContinuationsAsynchronously);

    internal async Task<IDisposable> ReserveAsync(long bytes, CancellationToken token)
    {
        // A request larger than capacity could never be granted, so it is rejected here. A request
        // for zero bytes is granted at once.
        if (bytes < 0 || bytes > capacity) throw new ArgumentOutOfRangeException(nameof(bytes));
        while (true)
        {
            Task wait;
            lock (_gate)
            {
                token.ThrowIfCancellationRequested();
                if (_available >= bytes) { _available -= bytes; return new Lease(this, bytes); }
                // The task is captured inside the lock, so a Release that happens before the await
                // still wakes this waiter.
                wait = _changed.Task;
            }
            await wait.WaitAsync(token).ConfigureAwait(false);
        }
    }

    private void Release(long bytes)
    {
        TaskCompletionSource next;
        lock (_gate)
        {
            _available += bytes;
            next = _changed;
            _changed = new(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        next.TrySetResult();
    }
}

internal sealed class Pop3MailboxTransport(CustomMailConnection settings, Func<IPop3Client>? clients = null) : IRemoteMailboxTransport
{
    /// <summary>
    /// Allows one operation at a time. The client, the secret, the cache and its byte count are
    /// guarded only by this gate.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly ImapResponseBudget _budget = new();
    private IPop3Client? _client;
    private SecureString? _incoming;
    private readonly Dictionary<string, byte[]> _recentOriginals = new(StringComparer.Ordinal);
    private long _recentBytes;
    private bool _disposed;
    /// <summary>
    /// Reports whether a credential is stored, not whether a socket is live. Operations reconnect
    /// as they need to.
    /// </summary>
    public bool IsConnected => !_disposed && _incoming is not null;

    private IPop3Client NewClient()
    {
        // Allows only TLS 1.2 or 1.3, checks certificate revocation, and times out after 30 s. An
        // injected client factory replaces all of these settings.
        var client = clients?.Invoke() ?? new Pop3Client(_budget) { Timeout = 30000, CheckCertificateRevocation = true,
            SslProtocols = System.Security.Authentication.SslProtocols.Tls12 | System.Security.Authentication.SslProtocols.Tls13 };
        return client;
    }
    public Task ConnectAsync(string address, SecureString password, CancellationToken token) => Run(async ct =>
    {
        WorkMailEndpoint.ValidateAddress(address); _incoming?.Dispose(); _incoming = MailConnectionSecrets.Incoming(password, settings); await ConnectCore(ct).ConfigureAwait(false); return true; }, token);
    private async Task ConnectCore(CancellationToken token)
    {
        if (_incoming is null) throw new ProviderMailboxException("credential_required");
        // Disconnects the old client on a best-effort basis and disposes it, so each call starts a
        // fresh, authenticated session.
        if (_client is not null) { if (_client.IsConnected) try { await _client.DisconnectAsync(true, token).ConfigureAwait(false); } catch { } _client.Dispose(); }
        _client = NewClient();
        await _client.ConnectAsync(settings.Server, settings.Port, settings.IncomingTls, token).ConfigureAwait(false);
        // Rejects a connection that ended up unencrypted. Removing the OAuth mechanisms makes
        // authentication use the stored password.
        if (!_client.IsSecure) throw new ProviderMailboxException("tls_required");
        _client.AuthenticationMechanisms.Remove("XOAUTH2"); _client.AuthenticationMechanisms.Remove("OAUTHBEARER");
        await _client.AuthenticateAsync(new NetworkCredential(settings.Username, _incoming), token).ConfigureAwait(false);
        // UIDL is required because item identities are built from UIDs.
        if (!_client.SupportsUids) throw new ProviderMailboxException("pop3_uidl_required");
        if (_client.Count > 1_000_000) throw new ProviderMailboxException("header_snapshot_limit");
    }
    public Task<IReadOnlyList<RemoteMailFolder>> ReadFoldersAsync(CancellationToken token) => Task.FromResult<IReadOnlyList<RemoteMailFolder>>([new("pop3-maildrop", "INBOX", null, true, null)]);
    public Task<IReadOnlyList<RemoteMailItem>> ReadItemsAsync(RemoteMailFolder folder, CancellationToken token) => Run<IReadOnlyList<RemoteMailItem>>(ct => ReadSelected(false, ct), token, 512L * 1024 * 1024);
    public Task<RemoteMailPreview> ReadPreviewAsync(RemoteMailFolder folder, CancellationToken token) => Run(async ct => new RemoteMailPreview(await ReadSelected(true, ct).ConfigureAwait(false), _client?.Count ?? 0), token, 128L * 1024 * 1024);
    private async Task<IReadOnlyList<RemoteMailItem>> ReadSelected(bool preview, CancellationToken ct)
    {
        // Always reconnects, so the UID and size lists come from a new session.
        await ConnectCore(ct).ConfigureAwait(false);
        var client = _client!;
        var uids = await client.GetMessageUidsAsync(ct).ConfigureAwait(false);
        var sizes = await client.GetMessageSizesAsync(ct).ConfigureAwait(false);
        // Requires one UID and one size per message, unique UIDs, and UIDs of 1 to 1024 characters
        // with no control characters.
        if (uids.Count != client.Count || sizes.Count != uids.Count || uids.Distinct(StringComparer.Ordinal).Count() != uids.Count ||
            uids.Any(id => id.Length is < 1 or > 1024 || id.Any(char.IsControl))) throw new ProviderMailboxException("identity_unavailable");
        var result = new List<RemoteMailItem>(uids.Count);
        long bytes = 0;
        // A preview covers only the last 50 messages. With 230 messages, preview reads indexes 180
        // to 229 in one pass; a full read uses batches 0–99, 100–199 and 200–229.
        var start = preview ? Math.Max(0, uids.Count - 50) : 0;
        while (start < uids.Count)
        {
            ct.ThrowIfCancellationRequested();
            var indexes = Enumerable.Range(start, Math.Min(100, uids.Count - start)).ToArray();
            IList<HeaderList> headers;
            try
            {
                _budget.Reset(8L * 1024 * 1024);
                headers = await client.GetMessageHeadersAsync(indexes, ct).ConfigureAwait(false);
            }
            catch (NotSupportedException)
            {
                // Fallback path: each message is read from the cache or downloaded in full, and
                // its headers are parsed from the raw bytes.
                var values = new List<HeaderList>();
                foreach (var n in indexes)
                {
                    var uid = uids[n];
                    var original = _recentOriginals.TryGetValue(uid, out var cached) ? cached : await ReadRawAt(n, client, ct).ConfigureAwait(false);
                    try
                    {
                        using var raw = new MemoryStream(original, false);
                        values.Add(HeaderList.Load(raw));
                    }
                    catch
                    {
                        // When no cached entry exists, cached is null, so a fresh download never
                        // matches it. Only a freshly downloaded copy is zeroed on a parse failure;
                        // a cached copy stays in the cache.
                        if (!ReferenceEquals(original, cached)) CryptographicOperations.ZeroMemory(original);
                        throw;
                    }
                    if (!ReferenceEquals(original, cached)) CacheOriginal(uid, original);
                }
                headers = values;
            }
            // A server that returns fewer header lists than requested would shift every index that
            // follows, so the result is rejected.
            if (headers.Count != indexes.Length) throw new ProviderMailboxException("headers_incomplete");
            for (var i = 0; i < headers.Count; i++)
            {
                // Built from the listed headers alone: a default MimeMessage already holds an empty
                // Subject, a Date and a Message-Id that would shadow the server's.
                using var message = new MimeMessage(headers[i].Cast<object>().ToArray());
                var index = indexes[i];
                if (sizes[index] < 1) throw new ProviderMailboxException("unsupported_size");
                // A size that does not fit a uint throws instead of wrapping. The size comes from
                // the server's list, so it is marked as not exact.
                var header = RemoteMailHeaders.FromMime(message, "INBOX", checked((uint)sizes[index])) with { SizeIsExact = false };
                // Keeps a running total across every batch, capped at 512 MiB; the checked
                // addition throws instead of overflowing.
                bytes = checked(bytes + FolderHeaderSnapshotLimits.EncodedBytes(header));
                if (bytes > 512L * 1024 * 1024) throw new ProviderMailboxException("header_snapshot_limit");
                // POP3 message numbers start at 1, so index 0 is stored as 1.
                result.Add(new("pop3:" + uids[index], null, header, (uint)index + 1));
            }
            // Moving forward by 100 also ends a preview, whose one batch holds at most 50
            // messages.
            start += 100;
        }
        return result;
    }
    public Task<byte[]> ReadOriginalAsync(RemoteIdEntry item, CancellationToken token) => Run(async ct =>
    {
        if (!item.Id.StartsWith("pop3:", StringComparison.Ordinal)) throw new ProviderMailboxException("identity_unavailable");
        // Reconnects only when the current session is unusable, unlike listing.
        if (_client is null || !_client.IsConnected || !_client.IsAuthenticated) await ConnectCore(ct).ConfigureAwait(false);
        var uid = item.Id[5..];
        var uids = await _client!.GetMessageUidsAsync(ct).ConfigureAwait(false);
        var index = uids.IndexOf(uid);
        if (index < 0) throw new ProviderMailboxException("original_missing");
        // The UID found in the list is confirmed by asking for that index again; a mismatch means
        // the maildrop changed under the caller.
        if (await _client.GetMessageUidAsync(index, ct).ConfigureAwait(false) != uid) throw new ProviderMailboxException("identity_changed");
        // A cache hit is removed and handed to the caller, and its bytes are subtracted from the
        // cache total.
        if (_recentOriginals.Remove(uid, out var raw)) { _recentBytes -= raw.LongLength; return raw; }
        return await ReadRawAt(index, _client, ct).ConfigureAwait(false);
    }, token, 128L * 1024 * 1024);
    private async Task<byte[]> ReadRawAt(int index, IPop3Client client, CancellationToken ct)
    {
        // Resets the response budget to 65 MiB before the message stream is opened.
        _budget.Reset(65L * 1024 * 1024);
        await using var stream = await client.GetStreamAsync(index, cancellationToken: ct).ConfigureAwait(false);
        using var result = new MemoryStream();
        var buffer = new byte[64 * 1024];
        // ToArray returns a separate copy, so the finally block can zero both the read buffer and
        // the MemoryStream's internal buffer.
        try
        {
            int read;
            while ((read = await stream.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
            {
                if (result.Length + read > WorkMailImapProvider.MaximumOriginal) throw new ProviderMailboxException("unsupported_size");
                await result.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
            }
            return result.ToArray();
        }
        finally { CryptographicOperations.ZeroMemory(buffer); if (result.TryGetBuffer(out var plain)) CryptographicOperations.ZeroMemory(plain); }
    }
    /// <summary>
    /// Caps the cache at 32 MiB. A single larger message is zeroed and not kept. Otherwise entries
    /// are evicted until the new one fits: holding 30 MiB, a 5 MiB message evicts entries until the
    /// total plus 5 MiB is at most 32 MiB.
    /// </summary>
    private void CacheOriginal(string uid, byte[] raw)
    {
        if (raw.LongLength > 32L * 1024 * 1024) { CryptographicOperations.ZeroMemory(raw); return; }
        while (_recentBytes + raw.LongLength > 32L * 1024 * 1024 && _recentOriginals.Count > 0)
        {
            var first = _recentOriginals.First();
            _recentOriginals.Remove(first.Key);
            _recentBytes -= first.Value.LongLength;
            CryptographicOperations.ZeroMemory(first.Value);
        }
        // An existing entry for the same UID is zeroed and its bytes uncounted before the new
        // entry is added.
        if (_recentOriginals.Remove(uid, out var previous)) { _recentBytes -= previous.LongLength; CryptographicOperations.ZeroMemory(previous); }
        _recentOriginals.Add(uid, raw); _recentBytes += raw.LongLength;
    }
    /// <summary>
    /// These throw when called, not through a faulted task, because a POP3 maildrop offers no
    /// actions, appends or flags.
    /// </summary>
    public Task<RemoteMailItem> ExecuteAsync(RemoteIdEntry item, MailMessageAction action, RemoteMailFolder destination, CancellationToken token) => throw new ProviderMailboxException("unsupported_action");
    public Task AppendSentAsync(byte[] mime, CancellationToken token) => throw new ProviderMailboxException("unsupported_action");
    public Task<IReadOnlyList<RemoteMailItem>> ReadFlagsAsync(IReadOnlyList<RemoteIdEntry> items, CancellationToken token) => throw new ProviderMailboxException("unsupported_action");
    /// <summary>
    /// The default budget is 1 MiB. After an IO or socket failure the client is dropped, so the
    /// next call reconnects.
    /// </summary>
    private async Task<T> Run<T>(Func<CancellationToken, Task<T>> operation, CancellationToken token, long budget = 1024 * 1024)
    {
        await _gate.WaitAsync(token).ConfigureAwait(false);
        try { ObjectDisposedException.ThrowIf(_disposed, this); _budget.Reset(budget); return await operation(token).ConfigureAwait(false); }
        catch (MailKit.Security.AuthenticationException) { throw new ProviderMailboxException("authentication_failed"); }
        catch (System.Security.Authentication.AuthenticationException) { throw new ProviderMailboxException("tls_failed"); }
        catch (Exception ex) when (ex is IOException or SocketException) { _client?.Dispose(); _client = null; throw new ProviderMailboxException("connection_failed"); }
        finally { _gate.Release(); }
    }

    public async ValueTask DisposeAsync()
    {
        // Waits for any operation in progress to finish, then releases the client and secret and
        // zeroes every cached message. Calling it again does nothing.
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_disposed) return;
            _disposed = true;
            _client?.Dispose();
            _incoming?.Dispose();
            _incoming = null;
            foreach (var value in _recentOriginals.Values) CryptographicOperations.ZeroMemory(value);
            _recentOriginals.Clear();
            _recentBytes = 0;
        }
        finally { _gate.Release(); }
    }
}
