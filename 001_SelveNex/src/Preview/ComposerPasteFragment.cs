/*
 * Converts clipboard content into a WPF flow-document fragment (XAML in the presentation
 * namespace) for pasting into the composer. Read rejects some native formats, then tries the
 * clipboard's HTML: HtmlFragment cuts out the marked fragment, AngleSharp parses it, and
 * HtmlBlocks walks the body into Paragraph, List and inline elements. If HTML is absent or
 * unusable it falls back to plain text, split into paragraphs on blank lines. Section wraps the
 * result, and every stage enforces size, node-count or depth limits and returns null rather than
 * building oversized output.
 */
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Xml.Linq;
using AngleSharp.Dom;
using AngleSharp.Html.Dom;
using AngleSharp.Html.Parser;

namespace SelveNex.Preview;

static class ComposerPasteFragment
{
    /// <summary>
    /// Shared caps: input length in chars, and the node budget used both for the parsed HTML
    /// element count and for the walker's visited-node counter.
    /// </summary>
    const int MaximumCharacters = 8 * 1024 * 1024, MaximumNodes = 100_000;
    static readonly XNamespace Wpf = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";
    /// <summary>
    /// Matches the HTML whitespace set (space, tab, CR, LF, form feed) so runs of it collapse to
    /// one space, as a browser renders them.
    /// </summary>
    static readonly Regex HtmlSpace = new("[ \\t\\r\\n\\f]+", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);

    internal static XElement? Read(IDataObject data, string nativeFormat)
    {
        // These native formats return null at once, before any HTML or text is read.
        if (nativeFormat == DataFormats.XamlPackage || nativeFormat == DataFormats.Xaml || nativeFormat == DataFormats.Bitmap) return null;
        if (ReadClipboardText(data, DataFormats.Html) is { Length: <= MaximumCharacters } html
            && HtmlFragment(html) is { } fragment)
        {
            using var document = new HtmlParser().ParseDocument(fragment);
            // When the native format is RTF, HTML is used only if it has no table, img, pre,
            // blockquote or style element and no inline style outside the subset the walker maps;
            // otherwise this branch is skipped and the RTF check below returns null.
            if (document.Body is { } body && document.All.Length <= MaximumNodes
                && (nativeFormat != DataFormats.Rtf || body.QuerySelector("table, img, pre, blockquote") is null && document.QuerySelector("style") is null && !body.QuerySelectorAll("[style]").Any(e => HasRichNativeStyles(e.GetAttribute("style")!))))
            {
                var writer = new HtmlBlocks();
                writer.Visit(body, 0);
                // A walk that hit a limit or produced nothing falls through to the plain-text path
                // instead of returning partial output.
                if (!writer.LimitReached && writer.Blocks.Count != 0) return Section(writer.Blocks);
            }
        }
        if (nativeFormat == DataFormats.Rtf) return null;
        var text = ReadClipboardText(data, DataFormats.UnicodeText) ?? ReadClipboardText(data, DataFormats.Text);
        if (string.IsNullOrEmpty(text) || text.Length > MaximumCharacters) return null;
        var normalized = text.ReplaceLineEndings("\n");
        // Capping newlines at 33,333 bounds the output, since each newline can add a LineBreak and
        // a Run. Splitting on "\n\n" means "a\n\n\nb" yields paragraphs "a" and "\nb", the second
        // starting with a LineBreak.
        return normalized.Count(ch => ch == '\n') > MaximumNodes / 3 ? null : Section(normalized.Split("\n\n").Select(paragraph =>
        {
            var block = Paragraph();
            AppendLiteral(block, paragraph);
            return block;
        }).ToList());
    }

    /// <summary>Clipboard can be managed by a third-party app, which makes verified reads fail.</summary>
    static string? ReadClipboardText(IDataObject data, string format)
    {
        try { return data.GetDataPresent(format, false) ? data.GetData(format, false) as string : null; }
        catch (ExternalException) { return null; }
    }

    /// <summary>Only inline properties are mapped, so decline clipboard features outside that subset.</summary>
    static bool HasRichNativeStyles(string css) => css.Split(';', StringSplitOptions.RemoveEmptyEntries)
        .Select(declaration => declaration.Split(':', 2)[0].Trim().ToLowerInvariant())
        .Any(property => !property.StartsWith("margin", StringComparison.Ordinal) && property is
            not ("line-height" or "font-weight" or "font-style" or "text-decoration"));

    /// <summary>
    /// Emits a LineBreak between lines and a Run only for non-empty lines, so "a\n\nb" becomes Run
    /// a, LineBreak, LineBreak, Run b.
    /// </summary>
    static void AppendLiteral(XElement block, string text)
    {
        var first = true;
        foreach (var line in text.Split('\n'))
        {
            if (!first) block.Add(new XElement(Wpf + "LineBreak"));
            if (line.Length > 0) block.Add(Run(line));
            first = false;
        }
    }
    static XElement Paragraph() => new(Wpf + "Paragraph", new XAttribute("Margin", "0,0,0,14"));
    static XElement Run(string text) => new(Wpf + "Run", text);
    static XElement Section(IReadOnlyList<XElement> blocks)
    {
        // A lone Paragraph is unwrapped into a Span of its inlines so it pastes inline; anything
        // else becomes a Section that adds no trailing paragraph break on paste.
        var fragment = blocks.Count == 1 && blocks[0].Name == Wpf + "Paragraph"
            ? new XElement(Wpf + "Span", blocks[0].Nodes())
            : new XElement(Wpf + "Section", new XAttribute("HasTrailingParagraphBreakOnPaste", false), blocks);
        // Without xml:space="preserve" the leading and trailing spaces that the walker keeps
        // inside Runs could be dropped when the XAML is loaded.
        fragment.SetAttributeValue(XNamespace.Xml + "space", "preserve");
        return fragment;
    }

    /// <summary>
    /// Extracts the fragment from Windows CF_HTML clipboard text, preferring the
    /// StartFragment/EndFragment comment markers over the header offsets.
    /// </summary>
    static string? HtmlFragment(string html)
    {
        const string start = "<!--StartFragment-->", end = "<!--EndFragment-->";
        var markedStart = html.IndexOf(start, StringComparison.OrdinalIgnoreCase);
        if (markedStart >= 0)
        {
            markedStart += start.Length;
            var markedEnd = html.IndexOf(end, markedStart, StringComparison.OrdinalIgnoreCase);
            if (markedEnd >= markedStart) return html[markedStart..markedEnd];
        }
        // Text with no usable markers and no "Version:" header is treated as a bare HTML fragment
        // and returned whole.
        if (!html.StartsWith("Version:", StringComparison.OrdinalIgnoreCase)) return html;
        var bodyStart = html.IndexOf('<');
        // The header must end with a '<' within the first 8192 chars; otherwise there is nothing
        // trustworthy to parse offsets from.
        if (bodyStart is < 0 or > 8192) return null;
        var fields = html[..bodyStart].Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
        int Offset(string key) => fields.FirstOrDefault(v => v.StartsWith(key, StringComparison.OrdinalIgnoreCase)) is { } value
            && int.TryParse(value.AsSpan(key.Length).Trim(), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : -1;
        // CF_HTML offsets count UTF-8 bytes, not chars. With a 100-byte header, StartFragment:150
        // and EndFragment:200 decode bytes 150–199. A missing or non-digit field gives -1 and
        // fails the checks, so null is returned.
        var fragmentStart = Offset("StartFragment:"); var fragmentEnd = Offset("EndFragment:"); var bytes = System.Text.Encoding.UTF8.GetBytes(html);
        return fragmentStart >= System.Text.Encoding.UTF8.GetByteCount(html.AsSpan(0, bodyStart)) && fragmentEnd >= fragmentStart && fragmentEnd <= bytes.Length
            ? System.Text.Encoding.UTF8.GetString(bytes, fragmentStart, fragmentEnd - fragmentStart) : null;
    }

    /// <summary>
    /// Single-use walker that appends block elements to Blocks as it visits nodes; text goes into
    /// the current paragraph, which is created lazily.
    /// </summary>
    sealed class HtmlBlocks
    {
        internal List<XElement> Blocks { get; } = [];
        int _nodes;
        internal bool LimitReached { get; private set; }
        XElement? _paragraph;
        /// <summary>
        /// _space marks collapsed whitespace waiting to be emitted; _line marks a requested
        /// LineBreak applied when the next text arrives.
        /// </summary>
        bool _space, _line;
        /// <summary>
        /// The last Run whose text ended in whitespace. A pending space is appended to it instead
        /// of prefixing the next Run, so "Hello " followed by &lt;b&gt;world&lt;/b&gt; gives Runs
        /// "Hello " and bold "world".
        /// </summary>
        XElement? _spaceOwner;

        internal void Visit(INode node, int depth, bool bold = false, bool italic = false, bool underline = false, Uri? link = null)
        {
            // Once any limit is hit, every later call returns at once, so a truncated walk is
            // discarded by Read rather than pasted.
            if (LimitReached || depth > 96 || ++_nodes > MaximumNodes) { LimitReached = true; return; }
            // An img contributes its alt text as if it were a text node; other images produce
            // nothing.
            var text = (node as IText)?.Data ?? ((node as IElement)?.LocalName == "img" ? ((IElement)node).GetAttribute("alt") : null);
            if (text is not null)
            {
                var normalized = HtmlSpace.Replace(text, " ");
                var trimmed = normalized.Trim(' ');
                // Whitespace-only text emits nothing but records that a separating space is owed.
                if (trimmed.Length == 0) { _space |= normalized.Length > 0; return; }
                var paragraph = Current();
                // A space is emitted only when the current line already ends in text, so no line
                // ever starts with a space.
                if ((_space || normalized[0] == ' ') && HasTextOnLine(paragraph))
                {
                    if (_spaceOwner is not null) _spaceOwner.Value += " ";
                    else trimmed = " " + trimmed;
                }
                var run = Run(trimmed);
                if (bold) run.SetAttributeValue("FontWeight", "Bold");
                if (italic) run.SetAttributeValue("FontStyle", "Italic");
                if (underline) run.SetAttributeValue("TextDecorations", "Underline");
                paragraph.Add(link is null ? run : new XElement(Wpf + "Hyperlink", new XAttribute("NavigateUri", link.AbsoluteUri), run));
                _space = normalized[^1] == ' ';
                _spaceOwner = _space ? run : null;
                return;
            }
            if (node is not IElement element) return;
            switch (element.LocalName)
            {
                case "script" or "iframe" or "object" or "style" or "head" or "template" or "noscript":
                    return;
            }
            if (element.HasAttribute("hidden")) return;
            switch (element.LocalName)
            {
                case "pre":
                    var rawText = element.TextContent.ReplaceLineEndings("\n");
                    // Each newline in a pre is charged as two nodes (LineBreak plus Run) against
                    // the shared budget before anything is added.
                    _nodes += rawText.Count(ch => ch == '\n') * 2;
                    if (_nodes > MaximumNodes) { LimitReached = true; return; }
                    FinishParagraph();
                    AppendLiteral(Current(), rawText);
                    FinishParagraph();
                    return;
                case "br":
                    Current().Add(new XElement(Wpf + "LineBreak"));
                    _space = false;
                    _spaceOwner = null;
                    return;
                case "ul" or "ol":
                    FinishParagraph();
                    var list = new XElement(Wpf + "List", new XAttribute("MarkerStyle", element.LocalName == "ol" ? "Decimal" : "Disc"));
                    // Only direct li children become items; each is walked by a child walker that
                    // inherits the running node count and formatting and hands the count back.
                    foreach (var child in element.Children.Where(c => c.LocalName == "li"))
                    {
                        var item = new HtmlBlocks { _nodes = _nodes };
                        foreach (var value in child.ChildNodes) item.Visit(value, depth + 1, bold, italic, underline, link);
                        _nodes = item._nodes;
                        if (item.LimitReached) { LimitReached = true; return; }
                        // An item with no content still gets an empty Paragraph, since a ListItem
                        // needs at least one block.
                        list.Add(new XElement(Wpf + "ListItem", item.Blocks.Count > 0 ? item.Blocks : [Paragraph()]));
                    }
                    if (list.HasElements) Blocks.Add(list);
                    return;
                case "p" or "h1" or "h2" or "h3" or "h4" or "h5" or "h6":
                    FinishParagraph();
                    break;
                // Block containers request a line break before and after their content, and
                // RequestLine only honours it when the line has text, so nested divs produce one
                // break rather than blank lines.
                case "div" or "tr" or "section" or "article":
                    RequestLine();
                    break;
                case "td" or "th":
                    // A pending space keeps adjacent table cells' text from running together.
                    _space = true;
                    break;
            }
            foreach (var declaration in (element.GetAttribute("style") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = declaration.Split(':', 2, StringSplitOptions.TrimEntries);
                if (parts.Length != 2) continue;
                var value = parts[1].ToLowerInvariant();
                switch (parts[0].ToLowerInvariant())
                {
                    // Weights such as "700" count as bold from 600 up. Because these use |=,
                    // inline styles can only turn formatting on, never clear formatting inherited
                    // from ancestors.
                    case "font-weight": bold |= value is "bold" or "bolder" || int.TryParse(value, out var weight) && weight >= 600; break;
                    case "font-style": italic |= value is "italic" or "oblique"; break;
                    case "text-decoration": underline |= value.Contains("underline", StringComparison.Ordinal); break;
                }
            }
            var href = element.GetAttribute("href");
            // A link applies only when href parses as an absolute URI and
            // ComposerRichTextFormatting.TryNormalizeAddress accepts it; the address it returns is
            // used, and nested elements inherit it.
            if (element.LocalName == "a" && Uri.TryCreate(href, UriKind.Absolute, out _) && ComposerRichTextFormatting.TryNormalizeAddress(href!, out var address)) link = address;
            foreach (var child in element.ChildNodes)
                Visit(child, depth + 1, bold || element.LocalName is "strong" or "b" or "h1" or "h2" or "h3", italic || element.LocalName is "em" or "i", underline || element.LocalName == "u", link);
            switch (element.LocalName)
            {
                case "p" or "h1" or "h2" or "h3" or "h4" or "h5" or "h6":
                    FinishParagraph();
                    break;
                case "div" or "tr" or "section" or "article":
                    RequestLine();
                    break;
            }
        }

        XElement Current()
        {
            if (_paragraph is null) { _paragraph = ComposerPasteFragment.Paragraph(); Blocks.Add(_paragraph); }
            // A pending line break is applied here, on the first text after it, and clears any
            // pending space so the new line does not start with one.
            if (_line) { _paragraph.Add(new XElement(Wpf + "LineBreak")); _line = _space = false; }
            return _paragraph;
        }
        /// <summary>
        /// True when the paragraph's last node is an inline element other than LineBreak.
        /// </summary>
        static bool HasTextOnLine(XElement paragraph) => paragraph.LastNode is XElement { Name.LocalName: not "LineBreak" };
        /// <summary>
        /// Asks for a line break only when the current paragraph's last line has text, and drops
        /// any pending space.
        /// </summary>
        void RequestLine() { _line = _paragraph is not null && HasTextOnLine(_paragraph); _space = false; _spaceOwner = null; }
        /// <summary>
        /// Drops the current paragraph so the next text starts a new Paragraph block.
        /// </summary>
        void FinishParagraph() { _paragraph = null; _line = false; _space = false; _spaceOwner = null; }
    }
}
