/*
 * Converts a WPF FlowDocument to a small HTML subset and back, with a plain-text form and
 * plain-text fallback. Serialize walks paragraphs, lists and sections, and within them runs, line
 * breaks, hyperlinks and spans, then wraps the markup in a fixed document shell. Loading parses
 * HTML with AngleSharp and maps each top-level body element to a paragraph or list. Formatting and
 * link state travel down nested elements in an immutable record. When parsing fails, mapping
 * throws, or no blocks result, the document is filled from the supplied plain text instead.
 */
using System.Text;
using System.Windows.Documents;
using AngleSharp;
using AngleSharp.Dom;
using AngleSharp.Html.Dom;
using AngleSharp.Html.Parser;
using WpfHyperlink = System.Windows.Documents.Hyperlink;
using WpfParagraph = System.Windows.Documents.Paragraph;

namespace SelveNex.Preview;

internal static class ComposerHtmlFlowDocumentConverter
{
    /// <summary>
    /// Head and opening body tag placed before every serialized body; the inline style sets the
    /// font family, size and line height used when the HTML is rendered.
    /// </summary>
    private const string DocumentStart =
        "<!DOCTYPE html>\r\n<html>\r\n<head>\r\n  <meta charset=\"utf-8\">\r\n  <style>body { font-family: \"Segoe UI Variable Text\", \"Segoe UI\", sans-serif; font-size: 16px; line-height: 1.6; }</style>\r\n</head>\r\n<body>";
    private const string DocumentEnd = "</body>\r\n</html>\r\n";

    internal static string Serialize(FlowDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);

        StringBuilder html = new();
        foreach (Block block in document.Blocks)
        {
            AppendBlock(html, block);
        }

        // Block types other than Paragraph, List and Section add no markup, so an empty document,
        // or one holding only such blocks, still yields a single empty paragraph and never an
        // empty body.
        if (html.Length == 0)
        {
            html.Append("<p></p>");
        }

        return DocumentStart + html + DocumentEnd;
    }

    /// <summary>
    /// Each block's full text is read through a TextRange and normalized to CRLF. Blocks are joined
    /// with one blank line and trailing line breaks are trimmed, which is the separator
    /// SplitParagraphs looks for when the text is loaded back.
    /// </summary>
    internal static string PlainText(FlowDocument document)
    {
        IEnumerable<string> paragraphs = document.Blocks.Select(static block =>
            new System.Windows.Documents.TextRange(block.ContentStart, block.ContentEnd).Text
                .ReplaceLineEndings("\r\n"));
        return string.Join("\r\n\r\n", paragraphs).TrimEnd('\r', '\n');
    }

    /// <summary>
    /// Parsing and loading are split into Parse and LoadParsed; the parsed document is disposed
    /// once loading finishes, including when Parse returned null.
    /// </summary>
    internal static void Load(FlowDocument target, string html, string plainTextFallback)
    {
        ArgumentNullException.ThrowIfNull(html);

        using IHtmlDocument? parsed = Parse(html);
        LoadParsed(target, parsed, plainTextFallback);
    }

    /// <summary>
    /// Any parser exception except OutOfMemoryException becomes null, which LoadParsed handles like
    /// a document with no blocks.
    /// </summary>
    internal static IHtmlDocument? Parse(string html)
    {
        HtmlParser parser = new();
        try
        {
            return parser.ParseDocument(html);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return null;
        }
    }

    internal static void LoadParsed(FlowDocument target, IHtmlDocument? parsed, string plainTextFallback)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(plainTextFallback);

        // Existing content is cleared before mapping, so the target is always replaced rather than
        // appended to.
        target.Blocks.Clear();
        try
        {
            IElement? body = parsed?.Body;
            if (body is not null)
            {
                foreach (IElement element in body.Children)
                {
                    AppendElementBlock(target.Blocks, element);
                }
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Blocks added before the failure are removed, so the fallback text never mixes with
            // half-converted HTML.
            target.Blocks.Clear();
        }

        // Also reached when the body has no child elements; body.Children holds elements only, so
        // "<body>hello</body>" falls back to plain text.
        if (target.Blocks.Count == 0)
        {
            LoadPlainText(target, plainTextFallback);
        }
    }

    internal static void LoadPlainText(FlowDocument target, string plainText)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(plainText);

        target.Blocks.Clear();
        // Each blank-line-separated chunk becomes one paragraph and single newlines inside it
        // become LineBreaks. For "a\n\nb\nc" that gives "a", then "b", LineBreak, "c". Empty input
        // still yields one empty paragraph, since Split returns one empty string.
        foreach (string paragraphText in SplitParagraphs(plainText))
        {
            WpfParagraph paragraph = new() { Margin = new System.Windows.Thickness(0, 0, 0, 14) };
            string[] lines = paragraphText.Split('\n');
            for (int lineIndex = 0; lineIndex < lines.Length; lineIndex++)
            {
                if (lineIndex > 0)
                {
                    paragraph.Inlines.Add(new System.Windows.Documents.LineBreak());
                }

                // An empty line adds only its LineBreak, so "x\n\ny" inside one chunk cannot
                // occur, but "\nb" gives a leading break with no empty Run.
                if (lines[lineIndex].Length > 0)
                {
                    paragraph.Inlines.Add(new System.Windows.Documents.Run(lines[lineIndex]));
                }
            }

            target.Blocks.Add(paragraph);
        }

        if (target.Blocks.Count == 0)
        {
            target.Blocks.Add(new WpfParagraph { Margin = new System.Windows.Thickness(0, 0, 0, 14) });
        }
    }

    private static void AppendBlock(StringBuilder output, Block block)
    {
        if (block is WpfParagraph paragraph)
        {
            output.Append("<p>");
            AppendInlines(output, paragraph.Inlines, null);
            output.Append("</p>");
            return;
        }

        if (block is System.Windows.Documents.List list)
        {
            // Numbered and lettered marker styles become ol; every other style, including None,
            // becomes ul.
            string tag = list.MarkerStyle is System.Windows.TextMarkerStyle.Decimal
                or System.Windows.TextMarkerStyle.LowerRoman
                or System.Windows.TextMarkerStyle.UpperRoman
                or System.Windows.TextMarkerStyle.LowerLatin
                or System.Windows.TextMarkerStyle.UpperLatin
                ? "ol"
                : "ul";
            output.Append('<').Append(tag).Append('>');
            foreach (ListItem item in list.ListItems)
            {
                output.Append("<li>");
                // Paragraphs in one list item are joined with br inside a single li rather than
                // nested p elements. Non-paragraph blocks such as nested lists are serialized in
                // place, and a paragraph that follows one still gets a leading br.
                bool first = true;
                foreach (Block itemBlock in item.Blocks)
                {
                    if (itemBlock is WpfParagraph itemParagraph)
                    {
                        if (!first)
                        {
                            output.Append("<br>");
                        }

                        AppendInlines(output, itemParagraph.Inlines, null);
                    }
                    else
                    {
                        AppendBlock(output, itemBlock);
                    }

                    first = false;
                }

                output.Append("</li>");
            }

            output.Append("</").Append(tag).Append('>');
            return;
        }

        // Sections add no tag of their own; their child blocks are written as if they sat at the
        // outer level.
        if (block is System.Windows.Documents.Section section)
        {
            foreach (Block child in section.Blocks)
            {
                AppendBlock(output, child);
            }
        }
    }

    /// <summary>
    /// hyperlink carries the enclosing link's address down so that each run writes its own anchor;
    /// inline types not handled below are dropped.
    /// </summary>
    private static void AppendInlines(StringBuilder output, InlineCollection inlines, Uri? hyperlink)
    {
        foreach (Inline inline in inlines)
        {
            if (inline is System.Windows.Documents.Run run)
            {
                AppendRun(output, run, hyperlink);
                continue;
            }

            if (inline is System.Windows.Documents.LineBreak)
            {
                output.Append("<br>");
                continue;
            }

            // Hyperlink derives from Span, so it must be tested before the general Span case or
            // links would lose their address.
            if (inline is WpfHyperlink link)
            {
                Uri? linkTarget = link.NavigateUri;
                // Only absolute http, https and mailto addresses are kept. Any other address, or
                // none, makes the link's text plain, and an inner link's result replaces the outer
                // one.
                AppendInlines(output, link.Inlines, linkTarget is { IsAbsoluteUri: true } &&
                    linkTarget.Scheme is "http" or "https" or "mailto"
                        ? linkTarget
                        : null);
                continue;
            }

            // Bold, Italic and Underline elements are Spans and add no tags here; their weight and
            // style reach AppendRun through the values the runs inherit.
            if (inline is System.Windows.Documents.Span span)
            {
                AppendInlines(output, span.Inlines, hyperlink);
            }
        }
    }

    private static void AppendRun(StringBuilder output, System.Windows.Documents.Run run, Uri? hyperlink)
    {
        // The text is encoded before line breaks become br tags, so the inserted markup is not
        // escaped and user text cannot inject tags. For example, "a<b\r\nc" becomes "a&lt;b<br>c".
        string text = System.Net.WebUtility.HtmlEncode(run.Text)
            .Replace("\r\n", "<br>", StringComparison.Ordinal)
            .Replace("\n", "<br>", StringComparison.Ordinal);
        // Weights of 600 (SemiBold) and above count as bold, so Medium (500) is written without
        // strong.
        bool bold = run.FontWeight.ToOpenTypeWeight() >= 600;
        bool italic = run.FontStyle == System.Windows.FontStyles.Italic;
        bool underline = run.TextDecorations?.Contains(System.Windows.TextDecorations.Underline[0]) is true;

        // Each run opens its own anchor, so a link made of three differently formatted runs
        // becomes three adjacent a elements with the same href.
        if (hyperlink is not null)
        {
            // The address is HTML-encoded so a quote or ampersand in it cannot end the attribute
            // early.
            output.Append("<a href=\"")
                .Append(System.Net.WebUtility.HtmlEncode(hyperlink.AbsoluteUri))
                .Append("\">");
        }

        if (bold)
        {
            output.Append("<strong>");
        }

        if (italic)
        {
            output.Append("<em>");
        }

        if (underline)
        {
            output.Append("<u>");
        }

        output.Append(text);

        // Tags close in the reverse order they opened, keeping the nesting a > strong > em > u
        // valid.
        if (underline)
        {
            output.Append("</u>");
        }

        if (italic)
        {
            output.Append("</em>");
        }

        if (bold)
        {
            output.Append("</strong>");
        }

        if (hyperlink is not null)
        {
            output.Append("</a>");
        }
    }

    /// <summary>
    /// Paragraph-like and heading tags become paragraphs and lists become lists. Any other element
    /// becomes a flattened paragraph only if it holds non-whitespace text, so an empty or
    /// whitespace-only element adds nothing.
    /// </summary>
    private static void AppendElementBlock(BlockCollection target, IElement element)
    {
        switch (element.LocalName)
        {
            case "p":
            case "div":
            case "h1":
            case "h2":
            case "h3":
                target.Add(CreateParagraph(element));
                break;
            case "ul":
            case "ol":
                target.Add(CreateList(element));
                break;
            default:
                if (!string.IsNullOrWhiteSpace(element.TextContent))
                {
                    target.Add(CreateParagraph(element));
                }
                break;
        }
    }

    private static WpfParagraph CreateParagraph(IElement element)
    {
        WpfParagraph paragraph = new() { Margin = new System.Windows.Thickness(0, 0, 0, 14) };
        // A paragraph whose only child is a br is treated as empty instead of producing a
        // paragraph with one LineBreak.
        if (element.LocalName is "p" &&
            element.ChildNodes.Length == 1 &&
            element.FirstChild is IElement { LocalName: "br" })
        {
            return paragraph;
        }

        AppendDomNodes(paragraph.Inlines, element.ChildNodes, InlineState.Empty);
        if (element.LocalName is "h1" or "h2" or "h3")
        {
            paragraph.FontWeight = System.Windows.FontWeights.Bold;
            paragraph.FontSize = element.LocalName switch
            {
                "h1" => 24,
                "h2" => 20,
                _ => 18
            };
        }

        return paragraph;
    }

    private static System.Windows.Documents.List CreateList(IElement element)
    {
        System.Windows.Documents.List list = new()
        {
            MarkerStyle = element.LocalName == "ol"
                ? System.Windows.TextMarkerStyle.Decimal
                : System.Windows.TextMarkerStyle.Disc,
            Margin = new System.Windows.Thickness(18, 0, 0, 12)
        };
        // Only li children become items; other children of the list element are ignored.
        foreach (IElement child in element.Children.Where(static child => child.LocalName == "li"))
        {
            ListItem item = new();
            WpfParagraph? paragraph = null;
            // Inline nodes of an item collect into one paragraph until a nested list ends it. For
            // "<li>a<ul>…</ul>b</li>" the item holds paragraph "a", the list, then a new paragraph
            // "b".
            foreach (INode node in child.ChildNodes)
            {
                if (node is IElement { LocalName: "ol" or "ul" } nested)
                {
                    item.Blocks.Add(CreateList(nested));
                    paragraph = null;
                    continue;
                }

                paragraph ??= new WpfParagraph { Margin = new System.Windows.Thickness(0) };
                // The same paragraph is reused for consecutive nodes, so it is added to the item
                // only once.
                if (!item.Blocks.Contains(paragraph))
                {
                    item.Blocks.Add(paragraph);
                }

                AppendDomNodes(paragraph.Inlines, [node], InlineState.Empty);
            }

            list.ListItems.Add(item);
        }

        return list;
    }

    /// <summary>
    /// Walks the DOM recursively. Text nodes become runs formatted by the accumulated state, br
    /// becomes a LineBreak, other elements add their formatting and recurse, and comments and other
    /// node kinds are skipped.
    /// </summary>
    private static void AppendDomNodes(
        InlineCollection target,
        IEnumerable<INode> nodes,
        InlineState state)
    {
        foreach (INode node in nodes)
        {
            if (node is IText text)
            {
                if (text.Data.Length == 0)
                {
                    continue;
                }

                System.Windows.Documents.Run run = CreateRun(text.Data, state);
                if (state.Hyperlink is null)
                {
                    target.Add(run);
                }
                else
                {
                    // Each run gets its own Hyperlink wrapper, mirroring how AppendRun writes one
                    // anchor per run.
                    target.Add(new WpfHyperlink(run) { NavigateUri = state.Hyperlink });
                }

                continue;
            }

            if (node is not IElement element)
            {
                continue;
            }

            if (element.LocalName == "br")
            {
                target.Add(new System.Windows.Documents.LineBreak());
                continue;
            }

            // Flags only turn on going down the tree, so unknown tags such as span pass the state
            // through unchanged; the record copy keeps sibling subtrees from seeing each other's
            // formatting.
            InlineState child = state with
            {
                Bold = state.Bold || element.LocalName is "b" or "strong",
                Italic = state.Italic || element.LocalName is "i" or "em",
                Underline = state.Underline || element.LocalName == "u"
            };
            // When the href cannot be normalized, the children keep any link inherited from an
            // enclosing anchor.
            if (element.LocalName == "a" &&
                ComposerRichTextFormatting.TryNormalizeAddress(element.GetAttribute("href"), out Uri target2))
            {
                child = child with { Hyperlink = target2 };
            }

            AppendDomNodes(target, element.ChildNodes, child);
        }
    }

    /// <summary>
    /// Weight, style and decorations are set as local values on the run whether on or off.
    /// </summary>
    private static System.Windows.Documents.Run CreateRun(string text, InlineState state)
    {
        System.Windows.Documents.Run run = new(text)
        {
            FontWeight = state.Bold
                ? System.Windows.FontWeights.Bold
                : System.Windows.FontWeights.Normal,
            FontStyle = state.Italic
                ? System.Windows.FontStyles.Italic
                : System.Windows.FontStyles.Normal,
            TextDecorations = state.Underline
                ? System.Windows.TextDecorations.Underline
                : null
        };
        return run;
    }

    private static IEnumerable<string> SplitParagraphs(string text)
    {
        // Line endings are unified first so CRLF input splits the same way. Three newlines, as in
        // "a\n\n\nb", give "a" and "\nb", and the second paragraph then starts with a LineBreak.
        return text.ReplaceLineEndings("\n").Split("\n\n");
    }

    /// <summary>
    /// Immutable formatting and link state for one DOM subtree; Empty is the starting state for
    /// each paragraph and list-item node.
    /// </summary>
    private sealed record InlineState(bool Bold, bool Italic, bool Underline, Uri? Hyperlink)
    {
        internal static InlineState Empty { get; } = new(false, false, false, null);
    }
}
