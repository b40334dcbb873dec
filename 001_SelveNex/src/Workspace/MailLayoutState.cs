/*
 * Records that hold the mail workspace layout: reading pane placement, folder pane mode, message
 * density, column widths and mail behaviour flags. The layout record derives pixel sizes for the
 * folder pane and message rows, and offers three preset layouts.
 */
namespace SelveNex.Workspace;

public sealed record MailColumnWidths(
    double Unread,
    double Flag,
    double Attachment,
    double Sender,
    double Subject,
    double Received,
    double Size,
    double Category,
    double SenderAddress = 220, double To = 240, double Cc = 240,
    double Sent = 190, double Mailbox = 140, double Folder = 200,
    double ReadStatus = 90)
{
    /// <summary>
    /// JsonIgnore keeps this out of serialized output; a single non-finite width or one outside
    /// 20–8192 (for example 10) makes the whole set invalid.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsValid => new[] { Unread, Flag, Attachment, Sender, Subject, Received, Size, Category,
        SenderAddress, To, Cc, Sent, Mailbox, Folder, ReadStatus }
        .All(v => double.IsFinite(v) && v is >= 20 and <= 8192);
}

public sealed record MailLayoutState(
    ReadingPanePlacement ReadingPane,
    FolderPaneMode FolderPane,
    MessageDensity Density,
    MessageSeparatorMode Separators = MessageSeparatorMode.Subtle,
    bool PaginateMessages = false,
    bool AutoFitColumns = true,
    MailColumnWidths? NormalColumns = null,
    MailColumnWidths? MaximizedColumns = null,
    bool LoadExternalImagesAutomatically = true,
    bool GetMailAtStartup = true,
    MailMessageColumnLayout? MessageColumns = null,
    bool ShowAllMailboxes = false,
    double ExpandedFolderWidth = 240,
    bool PreloadExternalImages = false,
    bool KeepRunningInTray = false,
    int WheelPixelsPerNotch = 84)
{
    /// <summary>
    /// An expanded width of 1000 clamps to 600 and NaN falls back to 240; compact is fixed at 68,
    /// and any other mode gives 0.
    /// </summary>
    public double FolderWidth => FolderPane == FolderPaneMode.Expanded
        ? (double.IsFinite(ExpandedFolderWidth) ? Math.Clamp(ExpandedFolderWidth, 180, 600) : 240)
        : FolderPane == FolderPaneMode.Compact ? 68 : 0;

    public double MessageRowHeight => Density == MessageDensity.Compact ? 32 : 48;
    /// <summary>
    /// The presets take every default after density and all keep the folder pane expanded.
    /// </summary>
    public static MailLayoutState ClassicBottom { get; } = new(ReadingPanePlacement.Bottom, FolderPaneMode.Expanded, MessageDensity.Compact);
    public static MailLayoutState FocusedRight { get; } = new(ReadingPanePlacement.Right, FolderPaneMode.Expanded, MessageDensity.Comfortable);
    public static MailLayoutState ListOnly { get; } = new(ReadingPanePlacement.Hidden, FolderPaneMode.Expanded, MessageDensity.Compact);
}
