/*
 * Hosts a rich text editor control and converts its flow content to and from an
 * IxberexDocumentGraph. SetDocument rebuilds the editor's blocks through AppendBlocks and
 * CreateParagraph, and stamps each paragraph with a BlockMetadata tag. CreateDocument later reads
 * that tag back through ReadBlocks, ReadParagraph and ReadInlines. The shared _suppressChanges
 * flag keeps programmatic edits from raising ContentChanged through the TextChanged handler.
 * FindNext searches the plain text and maps the character offset back to a TextPointer with a
 * binary search.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Ixberex.Documents;
using Ixberex.Editor.Email.Composer;
using Ixberex.Editor.Rendering;

#nullable enable

namespace SelveNex.Preview
{
    public sealed partial class ComposerPreviewDocumentEditor : UserControl
    {
        /// <summary>
        /// True only while this class edits the content itself; each setter resets it in a finally
        /// block so that a throwing edit cannot leave ContentChanged silenced.
        /// </summary>
        private bool _suppressChanges;

        public ComposerPreviewDocumentEditor()
        {
            InitializeComponent();
            // The placeholder is set from the initial content right after the XAML parts exist.
            EmojiGlyphAdorner.Attach(DocumentEditor);
            UpdatePlaceholder();
        }

        internal event EventHandler? ContentChanged;

        internal event EventHandler? Focused;

        /// <summary>
        /// Besides building the graph, this re-syncs the placeholder from document.IsEmpty, so
        /// reading the content also restores the placeholder after the user deletes everything.
        /// </summary>
        internal IxberexDocumentGraph CreateDocument()
        {
            var document = new IxberexDocumentGraph(ReadBlocks(DocumentEditor.Document.Blocks));
            DocumentPlaceholder.Visibility = document.IsEmpty ? Visibility.Visible : Visibility.Collapsed;
            return document;
        }

        /// <summary>
        /// Replaces the whole content without raising ContentChanged. An empty graph still yields
        /// one empty paragraph, so the editor always holds at least one block.
        /// </summary>
        internal void SetDocument(IxberexDocumentGraph document)
        {
            ArgumentNullException.ThrowIfNull(document);
            _suppressChanges = true;
            try
            {
                DocumentEditor.Document.Blocks.Clear();
                AppendBlocks(DocumentEditor.Document.Blocks, document.Blocks);
                if (DocumentEditor.Document.Blocks.Count == 0)
                {
                    DocumentEditor.Document.Blocks.Add(CreateParagraph(new IxberexDocumentBlock(
                        IxberexDocumentBlockKind.Paragraph,
                        Array.Empty<IxberexDocumentRun>())));
                }
            }
            finally
            {
                _suppressChanges = false;
            }

            // Runs after the flag is cleared and after the content is complete, so visibility
            // reflects the final text.
            UpdatePlaceholder();
        }

        internal void FocusEditor()
        {
            DocumentEditor.Focus();
        }

        internal void SetTwoPartLayout(bool enabled)
        {
            // The placeholder margin is the editor padding plus 2 on the left, right and top, so
            // the hint stays aligned with where typed text begins in either layout.
            DocumentEditor.Padding = enabled
                ? new Thickness(32, 14, 32, 20)
                : new Thickness(40, 28, 40, 56);
            DocumentPlaceholder.Margin = enabled
                ? new Thickness(34, 16, 34, 0)
                : new Thickness(42, 30, 42, 0);
        }

        /// <summary>
        /// Repeated calls walk through the matches because each search starts at the current
        /// selection end. If nothing follows, the search wraps to the top. Example: in text "ab ab"
        /// with the first "ab" selected, currentStart is 2 and the next match is found at 3.
        /// </summary>
        internal bool FindNext(string query)
        {
            if (string.IsNullOrWhiteSpace(query))
            {
                return false;
            }

            var documentStart = DocumentEditor.Document.ContentStart;
            var documentEnd = DocumentEditor.Document.ContentEnd;
            var text = new TextRange(documentStart, documentEnd).Text;
            // Measuring the text from the document start to the selection end gives an offset in
            // the same plain-text coordinates as text, including paragraph separators.
            var currentStart = new TextRange(documentStart, DocumentEditor.Selection.End).Text.Length;
            // Math.Min keeps the start index inside text, because IndexOf throws when startIndex
            // exceeds the length.
            var offset = text.IndexOf(query, Math.Min(currentStart, text.Length), StringComparison.CurrentCultureIgnoreCase);
            if (offset < 0)
            {
                offset = text.IndexOf(query, StringComparison.CurrentCultureIgnoreCase);
            }

            if (offset < 0)
            {
                return false;
            }

            // Text offsets do not equal TextPointer offsets, because element boundaries count as
            // symbols, so both ends are mapped separately.
            var start = FindTextPosition(documentStart, documentEnd, offset);
            var end = FindTextPosition(documentStart, documentEnd, offset + query.Length);
            DocumentEditor.Selection.Select(start, end);
            DocumentEditor.Focus();
            return true;
        }

        /// <summary>
        /// The editing commands run with change events suppressed, and one ContentChanged is raised
        /// afterwards instead. A command value with no case still raises the event and refocuses
        /// the editor.
        /// </summary>
        internal void ApplyFormatting(EmailComposerFormattingCommand command, string? value = null)
        {
            _suppressChanges = true;
            try
            {
                switch (command)
                {
                    case EmailComposerFormattingCommand.Bold:
                        EditingCommands.ToggleBold.Execute(null, DocumentEditor);
                        break;
                    case EmailComposerFormattingCommand.Italic:
                        EditingCommands.ToggleItalic.Execute(null, DocumentEditor);
                        break;
                    case EmailComposerFormattingCommand.BulletedList:
                        EditingCommands.ToggleBullets.Execute(null, DocumentEditor);
                        break;
                    case EmailComposerFormattingCommand.NumberedList:
                        EditingCommands.ToggleNumbering.Execute(null, DocumentEditor);
                        break;
                    case EmailComposerFormattingCommand.Link:
                        ComposerRichTextFormatting.ApplyLink(DocumentEditor, value);
                        break;
                }
            }
            finally
            {
                _suppressChanges = false;
            }

            ContentChanged?.Invoke(this, EventArgs.Empty);
            DocumentEditor.Focus();
        }

        private void DocumentEditor_TextChanged(object sender, TextChangedEventArgs args)
        {
            // Programmatic edits from SetDocument and ApplyFormatting are ignored here.
            if (!_suppressChanges)
            {
                // Only insertions hide the placeholder. Deletions never show it again; that
                // happens in UpdatePlaceholder or CreateDocument.
                if (DocumentPlaceholder?.Visibility == Visibility.Visible
                    && args.Changes.Any(change => change.AddedLength > 0))
                {
                    DocumentPlaceholder.Visibility = Visibility.Collapsed;
                }

                ContentChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private void DocumentEditor_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs args)
        {
            Focused?.Invoke(this, EventArgs.Empty);
        }

        private void UpdatePlaceholder()
        {
            // Either part may still be null, so the method does nothing until both exist.
            if (DocumentPlaceholder is null || DocumentEditor?.Document is null)
            {
                return;
            }

            // Whitespace-only content counts as empty and shows the placeholder.
            DocumentPlaceholder.Visibility = string.IsNullOrWhiteSpace(
                new TextRange(DocumentEditor.Document.ContentStart, DocumentEditor.Document.ContentEnd).Text)
                    ? Visibility.Visible
                    : Visibility.Collapsed;
        }

        /// <summary>
        /// Top-level paragraphs map one to one. Lists are flattened into one block per paragraph
        /// inside each item. Other block types, and any non-paragraph blocks nested in list items,
        /// are skipped.
        /// </summary>
        private static IEnumerable<IxberexDocumentBlock> ReadBlocks(BlockCollection blocks)
        {
            foreach (var block in blocks)
            {
                if (block is Paragraph paragraph)
                {
                    yield return ReadParagraph(paragraph);
                    continue;
                }

                if (block is System.Windows.Documents.List list)
                {
                    // Roman, Latin and Decimal markers read as numbered. Every other marker style,
                    // including None, reads as bulleted.
                    var kind = list.MarkerStyle is TextMarkerStyle.LowerRoman
                        or TextMarkerStyle.UpperRoman
                        or TextMarkerStyle.LowerLatin
                        or TextMarkerStyle.UpperLatin
                        or TextMarkerStyle.Decimal
                            ? IxberexDocumentBlockKind.NumberedListItem
                            : IxberexDocumentBlockKind.BulletedListItem;
                    foreach (var item in list.ListItems)
                    {
                        foreach (var paragraphBlock in item.Blocks.OfType<Paragraph>())
                        {
                            // A Tag on the item's paragraph wins over this fallback when its kind
                            // matches the list's kind. Paragraphs
                            // that the editor created inside a list have no Tag and take the
                            // list's kind.
                            yield return ReadParagraph(paragraphBlock, new BlockMetadata(kind, 0, 0));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Picks metadata in this order: a list fallback whose kind differs from the tag wins.
        /// Otherwise the tag is used, then the fallback, then a plain paragraph with levels 0.
        /// Example: a tagged Paragraph moved into a Decimal list becomes NumberedListItem with
        /// ListLevel 0.
        /// </summary>
        private static IxberexDocumentBlock ReadParagraph(Paragraph paragraph, BlockMetadata? fallback = null)
        {
            var tagged = paragraph.Tag as BlockMetadata;
            var metadata = fallback is not null && tagged?.Kind != fallback.Kind
                ? fallback
                : tagged ?? fallback ?? new BlockMetadata(IxberexDocumentBlockKind.Paragraph, 0, 0);
            var runs = ReadInlines(paragraph.Inlines).ToArray();
            return new IxberexDocumentBlock(metadata.Kind, runs, metadata.HeadingLevel, metadata.ListLevel);
        }

        /// <summary>
        /// Recurses through spans. Because Hyperlink is a Span, its URI is passed down as
        /// inheritedHyperlink to every run inside it. A link without a NavigateUri keeps the outer
        /// link.
        /// </summary>
        private static IEnumerable<IxberexDocumentRun> ReadInlines(InlineCollection inlines, string? inheritedHyperlink = null)
        {
            foreach (var inline in inlines)
            {
                var hyperlink = inline is Hyperlink link
                    ? (link.NavigateUri is { } uri ? (uri.IsAbsoluteUri ? uri.AbsoluteUri : uri.OriginalString) : null) ?? inheritedHyperlink
                    : inheritedHyperlink;
                if (inline is Run run)
                {
                    // Empty runs are dropped. A LineBreak becomes a "\n" run with default
                    // formatting, and other inline types, such as UI containers, are skipped.
                    if (!string.IsNullOrEmpty(run.Text))
                    {
                        yield return CreateRun(run.Text, inline, hyperlink);
                    }
                }
                else if (inline is LineBreak)
                {
                    yield return new IxberexDocumentRun("\n");
                }
                else if (inline is Span span)
                {
                    foreach (var child in ReadInlines(span.Inlines, hyperlink))
                    {
                        yield return child;
                    }
                }
            }
        }

        private static IxberexDocumentRun CreateRun(string text, Inline inline, string? hyperlink)
        {
            // Bold means an OpenType weight of at least SemiBold (600), so Medium (500) reads as
            // not bold. Any text decoration, not only underline, sets the underline flag.
            return new IxberexDocumentRun(
                text,
                inline.FontWeight.ToOpenTypeWeight() >= FontWeights.SemiBold.ToOpenTypeWeight(),
                inline.FontStyle == FontStyles.Italic,
                inline.TextDecorations?.Count > 0,
                hyperlink);
        }

        /// <summary>
        /// Consecutive list items of the same kind share one List, and a change of kind starts a
        /// new one. Example: [Bulleted, Bulleted, Numbered, Paragraph] gives a Disc list with 2
        /// items, a Decimal list with 1 item, then a paragraph. ListLevel does not create nesting;
        /// it is only kept in the tag.
        /// </summary>
        private static void AppendBlocks(BlockCollection target, IReadOnlyList<IxberexDocumentBlock> blocks)
        {
            var index = 0;
            while (index < blocks.Count)
            {
                var block = blocks[index];
                if (block.Kind is not (IxberexDocumentBlockKind.BulletedListItem or IxberexDocumentBlockKind.NumberedListItem))
                {
                    target.Add(CreateParagraph(block));
                    index++;
                    continue;
                }

                var listKind = block.Kind;
                var list = new System.Windows.Documents.List
                {
                    MarkerStyle = listKind == IxberexDocumentBlockKind.NumberedListItem
                        ? TextMarkerStyle.Decimal
                        : TextMarkerStyle.Disc,
                    Margin = new Thickness(18, 0, 0, 12)
                };

                while (index < blocks.Count && blocks[index].Kind == listKind)
                {
                    var listBlock = blocks[index];
                    list.ListItems.Add(new ListItem(CreateParagraph(listBlock)));
                    index++;
                }

                target.Add(list);
            }
        }

        private static Paragraph CreateParagraph(IxberexDocumentBlock block)
        {
            // The tag carries kind and levels so that ReadParagraph can restore heading and list
            // information that the flow content does not express.
            var paragraph = new Paragraph
            {
                Margin = new Thickness(0, 0, 0, block.Kind == IxberexDocumentBlockKind.Heading ? 10 : 12),
                Tag = new BlockMetadata(block.Kind, block.HeadingLevel, block.ListLevel)
            };
            if (block.Kind == IxberexDocumentBlockKind.Heading)
            {
                paragraph.FontWeight = FontWeights.Bold;
                // Level 1 is 26, level 2 is 21, and any other level, including 0, is 18.
                paragraph.FontSize = block.HeadingLevel switch
                {
                    1 => 26,
                    2 => 21,
                    _ => 18
                };
            }

            foreach (var run in block.Runs)
            {
                // Weight and style are set to Normal explicitly, so heading paragraphs render
                // their runs at normal weight unless the run itself is bold.
                var element = new Run(run.Text)
                {
                    FontWeight = run.Bold ? FontWeights.Bold : FontWeights.Normal,
                    FontStyle = run.Italic ? FontStyles.Italic : FontStyles.Normal,
                    TextDecorations = run.Underline ? TextDecorations.Underline : null
                };
                if (run.Hyperlink is null)
                {
                    paragraph.Inlines.Add(element);
                }
                else
                {
                    paragraph.Inlines.Add(new Hyperlink(element)
                    {
                        NavigateUri = new Uri(run.Hyperlink, UriKind.RelativeOrAbsolute)
                    });
                }
            }

            return paragraph;
        }

        /// <summary>
        /// Finds the smallest symbol offset whose preceding text is at least textOffset characters
        /// long. The text length never decreases as the symbol offset grows, which is what makes
        /// the binary search valid. Each probe rebuilds a TextRange, so the cost is one text
        /// extraction per halving step.
        /// </summary>
        private static TextPointer FindTextPosition(
            TextPointer documentStart,
            TextPointer documentEnd,
            int textOffset)
        {
            var low = 0;
            var high = documentStart.GetOffsetToPosition(documentEnd);
            while (low < high)
            {
                var middle = low + ((high - low) / 2);
                // GetPositionAtOffset returns null past the end, so the document end stands in.
                var candidate = documentStart.GetPositionAtOffset(middle, LogicalDirection.Forward) ?? documentEnd;
                var textBeforeCandidate = new TextRange(documentStart, candidate).Text;
                if (textBeforeCandidate.Length < textOffset)
                {
                    low = middle + 1;
                }
                else
                {
                    high = middle;
                }
            }

            return documentStart.GetPositionAtOffset(low, LogicalDirection.Forward) ?? documentEnd;
        }

        /// <summary>
        /// A record gives value equality for the kind comparison in ReadParagraph and is stored on
        /// Paragraph.Tag.
        /// </summary>
        private sealed record BlockMetadata(
            IxberexDocumentBlockKind Kind,
            int HeadingLevel,
            int ListLevel);
    }
}
