/*
 * Describes archive capture records and the API contract around them: a binding for a mailbox with
 * a generation and source namespace, a registration built from a provider mailbox, per-binding
 * consent with a version, and an exception carrying an error code and retry flag.
 * `ArchiveMailboxRegistration.From` turns a provider mailbox into the values sent to
 * `EnrollAsync`, and `Matches` recognises a binding that corresponds to that registration. The
 * interface takes a subject string on every call.
 */
namespace SelveNex.ArchiveUpload;

internal sealed record ArchiveCaptureBinding(
    string AccountId,
    string BindingId,
    int Generation,
    string MailboxAddress,
    string Region,
    string SourceNamespace,
    string Provider = "workmail",
    string? ClientMailboxId = null,
    string? ClientConnectionId = null);

internal sealed record ArchiveMailboxRegistration(
    string ClientMailboxId,
    string ClientConnectionId,
    string MailboxAddress,
    string Provider,
    string Region)
{
    /// <summary>
    /// Gmail takes precedence; otherwise the custom protocol picks imap, pop3 or ews, and a missing
    /// custom connection gives a null protocol, which falls to "workmail". Region becomes "custom"
    /// whenever a custom connection exists.
    /// </summary>
    internal static ArchiveMailboxRegistration From(SelveNex.Providers.ProviderMailbox mailbox)
        => new(
            mailbox.Id.ToString("N"),
            mailbox.ConnectionId.ToString("N"),
            mailbox.Address,
            mailbox.IsGmail ? "gmail" : mailbox.CustomConnection?.Protocol switch
            {
                SelveNex.Providers.CustomMailProtocol.Imap => "imap",
                SelveNex.Providers.CustomMailProtocol.Pop3 => "pop3",
                SelveNex.Providers.CustomMailProtocol.Exchange => "ews",
                _ => "workmail"
            },
            mailbox.CustomConnection is null ? mailbox.Region : "custom");

    internal bool Matches(ArchiveCaptureBinding binding)
        => binding.SourceNamespace == "client-retained-v1"
            && binding.ClientMailboxId == ClientMailboxId
            && binding.ClientConnectionId == ClientConnectionId
            && binding.Provider == Provider
            && binding.Region == Region
            && binding.MailboxAddress.Equals(MailboxAddress, StringComparison.OrdinalIgnoreCase);
}

internal sealed record ArchiveCaptureBindings(
    IReadOnlyList<ArchiveCaptureBinding> Items,
    bool DatabaseStorageAvailable);

internal sealed record ArchiveCaptureConsent(
    ArchiveCaptureBinding Binding,
    int Version,
    bool Enabled,
    bool Eligible,
    bool DatabaseStorageAvailable);

/// <summary>
/// The message is always the same generic text, so callers must tell failures apart by Code and
/// Retryable, which defaults to false.
/// </summary>
internal sealed class DatabaseArchiveException(string code, bool retryable = false)
    : Exception("Database archive request could not finish.")
{
    internal string Code { get; } = code; internal bool Retryable { get; } = retryable;
}

internal interface IArchiveCaptureApi : IArchiveIngestionAuthorizationProvider
{
    Task<ArchiveCaptureBindings> BindingsAsync(string subject, CancellationToken token);
    Task<ArchiveCaptureConsent> ConsentAsync(
        string subject, ArchiveCaptureBinding binding, CancellationToken token);
    Task<ArchiveCaptureConsent> SetConsentAsync(
        string subject, ArchiveCaptureBinding binding,
        int expectedVersion, bool enabled, CancellationToken token);
    /// <summary>
    /// Implementations that don't override this return an already-faulted task, so the
    /// "enrollment_unavailable" exception surfaces when awaited rather than when called.
    /// </summary>
    Task<ArchiveCaptureBinding> EnrollAsync(
        string subject,
        ArchiveMailboxRegistration registration,
        CancellationToken token)
        => Task.FromException<ArchiveCaptureBinding>(new DatabaseArchiveException("enrollment_unavailable"));
}
