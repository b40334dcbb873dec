/*
 * Declares immutable positional records for folder download status, mail draft details, follow-up
 * jobs and mailbox presentation preferences; only the draft record changes how it is serialized.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace SelveNex.Providers;

internal sealed record CatalogFolderDownloadStatus(string Stamp, uint Epoch, DateTimeOffset? MembershipCheckedAt, string StopCode, DateTimeOffset? StoppedAt, IReadOnlyDictionary<uint, string> Failures);

internal sealed record MailDraftInfo(string Id, long Revision, string Subject, string Fingerprint, string State, string MessageId, DateTimeOffset UpdatedAt, string? Receipt = null, string? Notice = null, bool IsAutomaticReply = false, ProviderHeader? AutomaticSource = null)
{
    /// <summary>
    /// The positional property is redeclared so this attribute can be attached; System.Text.Json
    /// then omits AutomaticSource when it is null instead of writing a null value.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ProviderHeader? AutomaticSource { get; init; } = AutomaticSource;
}
internal sealed record FollowUpJob(Guid Intent, ProviderHeader Header, bool Desired, bool Prior, DateTimeOffset? DispatchedAt = null);
internal sealed record MailboxPresentationPreferences(long Revision, Guid[] MailboxOrder, Guid? MainMailboxId);
