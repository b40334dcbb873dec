/*
 * Immutable header record; References and Recipients hold several values, and Automated and
 * MailingList are plain flags.
 */
namespace SelveNex.LocalStore;

internal sealed record MailThreadHeaders(
	string MessageId,
	string InReplyTo,
	string[] References,
	string SenderAddress,
	string[] Recipients,
	string ReturnPath,
	bool Automated,
	bool MailingList);
