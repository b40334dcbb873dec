/*
 * Calls a remote rule-authoring endpoint over HTTP and turns its JSON replies into capability and
 * draft results. Both public calls go through SendAsync. SendAsync gets a scoped bearer token for
 * the signed-in account's subject and rechecks that subject and token before sending, after the
 * headers arrive and after the body is read. It also caps the body at 65536 bytes and rejects
 * duplicate JSON member names. GetCapabilityAsync turns every failure except caller cancellation
 * into a capability value. ProposeAsync validates the request, checks that the reply echoes its
 * ids and revision, and reports failures as RuleAuthoringException codes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using SelveNex.Accounts;

namespace SelveNex.Rules;

internal sealed class HttpRuleAuthoringService : IRuleAuthoringService, IDisposable
{
    /// <summary>
    /// Base for the relative endpoint paths; because it ends with a slash, new Uri(Origin, path)
    /// appends a path such as "v1/rules/capability" beneath it.
    /// </summary>
    internal static readonly Uri Origin = new("https://mail-api.example/");
    private readonly IMailAccountSession _owner;
    private readonly IMailRulesAccessSession _access;
    private readonly HttpClient _client;

    internal HttpRuleAuthoringService(
        IMailAccountSession owner, IMailRulesAccessSession access, HttpMessageHandler? handler = null)
    {
        _owner = owner;
        _access = access;
        // The default handler follows no redirects, sends no cookies or credentials and does no
        // decompression, so the bearer header goes only to the requested URI and the size checks
        // in SendAsync count the bytes as sent. A supplied handler brings its own settings
        // instead. The 35 second timeout is also reused by SendAsync as the linked token's
        // deadline.
        _client = new HttpClient(handler ?? new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            Credentials = null,
            AutomaticDecompression = DecompressionMethods.None
        }) { Timeout = TimeSpan.FromSeconds(35) };
    }

    public async Task<RuleAuthoringCapability> GetCapabilityAsync(CancellationToken token)
    {
        try
        {
            using var document = await SendAsync(HttpMethod.Get, "v1/rules/capability", body: null, token)
                .ConfigureAwait(false);
            var root = document.RootElement;
            // A reply naming any other feature is treated as invalid, which the final catch turns
            // into Unavailable.
            if (root.GetProperty("feature").GetString() != "mail.ai_rules")
            {
                throw Invalid();
            }

            var available = root.GetProperty("available").GetBoolean();
            var reason = root.GetProperty("reason").GetString();
            // Only three combinations are accepted: available with reason "available", or not
            // available with "subscription_required" or "service_unavailable". For example,
            // available true with reason "subscription_required" throws Invalid and ends as
            // Unavailable.
            return available && reason == "available"
                ? new RuleAuthoringCapability(
                    RuleAuthoringAccess.Available,
                    "Describe the change you want. AI prepares a draft for you to review.")
                : !available && reason == "subscription_required"
                    ? new RuleAuthoringCapability(
                        RuleAuthoringAccess.SubscriptionRequired,
                        "AI rule authoring requires paid access. Manual rules remain available.")
                    : !available && reason == "service_unavailable"
                        ? new RuleAuthoringCapability(
                            RuleAuthoringAccess.Unavailable,
                            "AI rule authoring is not available yet. Your manual rules keep working.")
                        : throw Invalid();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Only the caller's own cancellation propagates. A timeout or revocation cancels the
            // linked token in SendAsync but not this one, so it falls through to the final catch.
            throw;
        }
        catch (RuleAuthoringException exception) when (exception.Code == "authorization_required")
        {
            // SendAsync raises this code when there is no profile subject, when access cannot be
            // obtained or fails its checks, or on HTTP 401. The message depends only on whether a
            // profile exists.
            return new RuleAuthoringCapability(
                RuleAuthoringAccess.SignInRequired,
                _owner.Profile is null
                    ? "Sign in to IxberexAI to use paid AI rule assistance."
                    : "Authorize AI rule assistance for your signed-in IxberexAI account.");
        }
        catch (RuleAuthoringException exception) when (exception.Code == "subscription_required")
        {
            return new RuleAuthoringCapability(
                RuleAuthoringAccess.SubscriptionRequired,
                "AI rule authoring requires paid access. Manual rules remain available.");
        }
        catch
        {
            // Every other failure, including invalid replies, rate limiting, timeouts and network
            // errors, is reported as Unavailable instead of thrown.
            return new RuleAuthoringCapability(
                RuleAuthoringAccess.Unavailable,
                "AI availability could not be checked. Your manual rules keep working.");
        }
    }

    public async Task<RuleAuthoringResponse> ProposeAsync(
        RuleAuthoringRequest request,
        CancellationToken token)
    {
        // Throws before any network call; a bad draft inside the request surfaces as
        // invalid_response from ValidateDraft rather than invalid_request.
        ValidateRequest(request);
        // ToArray copies the folder list, so the serialized body and the later folder check on the
        // reply use the same snapshot even if the caller's list changes.
        var frozen = request with { Folders = request.Folders.ToArray() };
        var body = JsonSerializer.SerializeToUtf8Bytes(frozen, Json);
        // 131072 bytes is 128 KiB of UTF-8; a larger body fails with request_too_large and nothing
        // is sent.
        if (body.Length > 131072)
        {
            throw new RuleAuthoringException("request_too_large");
        }

        try
        {
            using var document = await SendAsync(HttpMethod.Post, "v1/rules/draft", body, token)
                .ConfigureAwait(false);
            var root = document.RootElement;
            // The sorted member names must equal exactly these six, so a missing or extra member
            // is rejected; SendAsync has already refused duplicate names.
            if (!root.EnumerateObject().Select(p => p.Name).Order().SequenceEqual(
                new[]
                {
                    "sessionId",
                    "draftId",
                    "editRevision",
                    "status",
                    "proposal",
                    "message"
                }.Order()))
            {
                throw Invalid();
            }

            // The reply must echo the same session, draft and edit revision, so a reply belonging
            // to another edit is rejected instead of applied.
            if (root.GetProperty("sessionId").GetGuid() != frozen.SessionId ||
                root.GetProperty("draftId").GetGuid() != frozen.DraftId ||
                root.GetProperty("editRevision").GetInt64() != frozen.EditRevision)
            {
                throw Invalid();
            }

            var outcome = root.GetProperty("status").GetString() switch
            {
                "proposal" => RuleAuthoringOutcome.Proposal,
                "clarification" => RuleAuthoringOutcome.Clarification,
                "refused" => RuleAuthoringOutcome.Refused,
                _ => throw Invalid()
            };
            var message = root.GetProperty("message").GetString();
            // The message must be non-blank, at most 2000 characters, and free of control
            // characters other than tab, newline and carriage return.
            if (string.IsNullOrWhiteSpace(message) ||
                message.Length > 2000 ||
                message.Any(c => char.IsControl(c) &&
                    c is not ('\t' or '\n' or '\r')))
            {
                throw Invalid();
            }

            var proposal = root.GetProperty("proposal").ValueKind == JsonValueKind.Null
                ? null
                : JsonSerializer.Deserialize<RuleAuthoringDraft>(
                    root.GetProperty("proposal"),
                    Json);
            // A proposal must be present exactly when the status is "proposal"; for example,
            // status "refused" with a non-null proposal is invalid.
            if ((outcome == RuleAuthoringOutcome.Proposal) != (proposal is not null))
            {
                throw Invalid();
            }

            if (proposal is not null)
            {
                ValidateDraft(proposal);
                // The proposed folder must be one of the folders that were sent, compared
                // ordinally.
                if (!frozen.Folders.Contains(proposal.Folder, StringComparer.Ordinal))
                {
                    throw Invalid();
                }
            }

            return new RuleAuthoringResponse(
                frozen.SessionId,
                frozen.DraftId,
                frozen.EditRevision,
                outcome,
                proposal,
                message);
        }
        catch (RuleAuthoringException)
        {
            // Codes already chosen, including those raised by SendAsync, pass through unchanged.
            throw;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException or
            KeyNotFoundException or FormatException or ArgumentException)
        {
            throw Invalid();
        }
        catch
        {
            // Anything else, such as a network failure or a timeout or revocation of the linked
            // token, becomes service_unavailable.
            throw new RuleAuthoringException("service_unavailable");
        }
    }

    internal static void ValidateRequest(RuleAuthoringRequest request)
    {
        // Requires non-empty ids, revision of at least 0, and a non-blank prompt of at most 4000
        // characters. It also requires 1 to 1000 distinct folders, each non-blank, at most 512
        // characters and without control characters, and the draft's folder must be among them.
        if (request is null || request.Draft is null ||
            request.SessionId == Guid.Empty || request.DraftId == Guid.Empty ||
            request.EditRevision < 0 || string.IsNullOrWhiteSpace(request.Prompt) ||
            request.Prompt.Length > 4000 ||
            request.Folders is null || request.Folders.Count is < 1 or > 1000 ||
            request.Folders.Any(f => string.IsNullOrWhiteSpace(f) ||
                f.Length > 512 || f.Any(char.IsControl)) ||
            request.Folders.Distinct(StringComparer.Ordinal).Count() != request.Folders.Count ||
            !request.Folders.Contains(request.Draft.Folder, StringComparer.Ordinal))
        {
            throw new RuleAuthoringException("invalid_request");
        }

        ValidateDraft(request.Draft);
    }

    private static void ValidateDraft(RuleAuthoringDraft draft)
    {
        // The base rule passed to ToRule has this fixed non-empty id in every Guid field, the name
        // "Draft", folder "INBOX" and MarkRead. Any exception from ToRule or Validate is reported
        // as invalid_response.
        var id = Guid.Parse("11111111-1111-4111-8111-111111111111");
        try
        {
            draft.ToRule(new MailRule(
                id, 0, "Draft", id, id, "INBOX", MailRuleTrigger.AfterVisitAndLeave,
                MailRuleAction.MarkRead, false)).Validate();
        }
        catch
        {
            throw Invalid();
        }
    }

    private async Task<JsonDocument> SendAsync(
        HttpMethod method, string path, byte[]? body, CancellationToken token)
    {
        // Without a signed-in subject, no token is requested at all.
        if (_owner.Profile?.Subject is not { } subject)
        {
            throw new RuleAuthoringException("authorization_required");
        }

        MailRulesAccess access;
        try
        {
            // Any failure to get access, other than caller cancellation, becomes
            // authorization_required.
            access = await _access.GetAccessAsync(subject, token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            throw;
        }
        catch
        {
            throw new RuleAuthoringException("authorization_required");
        }

        // Access must be for the same subject and carry the rules-authoring scope. Its token must
        // pass MailAuthorizationProtocol.IsToken, and it must be unexpired and unrevoked. The
        // profile must also not have changed subject during the await.
        if (access is null || access.Subject != subject ||
            access.Scope != "mail/rules.author" ||
            !MailAuthorizationProtocol.IsToken(access.Token) ||
            access.ExpiresAt <= DateTimeOffset.UtcNow ||
            access.Revoked.IsCancellationRequested ||
            _owner.Profile?.Subject != subject)
        {
            throw new RuleAuthoringException("authorization_required");
        }

        // The linked token cancels on caller cancellation, revocation or the client timeout.
        // CancelAfter also bounds the body read loop, which HttpClient's Timeout stops covering
        // once ResponseHeadersRead returns.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(
            token, access.Revoked);
        linked.CancelAfter(_client.Timeout);
        using var request = new HttpRequestMessage(
            method,
            new Uri(Origin, path));
        request.Headers.Authorization = new AuthenticationHeaderValue(
            "Bearer", access.Token);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        if (body is not null)
        {
            request.Content = new ByteArrayContent(body);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        }

        using var response = await _client.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead, linked.Token)
            .ConfigureAwait(false);
        // The subject or the revocation state may have changed while the request was in flight;
        // such a reply is discarded.
        if (_owner.Profile?.Subject != subject || access.Revoked.IsCancellationRequested)
        {
            throw new RuleAuthoringException("authorization_required");
        }

        // 401 maps to authorization_required, 403 to subscription_required, 429 to rate_limited,
        // and any other non-success status to service_unavailable.
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            throw new RuleAuthoringException("authorization_required");
        }

        if (response.StatusCode == HttpStatusCode.Forbidden)
        {
            throw new RuleAuthoringException("subscription_required");
        }

        if (response.StatusCode == HttpStatusCode.TooManyRequests)
        {
            throw new RuleAuthoringException("rate_limited");
        }

        if (!response.IsSuccessStatusCode)
        {
            throw new RuleAuthoringException("service_unavailable");
        }

        // Only application/json is accepted. A declared length over 65536 is refused before
        // reading; the loop below enforces the same cap when no length is declared.
        if (response.Content.Headers.ContentType?.MediaType != "application/json" ||
            response.Content.Headers.ContentLength is > 65536)
        {
            throw Invalid();
        }

        await using var stream = await response.Content.ReadAsStreamAsync(linked.Token).ConfigureAwait(false);
        using var bytes = new MemoryStream();
        var buffer = new byte[4096];
        while (true)
        {
            var count = await stream.ReadAsync(buffer, linked.Token).ConfigureAwait(false);
            if (count == 0)
            {
                break;
            }

            // Checked before each write, so a body of exactly 65536 bytes passes and one more byte
            // fails.
            if (bytes.Length + count > 65536)
            {
                throw Invalid();
            }

            bytes.Write(buffer, 0, count);
        }

        // Rechecked after the read, which can take until the linked deadline.
        if (_owner.Profile?.Subject != subject || access.Revoked.IsCancellationRequested)
        {
            throw new RuleAuthoringException("authorization_required");
        }

        // Documents nested deeper than 12 levels throw JsonException, which ProposeAsync maps to
        // invalid_response and GetCapabilityAsync to Unavailable.
        var document = JsonDocument.Parse(
            bytes.ToArray(),
            new JsonDocumentOptions { MaxDepth = 12 });
        try
        {
            // The caller owns and disposes the returned document; a rejected document is disposed
            // here because no caller receives it.
            RequireUniqueMembers(document.RootElement);
            return document;
        }
        catch
        {
            document.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Recurses through objects and arrays, rejecting any object with two members of the same
    /// ordinal name. JsonDocument keeps such duplicates, and GetProperty would resolve to only one
    /// of them.
    /// </summary>
    private static void RequireUniqueMembers(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in value.EnumerateObject())
            {
                if (!names.Add(property.Name))
                {
                    throw Invalid();
                }

                RequireUniqueMembers(property.Value);
            }
        }
        else if (value.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in value.EnumerateArray())
            {
                RequireUniqueMembers(item);
            }
        }
    }

    private static RuleAuthoringException Invalid() => new("invalid_response");

    /// <summary>
    /// Members are camelCase, unknown members are rejected, and required constructor parameters are
    /// enforced. Enums must be strings, because integer values are disallowed.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        RespectRequiredConstructorParameters = true,
        Converters = { new JsonStringEnumConverter(null, false) }
    };

    public void Dispose() => _client.Dispose();
}
