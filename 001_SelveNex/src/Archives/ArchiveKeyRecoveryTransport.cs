/*
 * Gets archive data keys from a key service with a bearer token. CreateAsync posts a request id
 * for a new key, RecoverAsync asks for a known archive's key, and both use SendAsync. Any response
 * that is not a 200 with a small, exactly shaped JSON body becomes one generic
 * PortableArchiveException. The response buffers are zeroed after use.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace SelveNex.Archives;

internal sealed class ArchiveKeyRecoveryTransport : IArchiveKeyRecovery, IDisposable
{
    internal const string Endpoint = "https://accounts.example/api/account/mail-archives/v1/keys";

    private readonly HttpClient _client;

    /// <summary>
    /// Without redirects, a 3xx reply reaches the status check and is rejected.
    /// </summary>
    public ArchiveKeyRecoveryTransport() : this(new HttpClientHandler
    {
        AllowAutoRedirect = false,
        UseCookies = false,
        UseDefaultCredentials = false
    })
    {
    }

    internal ArchiveKeyRecoveryTransport(HttpMessageHandler handler)
    {
        _client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
    }

    public Task<ArchiveRecoveredKey> CreateAsync(ArchiveKeyAccess access, Guid requestId, CancellationToken token)
    {
        // This runs before any asynchronous work, so an empty id throws from the call itself.
        if (requestId == Guid.Empty) throw new ArgumentException("A stable request identity is required.");
        var request = new HttpRequestMessage(HttpMethod.Post, Endpoint)
        {
            Content = new StringContent("{\"request_id\":\"" + requestId.ToString("D") + "\"}", Encoding.UTF8, "application/json")
        };
        return SendAsync(request, access, null, token);
    }

    public Task<ArchiveRecoveredKey> RecoverAsync(ArchiveKeyAccess access, Guid archiveId, CancellationToken token)
    {
        if (archiveId == Guid.Empty) throw new ArgumentException("An archive identity is required.");
        var request = new HttpRequestMessage(HttpMethod.Get, Endpoint + "/" + archiveId.ToString("D"));
        return SendAsync(request, access, archiveId, token);
    }

    private async Task<ArchiveRecoveredKey> SendAsync(HttpRequestMessage request, ArchiveKeyAccess access, Guid? expected, CancellationToken token)
    {
        // The token cancels when the caller cancels, when the access is revoked, or when the
        // timeout elapses. The timeout also bounds reading the body after the headers arrive.
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(token, access.Revoked);
        cancel.CancelAfter(_client.Timeout);
        using (request)
        {
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", access.Token);
            using var response = await _client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel.Token).ConfigureAwait(false);
            // Error codes and redirects alike become the same generic failure.
            if (response.StatusCode != HttpStatusCode.OK) throw Invalid();
            await using var raw = await response.Content.ReadAsStreamAsync(cancel.Token).ConfigureAwait(false);
            using var stream = new MemoryStream();
            var bytes = new byte[4096];
            while (true)
            {
                var count = await raw.ReadAsync(bytes, cancel.Token).ConfigureAwait(false);
                if (count == 0) break;
                // The cap is the read buffer's length, so a body of 4097 bytes or more is rejected
                // before parsing.
                if (stream.Length + count > bytes.Length) throw Invalid();
                stream.Write(bytes, 0, count);
            }
            var body = stream.ToArray();
            // ToArray has copied the data, so the stream's own buffer is zeroed.
            if (stream.TryGetBuffer(out var ordered))
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(ordered.Array);
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes);
            try
            {
                var decoded = Encoding.UTF8.GetString(body);
                using var document = JsonDocument.Parse(decoded);
                var root = document.RootElement;
                // The sorted names must equal these four exactly, so a missing, extra or repeated
                // property fails.
                if (root.ValueKind != JsonValueKind.Object || root.EnumerateObject().Select(p => p.Name).OrderBy(n => n, StringComparer.Ordinal).SequenceEqual(["archive_id", "data_key", "key_version", "owner_subject"], StringComparer.Ordinal) is not true) throw Invalid();
                var encoded = root.GetProperty("data_key").GetString();
                // A null value, or one holding whitespace or non-ASCII characters, yields an empty
                // key that fails the length check. Malformed hex throws into the catch.
                var key = encoded?.Any(c => c <= ' ' || c >= 127) == false ? Convert.FromHexString(encoded) : [];
                Array.Clear(body, 0, body.Length);
                // The round-trip comparison accepts only lowercase hyphenated text, so uppercase
                // or braced forms are rejected.
                var archive = Guid.TryParse(root.GetProperty("archive_id").GetString(), out var parsed) && parsed != Guid.Empty && parsed.ToString("D") == root.GetProperty("archive_id").GetString() ? parsed : Guid.Empty;
                var version = root.GetProperty("key_version").GetInt32();
                var owner = root.GetProperty("owner_subject").GetString();
                // With no expected id, GetValueOrDefault returns the parsed id, so any id passes.
                // RecoverAsync requires a match. The key must be 32 bytes, which is 64 hex
                // characters.
                var valid = archive != Guid.Empty && expected.GetValueOrDefault(archive) == archive && version > 0 && key.Length == 32 && !string.IsNullOrWhiteSpace(owner) && owner == access.Subject;
                if (!valid) { Array.Clear(key, 0, key.Length); throw Invalid(); }
                return new(archive, owner!, version, key);
            }
            catch
            {
                // Any failure above is replaced with a fresh generic exception after clearing the
                // buffers.
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes);
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(body.AsSpan());
                throw Invalid();
            }
        }
    }

    private static PortableArchiveException Invalid() => new("The archive service returned an unexpected response. Existing files are preserved.");
    public void Dispose() => _client.Dispose();
}

internal sealed class ArchiveKeyAccess(string subject, string token, DateTimeOffset expiresAt, CancellationToken revoked)
{
    public string Subject { get; } = subject;
    public string Token { get; } = token;
    public DateTimeOffset ExpiresAt { get; } = expiresAt;
    public CancellationToken Revoked { get; } = revoked;

    /// <summary>
    /// Fixed text keeps the subject and token out of anything that prints this object.
    /// </summary>
    public override string ToString() => "Verified archive recovery access (redacted)";
}

internal sealed class ArchiveRecoveredKey(Guid archiveId, string ownerSubject, int keyVersion, byte[] dataKey)
{
    public Guid ArchiveId { get; } = archiveId;
    public string OwnerSubject { get; } = ownerSubject;
    public int KeyVersion { get; } = keyVersion;
    public byte[] DataKey { get; } = dataKey;

    public override string ToString() => "Archive recovery material (redacted)";
}
