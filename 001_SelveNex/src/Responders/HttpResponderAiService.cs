/*
 * Asks the remote responder service for a reply as an authenticated JSON POST and returns the
 * parsed result. Both GetCapabilityAsync and GenerateAsync go through AccessAsync, which accepts
 * stored access only when its subject matches the current profile subject, it is unexpired and it
 * is not revoked. GenerateAsync also checks the request's expected owner against that subject. It
 * cancels on caller cancellation, revocation or timeout, caps the body while reading, and drops a
 * reply for another job or one that arrives after the subject changed. Failures other than caller
 * cancellation and ResponderException become service_unavailable.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using SelveNex.Accounts;

namespace SelveNex.Responders;

/// <summary>
/// Generates responder replies through the maker's responder service with the signed-in account's
/// response-generation access. The capability names the signed-in subject as the verified owner,
/// and a request made for another owner is refused before it leaves the machine. Owns its
/// HttpClient, so dispose it.
/// </summary>
internal sealed class HttpResponderAiService(
    IMailAccountSession account,
    IMailResponderAccessSession authorization,
    HttpMessageHandler? handler = null) : IResponderReplyGenerator, IDisposable
{
    internal static readonly Uri Endpoint = new("https://mail-api.responders.example/v1/responders/generate");
    /// <summary>
    /// Response cap of 512 * 1024 = 524288 bytes, checked against the declared Content-Length and
    /// again while the body streams in.
    /// </summary>
    private const int MaximumBytes = 512 * 1024;
    /// <summary>
    /// Web defaults give camelCase, case-insensitive property names; the converter reads the
    /// outcome enum as a string.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() }
    };
    /// <summary>
    /// A 3xx is not followed, so it counts as unsuccessful and becomes service_unavailable; a
    /// supplied handler replaces these settings.
    /// </summary>
    private readonly HttpClient _http = new(handler ?? new SocketsHttpHandler
        { AllowAutoRedirect = false, UseCookies = false, Credentials = null })
        { Timeout = TimeSpan.FromSeconds(90) };

    public async Task<ResponderGeneratorCapability> GetCapabilityAsync(CancellationToken token)
    {
        // Without a signed-in subject there is no capability; the subject is carried only in the
        // available result.
        if (account.Profile?.Subject is not { } subject)
            return new(false, "Sign in to IxberexAI to use AI responders.");
        return await AccessAsync(subject, token).ConfigureAwait(false) is null
            ? new(false, "Authorize AI responses for your signed-in IxberexAI account.")
            : new(true, "AI responses are available for your IxberexAI account.", subject);
    }

    public async Task<ResponderGenerationResult> GenerateAsync(ResponderGenerationRequest request, CancellationToken token)
    {
        var subject = account.Profile?.Subject;
        // A null ExpectedOwnerSubject passes; a named owner must equal the current subject.
        if (subject is null || request.ExpectedOwnerSubject is { } owner && owner != subject)
            throw new ResponderException("owner_changed", "The IxberexAI account changed. Enable AI message processing again before generating replies.");
        var access = await AccessAsync(subject, token).ConfigureAwait(false)
            ?? throw new ResponderException("ai_unavailable", "Authorize AI responses for your signed-in IxberexAI account.");
        // The linked token fires on caller cancellation, on revocation of this access, or after
        // the client's 90 s timeout.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, access.Revoked);
        linked.CancelAfter(_http.Timeout);
        try
        {
            using var message = new HttpRequestMessage(HttpMethod.Post, Endpoint)
            {
                Content = JsonContent.Create(request, options: Json)
            };
            message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", access.Token);
            // Reading only headers first lets the status and Content-Length checks run before any
            // body bytes are pulled.
            using var response = await _http.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, linked.Token).ConfigureAwait(false);
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                throw new ResponderException("ai_unavailable", "AI access needs attention. Authorize AI responses again.");
            if (response.StatusCode == HttpStatusCode.TooManyRequests)
                throw new ResponderException("rate_limited", "AI usage is temporarily limited. Pending replies are preserved.");
            // A missing Content-Length passes here and is bounded by the read loop below.
            if (!response.IsSuccessStatusCode || response.Content.Headers.ContentLength is > MaximumBytes)
                throw new ResponderException("service_unavailable", "The AI service could not complete this request.");
            await using var stream = await response.Content.ReadAsStreamAsync(linked.Token).ConfigureAwait(false);
            using var body = new MemoryStream();
            var buffer = new byte[8192];
            int read;
            while ((read = await stream.ReadAsync(buffer, linked.Token).ConfigureAwait(false)) > 0)
            {
                // For example, 520000 bytes already held plus an 8192-byte read gives 528192, over
                // 524288, so it is refused before writing.
                if (body.Length + read > MaximumBytes)
                    throw new ResponderException("service_unavailable", "The AI response was too large.");
                body.Write(buffer, 0, read);
            }
            // A reply for another job, or one that arrives after the account changed, is discarded.
            var reply = JsonSerializer.Deserialize<Reply>(body.ToArray(), Json);
            // The subject is read again because the account may have changed during the round
            // trip.
            if (reply is null || reply.JobId != request.JobId || account.Profile?.Subject != subject)
                throw new ResponderException("invalid_response", "AI returned an unsupported result.");
            return new ResponderGenerationResult(reply.Outcome, reply.Draft ?? "", reply.Explanation ?? "", reply.Sources ?? []);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Only the caller's own cancellation escapes as cancellation; revocation or timeout
            // falls to the last catch.
            throw;
        }
        catch (ResponderException)
        {
            throw;
        }
        catch
        {
            // Network faults, JSON errors and linked-token cancellation all end here.
            throw new ResponderException("service_unavailable", "AI could not finish this response. Pending replies are preserved.");
        }
    }

    /// <summary>Usable access only: same subject, unexpired and unrevoked.</summary>
    private async Task<MailResponderAccess?> AccessAsync(string subject, CancellationToken token)
    {
        // The subject check is repeated after the await because the profile can change while
        // access is fetched.
        var access = await authorization.GetAccessAsync(subject, token).ConfigureAwait(false);
        return access is not null && access.Subject == subject && access.ExpiresAt > DateTimeOffset.UtcNow
            && !access.Revoked.IsCancellationRequested && account.Profile?.Subject == subject
            ? access
            : null;
    }

    private sealed record Reply(Guid JobId, ResponderGenerationOutcome Outcome, string? Draft, string? Explanation, string[]? Sources);

    /// <summary>
    /// HttpClient built over a handler disposes that handler too, including one passed in.
    /// </summary>
    public void Dispose() => _http.Dispose();
}
