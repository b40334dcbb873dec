/*
 * Declares the mailbox index phases and the three results a startup flag commit can report.
 */
using System.Threading.Channels;

namespace SelveNex.Providers;

enum MailboxIndexPhase {
	Preparing,
	Backfill,
	CatchingUp,
	UpToDate,
	Off,
	Changing,
	Unavailable
}

enum StartupFlagCommitResult {
	Rejected,
	Retry,
	Applied
}
