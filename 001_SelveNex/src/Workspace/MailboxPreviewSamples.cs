/*
 * Supplies fixed demonstration folders and messages for a mailbox preview. Nothing is read from
 * disk or the network. Each call builds a new list from a collection expression. CreateFolders
 * returns folder entries in display order with one heading entry splitting two groups.
 * CreateMessages returns message items whose full bodies come from the private raw string
 * constants, while their shorter preview lines are written inline beside them.
 */
namespace SelveNex.Workspace;

internal static class MailboxPreviewSamples
{
    /// <summary>
    /// In these raw string literals, the indentation of the closing quotes is removed from every
    /// line, and the newlines right after the opening quotes and right before the closing quotes
    /// are excluded. The body therefore starts at column zero, and its blank lines remain as
    /// paragraph breaks.
    /// </summary>
    private const string PropertyBody = """
        Hi Jonas,

        The contractor confirmed that the inspection can move to Friday at 10:30 AM.

        I attached the revised scope with the bathroom measurements and the updated vanity notes. Carlos will confirm access with the building tomorrow.

        Lena
        """;

    private const string InvoiceBody = """
        Hello,

        Invoice INV-2026-18 has passed review and is scheduled for payment. No further action is required.

        Accounts Payable
        """;

    /// <summary>
    /// A body with a single paragraph still spans several source lines, but its content is one line
    /// with no leading or trailing newline.
    /// </summary>
    private const string WorkflowBody = """
        The validation workflow completed successfully. All checks passed and the coverage report is attached for review.
        """;

    private const string OpportunityBody = """
        Hello Jonas,

        Your experience building thoughtful, high-performance software stood out. I would enjoy introducing the team and learning what you want to build next.
        """;

    private const string PipelineBody = """
        The daily prediction pipeline completed at 6:00 AM. All expected market sections were published and the integrity checks are green.
        """;

    private const string ConsultingBody = """
        Please confirm the consulting period and approved number of billable days so we can prepare the final statement of work.
        """;

    private const string IdentityBody = """
        The complete SelveNex v1.2 visual identity is ready. The package includes the corrected full-envelope window mark, exact-size light and dark command families, file types, theme tokens, and implementation previews.
        """;

    private const string BuildBody = """
        The Windows preview build completed successfully. The Mail shell and the shared editor library are healthy.
        """;

    private const string ReadingBody = """
        I love the calmer reading pane. There is enough structure to move quickly, but nothing competes with the message. It feels authored rather than assembled.
        """;

    private const string CalendarBody = """
        Design review is scheduled for Thursday at 2:00 PM. We will review the composer, message density, layouts, and dark theme.
        """;

    private const string PhotographyBody = """
        We prepared a refined selection of twelve images for the launch story. The contact sheet is attached.
        """;

    private const string CoverageBody = """
        Search coverage is 99.97 percent. The current index completed five minutes ago and all folders are synchronized.
        """;

    /// <summary>
    /// Each entry is positional: a display label, a string key, a number and a flag. Only the
    /// "SMART FOLDERS" entry sets the flag and has an empty key, so it acts as a group heading
    /// between the first ten entries and the last four. Because the list is rebuilt on every call,
    /// callers may hold or replace the result without affecting later calls.
    /// </summary>
    public static IReadOnlyList<MailFolderItem> CreateFolders() =>
    [
        new("Unified inbox", "UnifiedInbox", 24, false), new("Inbox", "Inbox", 12, false), new("Starred", "Starred", 0, false),
        new("Snoozed", "Snooze", 0, false), new("Drafts", "Drafts", 3, false), new("Sent", "Sent", 0, false),
        new("Scheduled", "Scheduled", 0, false), new("Archive", "Archive", 0, false), new("Junk", "Junk", 2, false),
        new("Deleted", "Trash", 0, false),
        new("SMART FOLDERS", "", 0, true),
        new("Needs attention", "Notifications", 4, false), new("With attachments", "Attachment", 0, false), new("From people", "People", 0, false),
        new("All mail", "AllMail", 0, false)
    ];

    /// <summary>
    /// Each of the twelve messages passes, by position, a sender name, an address, a subject, a
    /// preview line, a time label, a size label, a category and its body constant, followed by
    /// named flags. Time and size are display text only, never parsed. The four entries that set
    /// HasAttachment each also supply an attachment name. The first entry passes that name
    /// positionally after named flags, which C# accepts only because those named arguments sit in
    /// their declared positions.
    /// </summary>
    public static IReadOnlyList<MailMessageItem> CreateMessages() =>
    [
        new("Lena Marsh", "lena@northstar.example", "Property inspection — revised schedule", "The contractor confirmed Friday at 10:30 AM. I attached the updated scope.", "9:42 AM", "1.8 MB", "Project", PropertyBody, IsUnread: true, IsImportant: true, HasAttachment: true, "Bathroom-scope-revised.pdf"),
        new("AP Team", "accounts@ixberex.example", "Invoice INV-2026-18 approved", "The invoice has been approved and is scheduled for payment under NET 30 terms.", "8:15 AM", "84 KB", "Finance", InvoiceBody, IsUnread: true),
        new("GitHub", "notifications@github.example", "[SelveNex] Search coverage workflow", "The validation workflow completed successfully for commit f18ef7.", "Yesterday", "52 KB", "Development", WorkflowBody, HasAttachment: true, AttachmentName: "coverage-summary.txt"),
        new("LinkedIn", "messages@linkedin.example", "Senior AI Engineering opportunity", "Your background in low-latency systems and applied AI stood out to our team.", "Yesterday", "118 KB", "People", OpportunityBody, IsUnread: true),
        new("Signalworks", "signals@signalworks.example", "Daily prediction pipeline completed", "All ticker forecasts completed successfully. No stale return data was detected.", "Mon", "96 KB", "Systems", PipelineBody),
        new("Harbor Consulting", "consulting@harbor.example", "Consulting period confirmation", "Please confirm the consulting period and the approved number of billable days.", "Sun", "41 KB", "Work", ConsultingBody, IsImportant: true),
        new("Ixberex Design", "studio@ixberex.example", "Mail identity v1.2 is ready", "The command family, titlebar marks, file types, and theme references are complete.", "Sat", "7.2 MB", "Design", IdentityBody, HasAttachment: true, AttachmentName: "SelveNex-VisualIdentity-v1.2.zip"),
        new("Build Service", "builds@ixberex.example", "Windows preview build succeeded", "All shell and shared editor tests passed on the preview build.", "Fri", "29 KB", "Development", BuildBody),
        new("Maya Chen", "maya@atelier.example", "Thoughts on a calmer reading pane", "The new spacing keeps the message itself in focus while the controls stay close.", "Fri", "63 KB", "Design", ReadingBody, IsUnread: true),
        new("Calendar", "calendar@ixberex.example", "Design review · Thursday at 2:00 PM", "Composer, message list density, and dark theme polish are on the agenda.", "Thu", "36 KB", "Meeting", CalendarBody),
        new("Northstar Studio", "hello@northstar.example", "Final photography selections", "We prepared a refined set of twelve images for the launch story.", "Thu", "12.4 MB", "Creative", PhotographyBody, HasAttachment: true, AttachmentName: "contact-sheet.pdf"),
        new("Ixberex Coverage", "coverage@ixberex.example", "Search index is fully current", "Coverage is 99.97 percent and the last index update completed five minutes ago.", "Wed", "22 KB", "Systems", CoverageBody)
    ];
}
