/*
 * Record pairing a mailbox identifier with a connection identifier; equality compares both.
 */
namespace SelveNex.Responders;

internal sealed record ResponderMailboxScope(Guid MailboxId, Guid ConnectionId);
