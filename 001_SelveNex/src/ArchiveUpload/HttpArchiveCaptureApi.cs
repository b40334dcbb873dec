/*
 * Calls an archive-capture service over HTTPS for a verified subject: it lists and enrolls mailbox
 * bindings, reads and changes capture consent, and builds ingestion authorizations from an access
 * session. Each response body is read inside Parse, which demands exactly the expected property
 * set, checks fixed values, bounds every id and text field, and turns parsing failures into a
 * DatabaseArchiveException with code "invalid_response". Request bodies are serialized to byte
 * arrays that are zeroed once the call ends, successful or not. Alongside sit the authorization
 * holder, an ingestion transport contract and its exception type.
 */
using SelveNex.Accounts;
using SelveNex.ArchiveRead;
using SelveNex.LocalStore;
using SelveNex.Providers;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace SelveNex.ArchiveUpload;

internal sealed partial class HttpArchiveCaptureApi : IArchiveCaptureApi, IArchiveIngestionAuthorizationProvider, IDisposable
{
    private readonly Uri _origin;
    private readonly IMailCaptureAccessSession _access;
    private readonly HttpClient _client;
    /// <summary>
    /// The policy version that bindings and consent responses must echo, and that SetConsentAsync
    /// sends with each consent change.
    /// </summary>
    internal const string Policy = "mail-client-capture-v1";

    internal HttpArchiveCaptureApi(Uri origin, IMailCaptureAccessSession access, HttpMessageHandler? testHandler = null)
    {
        if (!origin.IsAbsoluteUri || origin.Scheme != Uri.UriSchemeHttps || !origin.IsDefaultPort ||
            origin.AbsolutePath != "/" || origin.UserInfo.Length != 0 || origin.Query.Length != 0 || origin.Fragment.Length != 0)
            throw new ArgumentException("An explicit trusted service origin is required.");
        _origin = origin;
        _access = access;
        // The default handler follows no redirects, sends no cookies or credentials and does no
        // automatic decompression; a supplied test handler replaces it entirely, and every request
        // is limited to 20 seconds.
        _client = new HttpClient(testHandler ?? new SocketsHttpHandler { AllowAutoRedirect = false, UseCookies = false, Credentials = null, AutomaticDecompression = DecompressionMethods.None }) { Timeout = TimeSpan.FromSeconds(20) };
    }

    public async ValueTask<ArchiveIngestionAuthorization?> GetAsync(ArchiveUploadTarget target, CancellationToken token)
    {
        var access = await _access.GetAccessAsync(target.VerifiedSubject, token).ConfigureAwait(false);
        // Yields null instead of throwing when the session gives no access, or it is for another
        // subject, has a scope other than "mail/archive.ingest", has expired at or before now, or
        // its revocation token has already fired.
        return access is null || access.Subject != target.VerifiedSubject || access.Scope != "mail/archive.ingest" || access.ExpiresAt <= DateTimeOffset.UtcNow || access.Revoked.IsCancellationRequested ? null : new ArchiveIngestionAuthorization(target, _origin, access.Scope, access.Token);
    }

    public async Task<ArchiveCaptureBindings> BindingsAsync(string subject, CancellationToken token)
    {
        using var json = await SendAsync(subject, HttpMethod.Get, "archive-capture/v1/bindings", null, token).ConfigureAwait(false);
        return Parse(() =>
        {
            var root = json.RootElement; Exact(root, ["items", "database_storage_available", "policy_version"]); Equal(root, "policy_version", Policy);
            // A missing or non-array "items", or one with more than 100 entries, rejects the whole
            // response.
            if (!root.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array || items.GetArrayLength() > 100) throw Invalid();
            // Provider and namespace must be the fixed "workmail" and "imap-uid-v1"; the address
            // and region go through the WorkMailEndpoint checks before the binding is built from
            // the checked values.
            var bindings = items.EnumerateArray().Select(item =>
            { Exact(item, ["account_id", "binding_id", "generation", "mailbox_address", "provider", "region", "source_namespace"]); Equal(item, "provider", "workmail"); Equal(item, "source_namespace", "imap-uid-v1"); var address=Text(item,"mailbox_address",320);WorkMailEndpoint.ValidateAddress(address);var region=Text(item,"region",32);WorkMailEndpoint.Host(region);return new ArchiveCaptureBinding(Id(item,"account_id"),Id(item,"binding_id"),Positive(item,"generation"),address,region,"imap-uid-v1","workmail");}).ToArray();
            // Two items sharing account, binding and generation, for example both at generation 3,
            // reject the whole list rather than being merged.
            if (bindings.Select(b => (b.AccountId, b.BindingId, b.Generation)).Distinct().Count() != bindings.Length) throw Invalid();
            // A non-boolean flag makes GetBoolean throw InvalidOperationException, which Parse
            // maps to the invalid-response error.
            return new ArchiveCaptureBindings(bindings, root.GetProperty("database_storage_available").GetBoolean());
        });
    }

    public async Task<ArchiveCaptureBinding> EnrollAsync(string subject, ArchiveMailboxRegistration registration, CancellationToken token)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(new { client_mailbox_id = registration.ClientMailboxId, client_connection_id = registration.ClientConnectionId, mailbox_address = registration.MailboxAddress, provider = registration.Provider, region = registration.Region });
        // The try covers the send and the parse so the serialized mailbox address and ids are
        // wiped even when either fails.
        try
        {
            using var json = await SendAsync(subject, HttpMethod.Post, "archive-capture/v1/bindings", body, token).ConfigureAwait(false);
            return Parse(() =>
            {
                var v = json.RootElement; Exact(v, ["account_id", "binding_id", "generation", "mailbox_address", "provider", "region", "source_namespace", "client_mailbox_id", "client_connection_id"]);
                var binding = new ArchiveCaptureBinding(Id(v,"account_id"),Id(v,"binding_id"),Positive(v,"generation"),Text(v,"mailbox_address",320),Text(v,"region",64),Text(v,"source_namespace",64),Text(v,"provider",16),Text(v,"client_mailbox_id",32),Text(v,"client_connection_id",32));
                // The echoed binding must agree with the registration that was sent, otherwise the
                // enrollment result is refused.
                if (!registration.Matches(binding)) throw Invalid();
                return binding;
            });
        }
        finally { CryptographicOperations.ZeroMemory(body); }
    }

    public async Task<ArchiveCaptureConsent> ConsentAsync(string subject, ArchiveCaptureBinding binding, CancellationToken token)
    {
        using var json = await SendAsync(subject, HttpMethod.Get, Root(binding) + "/consent", null, token).ConfigureAwait(false);
        return Parse(() => ParseConsent(json.RootElement, binding, true));
    }

    public async Task<ArchiveCaptureConsent> SetConsentAsync(string subject, ArchiveCaptureBinding binding, int expectedVersion, bool enabled, CancellationToken token)
    {
        // The upper bound keeps expectedVersion + 1 from overflowing in the check below.
        if (expectedVersion < 0 || expectedVersion == int.MaxValue) throw new ArgumentOutOfRangeException(nameof(expectedVersion));
        var body = JsonSerializer.SerializeToUtf8Bytes(new { enabled, expected_version = expectedVersion, policy_version = Policy });
        try
        {
            using var json = await SendAsync(subject, HttpMethod.Put, Root(binding) + "/consent", body, token).ConfigureAwait(false);
            var consent = Parse(() => ParseConsent(json.RootElement, binding, false));
            // Acts as an optimistic version check: sending expected version 4 with enabled true
            // needs a reply of version 5 with enabled true, and anything else is rejected.
            if (consent.Enabled != enabled || consent.Version != expectedVersion + 1) throw Invalid();
            return consent;
        }
        finally { CryptographicOperations.ZeroMemory(body); }
    }

    /// <summary>
    /// GET replies also carry "database_storage_available"; PUT replies must not, and the consent
    /// built from them reports it as false.
    /// </summary>
    private static ArchiveCaptureConsent ParseConsent(JsonElement v, ArchiveCaptureBinding binding, bool available)
    {
        Exact(v, available ? ["account_id", "binding_id", "generation", "source_namespace", "policy_version", "version", "enabled", "eligible", "database_storage_available"] : ["account_id", "binding_id", "generation", "source_namespace", "policy_version", "version", "enabled", "eligible"]);
        Equal(v, "account_id", binding.AccountId); Equal(v, "binding_id", binding.BindingId); Equal(v, "source_namespace", binding.SourceNamespace); Equal(v, "policy_version", Policy);
        // Generation must be a positive int matching the binding, and version must fit an int and
        // be zero or more.
        if (Positive(v, "generation") != binding.Generation || !v.GetProperty("version").TryGetInt32(out var version) || version < 0) throw Invalid();
        // An enabled consent at version 0 is rejected.
        var enabled = v.GetProperty("enabled").GetBoolean(); if (enabled && version == 0) throw Invalid();
        return new ArchiveCaptureConsent(binding, version, enabled, v.GetProperty("eligible").GetBoolean(), available && v.GetProperty("database_storage_available").GetBoolean());
    }

    /// <summary>
    /// Builds the per-binding path; account "a1", binding "b2" and generation 3 give
    /// "archive-capture/v1/accounts/a1/bindings/b2/generations/3", and generation below 1 throws.
    /// </summary>
    private static string Root(ArchiveCaptureBinding b) => b.Generation >= 1 ? $"archive-capture/v1/accounts/{Opaque(b.AccountId)}/bindings/{Opaque(b.BindingId)}/generations/{b.Generation.ToString(CultureInfo.InvariantCulture)}" : throw Invalid();
    /// <summary>
    /// Accepts 1 to 64 ASCII letters, digits, '-' or '_', so the value can go into a path segment
    /// without escaping.
    /// </summary>
    private static string Opaque(string value) => value.Length is >= 1 and <= 64 && value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_') ? value : throw Invalid();
    private static string Id(JsonElement value, string name) => Opaque(Text(value, name, 64));
    private static int Positive(JsonElement value, string name) => value.GetProperty(name).TryGetInt32(out var result) && result > 0 ? result : throw Invalid();
    /// <summary>
    /// A null value, one over the given length or any control character is rejected; a non-string
    /// value makes GetString throw, which Parse maps.
    /// </summary>
    private static string Text(JsonElement value, string name, int maximum) { var text = value.GetProperty(name).GetString(); return text is null || text.Length > maximum || text.Any(char.IsControl) ? throw Invalid() : text; }
    /// <summary>
    /// Compares against the fixed expected string after reading with a 512-character limit.
    /// </summary>
    private static void Equal(JsonElement value, string name, string expected) { if (Text(value,name,512)!=expected) throw Invalid(); }
    /// <summary>
    /// Any failure from the shared exact-property check, of whatever type, becomes the
    /// invalid-response error.
    /// </summary>
    private static void Exact(JsonElement value, params string[] names) { try { ArchiveReadJson.Exact(value, names); } catch { throw Invalid(); } }
    /// <summary>
    /// The same "invalid_response" code, with the flag false, is used for every malformed or
    /// unexpected reply.
    /// </summary>
    private static DatabaseArchiveException Invalid() => new("invalid_response", false);
    /// <summary>
    /// Only the listed exception types are mapped; the DatabaseArchiveException thrown by the
    /// helpers passes through unchanged, as do cancellation and other exceptions.
    /// </summary>
    private static T Parse<T>(Func<T> read) { try { return read(); } catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException or ArgumentException or KeyNotFoundException or ProviderMailboxException) { throw Invalid(); } }
    public void Dispose() => _client.Dispose();
}

/// <summary>
/// Carries the bearer token with its target, origin and scope; ToString returns fixed text so the
/// token does not appear where the object is formatted.
/// </summary>
internal sealed class ArchiveIngestionAuthorization
{
    public ArchiveIngestionAuthorization(ArchiveUploadTarget target, Uri serviceOrigin, string scope, string accessToken) { Target = target; ServiceOrigin = serviceOrigin; Scope = scope; AccessToken = accessToken; }
    internal ArchiveUploadTarget Target { get; }
    internal Uri ServiceOrigin { get; }
    internal string Scope { get; }
    internal string AccessToken { get; }
    public override string ToString() => "Mail ingestion authorization (redacted)";
}

/// <summary>
/// Upload steps for one payload: begin, query status, send chunks at byte offsets and commit, each
/// returning the service's status.
/// </summary>
internal interface IArchiveIngestionTransport
{
    Task<ArchiveIngestionStatus> BeginAsync(LocalArchiveUploadPayload payload, CancellationToken cancellationToken);
    Task<ArchiveIngestionStatus> StatusAsync(LocalArchiveUploadPayload payload, CancellationToken cancellationToken);
    Task<ArchiveIngestionStatus> PutChunkAsync(LocalArchiveUploadPayload payload, long offset, ReadOnlyMemory<byte> bytes, CancellationToken cancellationToken);
    Task<ArchiveIngestionStatus> CommitAsync(LocalArchiveUploadPayload payload, CancellationToken cancellationToken);
    /// <summary>
    /// By default a transport does not support keeping small originals, and the matching call
    /// returns null.
    /// </summary>
    public bool SupportsSmallOriginal => false;
    public Task<ArchiveIngestionStatus?> RetainSmallOriginalAsync(LocalArchiveUploadPayload payload, ReadOnlyMemory<byte> bytes, CancellationToken cancellationToken) => Task.FromResult<ArchiveIngestionStatus?>(null);
}

internal sealed class ArchiveIngestionException : Exception
{
    /// <summary>
    /// The message is fixed, so callers distinguish failures by Code, Retryable and the optional
    /// RetryAfter.
    /// </summary>
    public ArchiveIngestionException(string code, bool retryable, TimeSpan? retryAfter = null) : base("Archive ingestion did not complete.") { Code = code; Retryable = retryable; RetryAfter = retryAfter; }
    internal string Code { get; }
    internal bool Retryable { get; }
    internal TimeSpan? RetryAfter { get; }
    /// <summary>
    /// Any failure not marked retryable counts as permanent.
    /// </summary>
    internal bool Permanent => !Retryable;
    /// <summary>
    /// A failure that may pass on a later try leaves the upload resumable on the service; any
    /// other leaves the original not retained there until the user retries.
    /// </summary>
    internal string RetentionState => Retryable ? "uploading" : "not_retained";
}
