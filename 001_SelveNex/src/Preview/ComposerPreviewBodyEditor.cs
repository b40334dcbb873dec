/*
 * Keeps an email body in two editable forms, a rich-text document and its HTML source, and
 * converts between them only on demand. Two flags record which side was edited last. HtmlSource,
 * VisualText, SetMode and PrepareHtmlProjectionAsync regenerate the stale side when asked.
 * Programmatic loads set _suppressChanges so the TextChanged handlers do not treat them as user
 * edits. Every edit clears the stored find position and raises ContentChanged.
 */
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Ixberex.Editor.Email.Composer;
using Ixberex.Editor.Rendering;

namespace SelveNex.Preview;

/// <summary>
/// Native two-view body editor for the standalone composer preview.
/// The rich-text form keeps the existing email-native visual editor;
/// the HTML form is an editable source projection derived from that document.
/// </summary>
public sealed partial class ComposerPreviewBodyEditor : UserControl
{
    /// <summary>
    /// Matches any run between angle brackets. The 100 ms timeout makes very costly input throw
    /// RegexMatchTimeoutException instead of running on, and only CreatePlainTextProjection uses
    /// it.
    /// </summary>
    static readonly Regex TagPattern = new("<[^>]+>", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
    /// <summary>
    /// Set around programmatic writes to either editor so their TextChanged events do not clear
    /// projection state or raise ContentChanged.
    /// </summary>
    bool _suppressChanges;
    /// <summary>
    /// True when the visual document was edited last, so HtmlEditor.Text is stale and HTML must be
    /// serialized from the document.
    /// </summary>
    bool _visualOwnsHtml;
    /// <summary>
    /// The reverse case: the HTML text was edited last and the visual document must be reparsed
    /// from it before it is read.
    /// </summary>
    bool _htmlNeedsVisualProjection;
    /// <summary>
    /// Caches that ResetProjections clears, so they are recomputed after any edit.
    /// </summary>
    string? _generatedHtml;
    string? _visualText;
    /// <summary>
    /// Find cursor for the visual editor: the last query and the paragraph and character offset
    /// where the next search starts.
    /// </summary>
    string _visualFindQuery = string.Empty;
    EmailComposerBodyMode _mode;
    int _visualFindParagraphIndex;
    int _visualFindCharacterOffset;

    public ComposerPreviewBodyEditor()
    {
        InitializeComponent();
        EmojiGlyphAdorner.Attach(VisualEditor);
        DataObject.AddPastingHandler(VisualEditor, VisualEditor_Pasting);
        UpdatePlaceholder();
    }

    internal event EventHandler? ContentChanged;
    internal event EventHandler? Focused;

    /// <summary>
    /// When the visual side owns the HTML, it is serialized once and cached until the next
    /// ResetProjections; otherwise the text box content is returned as typed.
    /// </summary>
    internal string HtmlSource =>
        _visualOwnsHtml
            ? _generatedHtml ??= ComposerHtmlFlowDocumentConverter.Serialize(VisualEditor.Document)
            : HtmlEditor.Text;

    internal string VisualText
    {
        get
        {
            // Runs first so pending HTML edits are reparsed before the plain text is taken and
            // cached.
            EnsureVisualProjection();
            return _visualText ??= ComposerHtmlFlowDocumentConverter.PlainText(VisualEditor.Document);
        }
    }

    /// <summary>
    /// Both Text and Visual modes focus the rich-text editor.
    /// </summary>
    internal void FocusActiveEditor() =>
        (_mode == EmailComposerBodyMode.Html ? (IInputElement)HtmlEditor : VisualEditor).Focus();

    internal void SetTwoPartLayout(bool enabled)
    {
        VisualEditor.Padding = enabled
            ? new Thickness(32, 14, 32, 20)
            : new Thickness(40, 30, 40, 64);
        HtmlEditor.Padding = enabled
            ? new Thickness(28, 12, 28, 18)
            : new Thickness(32, 26, 32, 56);
        BodyPlaceholder.Margin = enabled
            ? new Thickness(34, 16, 34, 0)
            : new Thickness(42, 32, 42, 0);
    }

    /// <summary>
    /// Both editors load the same HTML, so neither side owns it and both flags are cleared. The
    /// write to HtmlEditor.Text is suppressed, so it does not mark the HTML side as needing
    /// projection.
    /// </summary>
    internal void SetContent(string html, string plainText)
    {
        ArgumentNullException.ThrowIfNull(html);
        ArgumentNullException.ThrowIfNull(plainText);
        _suppressChanges = true;
        try
        {
            ResetProjections();
            ResetVisualFind();
            HtmlEditor.Text = html;
            ComposerHtmlFlowDocumentConverter.Load(VisualEditor.Document, html, plainText);
        }
        finally { _suppressChanges = false; }
        UpdatePlaceholder();
    }

    /// <summary>
    /// Parsing runs on a pool thread. The token is checked again after the await because Task.Run
    /// only observes cancellation before it starts, and the parsed document is disposed after
    /// loading.
    /// </summary>
    internal async Task SetInitialContentAsync(string html, string plainText, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(html);
        ArgumentNullException.ThrowIfNull(plainText);
        using var parsed = await Task.Run(() =>
            ComposerHtmlFlowDocumentConverter.Parse(html), token);
        token.ThrowIfCancellationRequested();
        _suppressChanges = true;
        try
        {
            ResetProjections();
            ResetVisualFind();
            HtmlEditor.Text = html;
            ComposerHtmlFlowDocumentConverter.LoadParsed(VisualEditor.Document, parsed, plainText);
        }
        finally { _suppressChanges = false; }
        UpdatePlaceholder();
    }

    /// <summary>
    /// Project a plain-text body into the visual document, which then
    /// owns the serialized HTML.
    /// </summary>
    internal void SetPlainTextProjection(string plainText)
    {
        // Projections are reset after loading and then the visual side is marked as owner;
        // HtmlEditor is not touched here and is refreshed from the document when HTML mode is
        // entered.
        ArgumentNullException.ThrowIfNull(plainText);
        _suppressChanges = true;
        try
        {
            ResetVisualFind();
            ComposerHtmlFlowDocumentConverter.LoadPlainText(VisualEditor.Document, plainText);
            ResetProjections();
            _visualOwnsHtml = true;
        }
        finally { _suppressChanges = false; }
        UpdatePlaceholder();
    }

    /// <summary>
    /// Entering HTML mode copies the serialized HTML into the text box and drops visual ownership,
    /// so HtmlSource then reads the text box. Entering Visual mode reparses pending HTML edits, and
    /// Text mode does neither.
    /// </summary>
    internal void SetMode(EmailComposerBodyMode mode)
    {
        bool htmlMode = mode == EmailComposerBodyMode.Html;
        if (htmlMode && _visualOwnsHtml)
        {
            _suppressChanges = true;
            try { HtmlEditor.Text = HtmlSource; }
            finally { _suppressChanges = false; }
            _visualOwnsHtml = false;
        }
        else if (mode == EmailComposerBodyMode.Visual)
            EnsureVisualProjection();
        _mode = mode;

        VisualEditor.Visibility = htmlMode ? Visibility.Collapsed : Visibility.Visible;
        HtmlEditor.Visibility = htmlMode ? Visibility.Visible : Visibility.Collapsed;
        if (htmlMode)
            BodyPlaceholder.Visibility = Visibility.Collapsed;
        else if (mode == EmailComposerBodyMode.Visual)
            UpdatePlaceholder();
        // Plain text switches the visible editor but leaves focus where it is.
        if (mode != EmailComposerBodyMode.Text)
            (htmlMode ? (IInputElement)HtmlEditor : VisualEditor).Focus();
    }

    /// <summary>
    /// The commands run under suppression so their own TextChanged events are ignored, and
    /// OnVisualEdited then raises a single ContentChanged. A command with no case still counts as
    /// an edit.
    /// </summary>
    internal void ApplyFormatting(EmailComposerFormattingCommand command, string? value)
    {
        if (_mode != EmailComposerBodyMode.Visual) return;
        _suppressChanges = true;
        try
        {
            switch (command)
            {
                case EmailComposerFormattingCommand.Bold:
                    EditingCommands.ToggleBold.Execute(null, VisualEditor);
                    break;
                case EmailComposerFormattingCommand.Italic:
                    EditingCommands.ToggleItalic.Execute(null, VisualEditor);
                    break;
                case EmailComposerFormattingCommand.BulletedList:
                    EditingCommands.ToggleBullets.Execute(null, VisualEditor);
                    break;
                case EmailComposerFormattingCommand.NumberedList:
                    EditingCommands.ToggleNumbering.Execute(null, VisualEditor);
                    break;
                case EmailComposerFormattingCommand.Link:
                    ComposerRichTextFormatting.ApplyLink(VisualEditor, value);
                    break;
            }
        }
        finally { _suppressChanges = false; }
        OnVisualEdited();
        VisualEditor.Focus();
    }

    internal bool FindNext(string query)
    {
        if (string.IsNullOrWhiteSpace(query)) return false;
        if (_mode == EmailComposerBodyMode.Html)
        {
            // The search starts just after the current selection and wraps once to the start of
            // the source.
            int from = HtmlEditor.SelectionStart + HtmlEditor.SelectionLength;
            var source = HtmlEditor.Text;
            int index = source.IndexOf(query, from, StringComparison.CurrentCultureIgnoreCase);
            if (index < 0) index = source.IndexOf(query, StringComparison.CurrentCultureIgnoreCase);
            if (index < 0) return false;
            HtmlEditor.Select(index, query.Length);
            HtmlEditor.Focus();
            return true;
        }

        // Only top-level Paragraph blocks are visited, and each one is searched through its own
        // plain text.
        var paragraphs = VisualEditor.Document.Blocks.OfType<Paragraph>().ToArray();
        if (paragraphs.Length == 0) return false;
        // A different query, compared without case, restarts the search at the first paragraph.
        if (!string.Equals(_visualFindQuery, query, StringComparison.CurrentCultureIgnoreCase))
        {
            _visualFindQuery = query;
            _visualFindParagraphIndex = 0;
            _visualFindCharacterOffset = 0;
        }

        // The loop runs Length + 1 times so the start paragraph is seen twice. With 3 paragraphs
        // and a stored index of 1, it visits 1, 2, 0, 1.
        for (int offset = 0; offset <= paragraphs.Length; offset++)
        {
            // Paragraphs are visited in a ring starting from the stored one. Only that first
            // paragraph honours the stored character offset, so a match before it in the same
            // paragraph is found when the ring ends by revisiting that paragraph from its start.
            int index = (_visualFindParagraphIndex + offset) % paragraphs.Length;
            var paragraph = paragraphs[index];
            var text = new TextRange(paragraph.ContentStart, paragraph.ContentEnd).Text;
            int from = offset == 0
                ? Math.Min(_visualFindCharacterOffset, text.Length)
                : 0;
            int match = text.IndexOf(query, from, StringComparison.CurrentCultureIgnoreCase);
            if (match < 0) continue;
            // Maps the match offset in the paragraph's plain text onto a TextPointer across its
            // inline elements.
            var start = GetTextPositionAtOffset(paragraph.ContentStart, match);
            var end = GetTextPositionAtOffset(start, query.Length);
            VisualEditor.Selection.Select(start, end);
            VisualEditor.Focus();
            _visualFindParagraphIndex = index;
            // The cursor moves past the match. For text "abc" and query "bc", the match is at 1
            // and the offset becomes 3, which reaches the end, so the next search starts at offset
            // 0 of the following paragraph.
            _visualFindCharacterOffset = match + query.Length;
            if (_visualFindCharacterOffset >= text.Length)
            {
                _visualFindParagraphIndex = (index + 1) % paragraphs.Length;
                _visualFindCharacterOffset = 0;
            }
            return true;
        }
        // With no match anywhere, the cursor returns to the first paragraph.
        _visualFindParagraphIndex = 0;
        _visualFindCharacterOffset = 0;
        return false;
    }

    void VisualEditor_Pasting(object sender, DataObjectPastingEventArgs args)
    {
        // The built-in paste is cancelled only when TryPaste inserted the fragment itself.
        if (TryPaste(args.SourceDataObject, args.FormatToApply)) args.CancelCommand();
    }

    /// <summary>
    /// Returns false to leave the built-in paste in place: outside Visual mode, when the editor is
    /// read-only or disabled, when there is no fragment, or when it cannot be saved.
    /// </summary>
    internal bool TryPaste(IDataObject data, string? nativeFormat)
    {
        if (_mode != EmailComposerBodyMode.Visual || VisualEditor.IsReadOnly ||
            !VisualEditor.IsEnabled)
            return false;
        var fragment = ComposerPasteFragment.Read(data, nativeFormat);
        if (fragment is null) return false;

        using var stream = new MemoryStream();
        // The fragment is written without formatting, so no indentation whitespace is added to the
        // XAML that is loaded.
        try { fragment.Save(stream, System.Xml.Linq.SaveOptions.DisableFormatting); }
        catch (Exception exception)
            when (exception is System.Xml.XmlException or ArgumentException) { return false; }
        stream.Position = 0;
        // The change block groups the insertion into one undo unit, and the caret is then placed
        // after the pasted content.
        using (VisualEditor.DeclareChangeBlock())
        {
            VisualEditor.Selection.Load(stream, DataFormats.Xaml);
            VisualEditor.CaretPosition = VisualEditor.Selection.End;
        }
        return true;
    }

    void VisualEditor_TextChanged(object sender, TextChangedEventArgs args)
    {
        // HtmlEditor is null while InitializeComponent is still wiring the editors.
        if (_suppressChanges || HtmlEditor is null) return;
        // An insertion hides the placeholder at once without reading VisualText, which would
        // convert the document. Deletions leave it as is.
        bool additionNeedsPlaceholderRefresh =
            BodyPlaceholder?.Visibility == Visibility.Visible &&
            args.Changes.Any(static change => change.AddedLength > 0);
        if (additionNeedsPlaceholderRefresh)
            BodyPlaceholder!.Visibility = Visibility.Collapsed;
        OnVisualEdited();
    }

    void OnVisualEdited()
    {
        // Clears both flags and caches, then marks the visual document as the owner of the HTML.
        // Stored find offsets would be stale after the edit, so they are cleared too.
        ResetProjections();
        _visualOwnsHtml = true;
        ResetVisualFind();
        ContentChanged?.Invoke(this, EventArgs.Empty);
    }

    void HtmlEditor_TextChanged(object sender, TextChangedEventArgs args)
    {
        if (_suppressChanges) return;
        // Only marks the visual document stale; it is reparsed later, when VisualText, SetMode or
        // PrepareHtmlProjectionAsync needs it.
        ResetProjections();
        _htmlNeedsVisualProjection = true;
        ResetVisualFind();
        ContentChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Returns true when the visual document is current. If the HTML changed during the background
    /// parse, the result is discarded and false is returned while the projection is still pending.
    /// </summary>
    internal async Task<bool> PrepareHtmlProjectionAsync()
    {
        if (!_htmlNeedsVisualProjection) return true;
        var html = HtmlEditor.Text;
        var (plainText, parsed) = await Task.Run(() => (
            CreatePlainTextProjection(html), ComposerHtmlFlowDocumentConverter.Parse(html)));
        using (parsed)
        {
            if (!_htmlNeedsVisualProjection || !string.Equals(html, HtmlEditor.Text, StringComparison.Ordinal))
                return !_htmlNeedsVisualProjection;
            ApplyHtmlProjection(parsed, plainText);
            return true;
        }
    }

    /// <summary>
    /// Synchronous form used on the UI thread, parsing HtmlEditor.Text directly.
    /// </summary>
    void EnsureVisualProjection()
    {
        if (!_htmlNeedsVisualProjection) return;
        var html = HtmlEditor.Text;
        using var parsed = ComposerHtmlFlowDocumentConverter.Parse(html);
        ApplyHtmlProjection(parsed, CreatePlainTextProjection(html));
    }

    /// <summary>
    /// The fallback plain text goes to the loader with the parsed document. The stale flag is
    /// cleared only if loading does not throw.
    /// </summary>
    void ApplyHtmlProjection(AngleSharp.Html.Dom.IHtmlDocument parsed, string fallback)
    {
        _suppressChanges = true;
        try
        {
            ComposerHtmlFlowDocumentConverter.LoadParsed(VisualEditor.Document, parsed, fallback);
            _htmlNeedsVisualProjection = false;
            _visualText = null;
        }
        finally { _suppressChanges = false; }
    }

    /// <summary>
    /// Afterwards neither side is marked stale. Callers that own a change set one flag after
    /// calling this.
    /// </summary>
    void ResetProjections()
    {
        _visualOwnsHtml = false;
        _htmlNeedsVisualProjection = false;
        _generatedHtml = null;
        _visualText = null;
    }

    void Editor_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs args) =>
        Focused?.Invoke(this, EventArgs.Empty);

    internal void UpdatePlaceholder()
    {
        // The named elements can be null if this runs before InitializeComponent has assigned
        // them.
        if (BodyPlaceholder is null || VisualEditor is null) return;
        // Reading VisualText may reparse pending HTML edits first.
        BodyPlaceholder.Visibility = _mode == EmailComposerBodyMode.Visual &&
            string.IsNullOrWhiteSpace(VisualText)
                ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// "&lt;p&gt;a&amp;amp;b&lt;/p&gt;&lt;p&gt;c&lt;/p&gt;" becomes " a&amp;amp;b  c ", then "
    /// a&amp;b  c " after decoding, then "a&amp;b c". One Replace pass turns three spaces into two.
    /// </summary>
    internal static string CreatePlainTextProjection(string html) =>
        WebUtility.HtmlDecode(TagPattern.Replace(html, " "))
            .Replace("  ", " ", StringComparison.Ordinal).Trim();

    /// <summary>
    /// This walks forward by text symbols, skipping element boundaries except line breaks, which
    /// count as a newline, so an offset counted
    /// in a paragraph's plain text maps onto its inline runs. It stops at the document end instead
    /// of returning null.
    /// </summary>
    static TextPointer GetTextPositionAtOffset(TextPointer start, int offset)
    {
        TextPointer? position = start;
        int remaining = Math.Max(0, offset);
        while (position is not null && remaining > 0)
        {
            if (position.GetPointerContext(LogicalDirection.Forward) == TextPointerContext.Text)
            {
                // Moves only within the current text run and no further than the remaining count.
                // If the offset lookup returns null, the pointer stays but the count still drops,
                // so the loop ends.
                int step = Math.Min(position.GetTextRunLength(LogicalDirection.Forward), remaining);
                position = position.GetPositionAtOffset(step, LogicalDirection.Forward) ?? position;
                remaining -= step;
            }
            else if (position.GetPointerContext(LogicalDirection.Forward) == TextPointerContext.ElementStart &&
                position.GetAdjacentElement(LogicalDirection.Forward) is LineBreak lineBreak)
            {
                // A line break counts as Environment.NewLine.Length characters, matching plain
                // text taken from a TextRange. Min keeps the count from going below zero.
                remaining -= Math.Min(remaining, Environment.NewLine.Length);
                position = lineBreak.ElementEnd;
            }
            else
            {
                // Element edges and other non-text symbols are passed without using up any of the
                // offset.
                var next = position.GetNextContextPosition(LogicalDirection.Forward);
                if (next is null) break;
                position = next;
            }
        }
        return position ?? start;
    }

    void ResetVisualFind()
    {
        // Called on every edit and load, since stored paragraph indexes and offsets may no longer
        // match the content.
        _visualFindQuery = string.Empty;
        _visualFindParagraphIndex = 0;
        _visualFindCharacterOffset = 0;
    }
}
