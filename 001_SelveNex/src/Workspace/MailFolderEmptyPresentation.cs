/*
 * Builds the heading, description, action label and flags shown when a mail folder's message list
 * is empty. Removed describes the folder after messages were removed locally: it first composes a
 * synchronization sentence, then branches on whether the folder's download was complete. Describe
 * checks its cases in a fixed priority: loading, no mailbox, verified empty, offline, a reported
 * issue, and finally not listed yet. ManageMailbox is true only when the action concerns the
 * mailbox itself, such as adding or reconnecting it.
 */
using System;

namespace SelveNex.Workspace;
internal sealed record MailFolderEmptyPresentation(string Heading, string Description, string Action, bool ManageMailbox, bool ShowRecoveryActions = true)
{
    internal static MailFolderEmptyPresentation Removed(int count, bool complete, bool needsAttention, bool synchronized, string? notice = null, string? newerCheckIssue = null) {
        string synchronization = needsAttention ? "Mailbox synchronization needs attention. The saved change is preserved."
            : synchronized ? "The mailbox change is synchronized." : "The change is saved on this PC. Mailbox synchronization continues in the background.";
        // A non-blank notice replaces the chosen sentence outright, even the needs-attention
        // wording. A newer-check issue is then appended on its own line.
        if (!string.IsNullOrWhiteSpace(notice)) {
            synchronization = "The change is saved on this PC. " + notice;
        }
        if (!string.IsNullOrWhiteSpace(newerCheckIssue)) {
            synchronization = synchronization + "\nFolder check: " + newerCheckIssue;
        }
        if (!complete) {
            return new("Saved messages removed", $"{count:N0} saved messages were removed. This folder's download is incomplete; messages not saved on this PC were not included. {synchronization}", "Check folder", false);
        }
        // For a complete download, the action label and recovery actions appear only when a newer
        // check reported an issue. Otherwise the action is empty and ShowRecoveryActions is false.
        bool checkAgain = !string.IsNullOrWhiteSpace(newerCheckIssue);
        return new("Messages removed locally", synchronization, checkAgain ? "Check folder" : "", false, checkAgain);
    }
    internal static MailFolderEmptyPresentation Describe(bool hasMailbox, bool connected, bool loading, int? expected, bool headersComplete, DateTimeOffset? verifiedAt, string? issue) {
        // Loading is tested first, so it wins even when there is no mailbox. A verified empty
        // folder is reported before the offline case, so an offline mailbox still shows it and
        // offers Reconnect mailbox.
        if (loading) {
            string message = expected is int count ? $"The mailbox reports {count:N0} messages. Preparing the local list…"
                : "Reading the saved list and checking which messages are available.";
            return new(hasMailbox ? "Checking this folder…" : "Opening your mailbox…", message, "Check folder", false);
        }
        if (!hasMailbox) {
            return new("Welcome to your mail", "Add a mailbox to see its folders and save complete messages and attachments on this PC.",
                "Add a mailbox", true);
        }
        // An empty-string issue fails this test and also fails the issue check below, so it ends
        // in the final case.
        if (headersComplete && expected == 0 && issue is null) {
            string detail = verifiedAt is DateTimeOffset checkedAt
                ? $"The mailbox reported an empty folder when checked {checkedAt.ToLocalTime():g}."
                : "The last completed folder check reported no messages.";
            return new("No messages at last check", detail,
                connected ? "Check folder again" : "Reconnect mailbox", !connected);
        }
        if (!connected) {
            return new("This folder is not available offline yet", "Its complete message list has not been saved on this PC. Reconnect, then Get Mail to download the folder.",
                "Reconnect mailbox", true);
        }
        if (!string.IsNullOrEmpty(issue)) {
            return new("This folder needs another check", issue + " Download coverage shows the state of every folder.", "Retry folder", false);
        }
        // With expected 1500, the text reads "reports 1,500 messages" under a culture that uses a
        // comma group separator.
        string detailMessage = expected is int reportedCount
            ? $"The mailbox reports {reportedCount:N0} messages. Check this folder to prepare its local list; Get Mail saves the complete messages and attachments."
            : "This folder has not been fully checked. An empty local list does not mean the mailbox folder is empty.";
        return new("Messages are not listed locally yet", detailMessage, "Check folder", false);
    }
}
