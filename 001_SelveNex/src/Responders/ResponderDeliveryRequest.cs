/*
 * Carries one reply to be delivered: the job, conversation, mailbox and connection ids, the
 * recipient, subject and body, and the threading headers.
 */
namespace SelveNex.Responders;

using System.Text.Json.Serialization;

/// <summary>
/// The two optional trailing members are left out of serialized JSON when null.
/// </summary>
internal sealed record ResponderDeliveryRequest(
    Guid JobId,
    Guid ConversationId,
    Guid MailboxId,
    Guid ConnectionId,
    string Recipient,
    string Subject,
    string Body,
    string InReplyTo,
    string[] References,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] ResponderMailboxScope[]? ContextMailboxes = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] ResponderSourceIdentity? Source = null);
