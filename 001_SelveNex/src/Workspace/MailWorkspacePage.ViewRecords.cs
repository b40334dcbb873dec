/*
 * Shows a loading notice in the HTML reader and declares private immutable records that group
 * message, reader header, mailbox view and remembered scroll and selection values.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using SelveNex.Providers;

namespace SelveNex.Workspace;

public partial class MailWorkspacePage : UserControl
{
    private void ShowImageLoadingNotice()
    {
        // Tell the reader why the pane is blank instead of it looking broken.
        HtmlReaderNotice.Text = "Loading images…";
        // The chained assignment makes the notice Visible, then gives that same value to the image
        // actions.
        HtmlImageActions.Visibility = HtmlReaderNotice.Visibility = Visibility.Visible;
    }

    private sealed record MessageContext(MailMessageItem Row, IRealMailboxWorkspace Source, Guid? Mailbox, string Folder, MailMessageWindowSession Session);

    private sealed record ReaderDetails(string Subject,
        string Sender,
        string Initials,
        string HeaderAddressLine,
        string Received,
        string ReceivedDetail,
        string Body,
        bool HasAttachment,
        string AttachmentName);

    /// <summary>
    /// As a positional record, two contexts are equal only when all five values match.
    /// </summary>
    private sealed record MailboxViewContext(Guid Mailbox, string Folder, MailFolderSort Sort, bool Paginated, bool UnreadOnly);

    /// <summary>
    /// TopPosition is nullable, unlike the other scroll values.
    /// </summary>
    private sealed record MailboxViewMemory(string Selected,
        string TopRow,
        double TopY,
        double Offset,
        double? TopPosition,
        bool FollowNewest,
        string PositionedNewest,
        long Used,
        string RangeFirst,
        int RangeCount);
}
