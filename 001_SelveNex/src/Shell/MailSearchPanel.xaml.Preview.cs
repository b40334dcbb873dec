/*
 * Shows the selected search result in the preview card. Selecting a row cancels the previous load,
 * fills the card from the hit's fields, then reads the message on the thread pool with a 30-second
 * limit. The read's result is kept only if that load is still current. HTML goes to a reader
 * control, created on first use; the text version stays until the reader signals ready, or
 * replaces it if the reader reports failure. Text is also used whenever the panel isn't loaded
 * into a window.
 */
using System.Windows;
using System.Windows.Controls;
using SelveNex.Intelligence;
using SelveNex.Providers;
using SelveNex.Reading;
using Hit = SelveNex.Intelligence.RetainedSearchHit;

namespace SelveNex.Shell;

public partial class MailSearchPanel
{
    /// <summary>
    /// Token source of the preview load in flight; a load compares it by reference to know it is
    /// still current.
    /// </summary>
    private CancellationTokenSource? _body;
    private RetainedSearchPreview? _previewContent;
    private IMailHtmlReader? _previewReader;

    /// <summary>
    /// With no reader supplied, one is created the first time HTML needs showing.
    /// </summary>
    private void InitializePreview(IMailHtmlReader? reader)
    {
        if (reader is not null) AttachPreviewReader(reader);
        Loaded += PreviewLoaded; Unloaded += PreviewUnloaded;
    }
    private IMailHtmlReader AttachPreviewReader(IMailHtmlReader reader)
    {
        PreviewHtmlHost.Children.Add(reader.Surface);
        reader.Ready += PreviewHtmlReady; reader.Unavailable += PreviewHtmlUnavailable;
        _previewReader = reader; return reader;
    }
    /// <summary>
    /// Called by the splitter observer registered in the constructor while the divider is dragged,
    /// holding the preview layout until the drag ends.
    /// </summary>
    internal void SetPreviewResizing(bool active)
    {
        if (active) SearchPreviewResizeHost.HoldLayout();
        else SearchPreviewResizeHost.ReleaseLayout();
    }
    /// <summary>
    /// Sheds card parts as the card shrinks. At height 200 the evidence frame is hidden (below 240)
    /// but details, sender and meta stay and the subject keeps its 52 limit; below 190 sender and
    /// meta go and the subject drops to 27; below 105 details go too.
    /// </summary>
    private void PreviewCard_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (!e.HeightChanged) return;
        PreviewDetails.Visibility = e.NewSize.Height < 105
            ? Visibility.Collapsed : Visibility.Visible;
        PreviewEvidenceFrame.Visibility = e.NewSize.Height < 240
            ? Visibility.Collapsed : Visibility.Visible;
        PreviewSender.Visibility = PreviewMeta.Visibility = e.NewSize.Height < 190
            ? Visibility.Collapsed : Visibility.Visible;
        PreviewSubject.MaxHeight = e.NewSize.Height < 190 ? 27 : 52;
    }
    private void ResetPreview()
    {
        _body?.Cancel();
        _previewContent = null; ClearFormattedPreview();
        PreviewSubject.Text = "Select a conversation"; PreviewSender.Text = PreviewMeta.Text = "";
        PreviewEvidence.Text = "Double-click a result or press Enter to open the message.";
        Preview.Text = "Your matching message appears here."; OpenMessageButton.IsEnabled = false;
    }
    private async void Result_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes caused by a result swap are ignored; PresentLiveView and
        // ApplySortAsync restore the selection themselves.
        if (_disposed || _publishingSort) return;
        // ApplySortAsync compares this counter to detect a user selection made while it was
        // sorting.
        _selectionGeneration++;
        if (Results.SelectedItem is not Hit hit || SearchMailbox.SelectedItem is not ProviderMailbox box)
        { ResetPreview(); return; }
        _body?.Cancel();
        _previewContent = null; ClearFormattedPreview();
        // The timeout cancels a stuck read; the using disposes the source when the method ends,
        // after the finally has released _body.
        using var pending = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        _body = pending;
        PreviewSubject.Text = hit.Subject; PreviewSender.Text = hit.Sender;
        PreviewMeta.Text = hit.Received + " · " + hit.FolderDisplay;
        PreviewEvidence.Text = "Matched: " + hit.Evidence;
        OpenMessageButton.IsEnabled = true;
        // Hits without a header source, or from a removed mailbox, are read from the saved copy.
        Preview.Text = hit.Source is null || _removedMailboxes.Contains(box.Id)
            ? "Reading saved message…" : "Opening message preview…";
        try
        {
            var content = await Task.Run(() => _search.ReadPreviewAsync(
                box.Id, hit, pending.Token), pending.Token);
            pending.Token.ThrowIfCancellationRequested();
            // A newer selection or reset replaced _body during the read, so this content is stale.
            if (_disposed || !ReferenceEquals(_body, pending)) return;
            _previewContent = content;
            await PresentPreviewAsync();
        }
        catch (OperationCanceledException)
        {
            // Reached on timeout or cancellation; the message shows only if no newer load started
            // and the same hit is still selected, so switching rows stays silent.
            if (!_disposed && ReferenceEquals(_body, pending) && ReferenceEquals(Results.SelectedItem, hit))
                Preview.Text = "The message preview could not finish. Select the result again or choose Open message.";
        }
        catch
        {
            if (!_disposed && !pending.IsCancellationRequested && ReferenceEquals(_body, pending))
                Preview.Text = hit.Source is null
                    ? "The message was found, but its saved body could not be read."
                    : "The saved header matched. Get Mail may still be downloading the original. Choose Open message to try again.";
        }
        finally { if (ReferenceEquals(_body, pending)) _body = null; }
    }
    private async void PreviewLoaded(object sender, RoutedEventArgs e) =>
        await PresentPreviewAsync();
    private void PreviewUnloaded(object sender, RoutedEventArgs e)
    {
        ClearFormattedPreview();
        // Keeps the plain text visible while the panel is unloaded; PreviewLoaded tries the
        // formatted view again.
        if (_previewContent is { } content) Preview.Text = content.Text;
    }
    private async Task PresentPreviewAsync()
    {
        if (_disposed || _previewContent is not { } content ||
            Results.SelectedItem is not Hit hit ||
            SearchMailbox.SelectedItem is not ProviderMailbox box) return;
        var document = content.Html;
        // Without HTML, or when the panel isn't connected to a presentation source, the text
        // version is shown.
        if (document is null || !IsLoaded || PresentationSource.FromVisual(this) is null)
        {
            Preview.Text = content.Text;
            return;
        }
        // A visible host means formatted display is already shown or starting, so a repeated
        // Loaded event doesn't begin a second one.
        if (PreviewHtmlHost.Visibility == Visibility.Visible) return;
        Preview.Text = "Opening formatted preview…";
        var reader = _previewReader ?? AttachPreviewReader(new MailHtmlReader());
        PreviewHtmlHost.Visibility = Visibility.Visible;
        try { await reader.ShowAsync(document, MessageColors.BeginDisplay(
            PreviewColorKey(box, hit), reader)); }
        catch
        {
            // A failure after the user moved on would clear the newer preview, so only
            // still-current content falls back to text.
            if (ReferenceEquals(_previewContent, content))
                PreviewHtmlUnavailable(reader,
                    "The formatted preview is unavailable. Showing the text version.");
        }
    }
    private void PreviewHtmlReady(object? sender, EventArgs e)
    {
        // Ready events for content that's been cleared or replaced are ignored.
        if (_disposed || PreviewHtmlHost.Visibility != Visibility.Visible ||
            _previewContent?.Html is not { } document) return;
        MessageColors.DisplayReady();
        Preview.Visibility = Visibility.Collapsed;
        // The notice tells the user external images load only when the message is opened.
        if (document.RemoteImages.Count > 0)
        {
            PreviewNotice.Text = "Open the message to load external images.";
            PreviewNotice.Visibility = Visibility.Visible;
        }
    }
    private void PreviewHtmlUnavailable(object? sender, string reason)
    {
        if (_disposed || PreviewHtmlHost.Visibility != Visibility.Visible ||
            _previewContent is not { } content) return;
        ClearFormattedPreview();
        Preview.Text = content.Text;
        PreviewNotice.Text = reason;
        PreviewNotice.Visibility = Visibility.Visible;
    }
    private void ClearFormattedPreview()
    {
        MessageColors.ClearDisplay();
        PreviewHtmlHost.Visibility = Visibility.Collapsed;
        _previewReader?.Clear();
        Preview.Visibility = Visibility.Visible;
        PreviewNotice.Visibility = Visibility.Collapsed;
    }
    /// <summary>
    /// Builds the color key for a message. Header hits pass the mailbox id, the hit's connection
    /// and a source id from folder, epoch and uid to HeaderIdentity; saved originals in this
    /// mailbox's namespace pass the mailbox's connection and their stored source id. Both are
    /// hex-encoded. Anything else falls back to "saved/" plus the mailbox and hit ids as 32 hex
    /// digits.
    /// </summary>
    internal static string PreviewColorKey(ProviderMailbox mailbox, Hit hit) => hit.Source is
        { ConnectionId: var connection, Folder: var folder, Epoch: var epoch, Uid: var uid }
            ? Convert.ToHexString(WorkMailEndpoint.HeaderIdentity(
                mailbox.Id, connection, WorkMailEndpoint.SourceId(folder, epoch, uid)))
        : hit.OriginalSource is { SourceNamespace: var space, SourceId: var sourceId } &&
            space == WorkMailEndpoint.SourceNamespace(mailbox)
                ? Convert.ToHexString(WorkMailEndpoint.HeaderIdentity(
                    mailbox.Id, mailbox.ConnectionId, sourceId))
        : "saved/" + mailbox.Id.ToString("N") + "/" + hit.Id.ToString("N");

    private void DisposePreview()
    {
        _body?.Cancel();
        _previewContent = null;
        Loaded -= PreviewLoaded; Unloaded -= PreviewUnloaded;
        if (_previewReader is not { } view) return;
        // Handlers are removed before the reader is disposed so no late Ready or Unavailable event
        // reaches the panel.
        view.Ready -= PreviewHtmlReady; view.Unavailable -= PreviewHtmlUnavailable;
        view.Dispose(); PreviewHtmlHost.Children.Clear(); _previewReader = null;
    }
}
