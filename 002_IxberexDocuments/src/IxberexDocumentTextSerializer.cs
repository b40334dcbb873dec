using System.Text;
using System.Text.RegularExpressions;

namespace Ixberex.Documents;

/// <summary>
/// Writes a document graph as Markdown, HTML or plain text, UTF-8 without a byte order mark and
/// with "\n" line ends. Blocks with no visible text are left out; list levels above 8 are written
/// as level 8.
/// </summary>
internal static class IxberexDocumentTextSerializer
{
    private const int MaximumListLevel = 8;
    private static readonly UTF8Encoding Utf8 = new(encoderShouldEmitUTF8Identifier: false);

    /// <summary>The base name becomes the HTML page title; Markdown and plain text do not use it.</summary>
    public static byte[] Serialize(
        IxberexDocumentGraph document,
        IxberexDocumentExportFormat format,
        string baseName,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(document);
        StringBuilder output = new();
        IxberexDocumentBlock[] blocks = document.Blocks
            .Where(block => block.Runs.Any(run => !string.IsNullOrWhiteSpace(run.Text)))
            .ToArray();
        switch (format)
        {
            case IxberexDocumentExportFormat.Html:
                WriteHtml(output, blocks, baseName, cancellationToken);
                break;
            case IxberexDocumentExportFormat.Markdown:
            case IxberexDocumentExportFormat.PlainText:
                WriteLines(output, blocks, format == IxberexDocumentExportFormat.Markdown, cancellationToken);
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(format));
        }
        return Utf8.GetBytes(output.ToString());
    }

    /// <summary>
    /// Markdown and plain text: one block a line, a blank line between blocks except between
    /// list items. Items indent four spaces a level (enough to nest under "1. " in Markdown);
    /// numbered items count up within their list.
    /// </summary>
    private static void WriteLines(StringBuilder output, IReadOnlyList<IxberexDocumentBlock> blocks, bool markdown,
        CancellationToken cancellationToken)
    {
        int[] numbers = new int[MaximumListLevel + 1];
        bool previousWasListItem = false;
        foreach (IxberexDocumentBlock block in blocks)
        {
            cancellationToken.ThrowIfCancellationRequested();
            bool isListItem = IsListItem(block);
            if (output.Length > 0)
                output.Append(isListItem && previousWasListItem ? "\n" : "\n\n");
            int level = ListLevel(block);
            string prefix = block.Kind switch
            {
                IxberexDocumentBlockKind.Heading when markdown => new string('#', HeadingLevel(block)) + " ",
                IxberexDocumentBlockKind.BulletedListItem => new string(' ', level * 4) + "- ",
                IxberexDocumentBlockKind.NumberedListItem => new string(' ', level * 4)
                    + (++numbers[level]).ToString(System.Globalization.CultureInfo.InvariantCulture) + ". ",
                _ => string.Empty
            };
            // A numbered list restarts after any other block at its level or above.
            int keep = block.Kind == IxberexDocumentBlockKind.NumberedListItem ? level + 1 : isListItem ? level : 0;
            Array.Clear(numbers, keep, numbers.Length - keep);
            string text = string.Concat(block.Runs.Select(run => markdown ? MarkdownRun(run) : PlainRun(run)));
            if (markdown && prefix.Length == 0)
                // A paragraph must not read as a heading, quote or list item: escape its first mark.
                text = Regex.Replace(text, @"^(?:(?=[#>+-])|(\d+)(?=[.)](\s|$)))", "$1\\");
            // A line break inside a block stays inside it: a Markdown hard break, indented under
            // the item's text.
            string continuation = (markdown ? "  \n" : "\n") + new string(' ', isListItem ? prefix.Length : 0);
            output.Append(prefix).Append(text.Replace("\n", continuation));
            previousWasListItem = isListItem;
        }
        output.Append('\n');
    }

    private static string PlainRun(IxberexDocumentRun run) =>
        string.IsNullOrWhiteSpace(run.Hyperlink) || run.Text.Trim() == run.Hyperlink
            ? run.Text
            : $"{run.Text} ({run.Hyperlink})";

    private static string MarkdownRun(IxberexDocumentRun run)
    {
        // Emphasis markers must touch the text, so surrounding blanks stay outside them.
        string core = run.Text.Trim();
        if (core.Length == 0)
            return run.Text;
        string lead = run.Text[..run.Text.IndexOf(core, StringComparison.Ordinal)];
        string trail = run.Text[(lead.Length + core.Length)..];
        string text = EscapeMarkdown(core);
        if (run.Underline)
            text = "<u>" + text + "</u>";
        if (run.Italic)
            text = "*" + text + "*";
        if (run.Bold)
            text = "**" + text + "**";
        if (!string.IsNullOrWhiteSpace(run.Hyperlink))
            text = "[" + text + "](" + run.Hyperlink.Replace(" ", "%20").Replace("(", "%28").Replace(")", "%29") + ")";
        return lead + text + trail;
    }

    private static string EscapeMarkdown(string text)
    {
        StringBuilder escaped = new(text.Length);
        foreach (char ch in text)
        {
            if (ch is '\\' or '`' or '*' or '_' or '[' or ']' or '<' or '>')
                escaped.Append('\\');
            escaped.Append(ch);
        }
        return escaped.ToString();
    }

    /// <summary>
    /// A whole page: the base name as title, headings as h1-h6, consecutive list items in one
    /// ul or ol, a deeper level nested inside the item before it.
    /// </summary>
    private static void WriteHtml(StringBuilder output, IReadOnlyList<IxberexDocumentBlock> blocks, string baseName,
        CancellationToken cancellationToken)
    {
        output.Append("<!DOCTYPE html>\n<html>\n<head>\n<meta charset=\"utf-8\">\n<title>")
            .Append(EscapeHtml(baseName)).Append("</title>\n</head>\n<body>\n");
        // Each open list, innermost last, always has an open li.
        Stack<string> lists = new();
        foreach (IxberexDocumentBlock block in blocks)
        {
            cancellationToken.ThrowIfCancellationRequested();
            string content = string.Concat(block.Runs.Select(HtmlRun));
            if (!IsListItem(block))
            {
                while (lists.Count > 0)
                    output.Append("</li>\n</").Append(lists.Pop()).Append(">\n");
                string tag = block.Kind == IxberexDocumentBlockKind.Heading ? "h" + HeadingLevel(block) : "p";
                output.Append('<').Append(tag).Append('>').Append(content).Append("</").Append(tag).Append(">\n");
                continue;
            }
            string listTag = block.Kind == IxberexDocumentBlockKind.NumberedListItem ? "ol" : "ul";
            int depth = ListLevel(block) + 1;
            while (lists.Count > depth || (lists.Count == depth && lists.Peek() != listTag))
                output.Append("</li>\n</").Append(lists.Pop()).Append(">\n");
            if (lists.Count == depth)
                output.Append("</li>\n");
            while (lists.Count < depth)
            {
                output.Append('<').Append(listTag).Append(">\n");
                lists.Push(listTag);
                // A level skipped on the way down still gets an item to hold the deeper list.
                if (lists.Count < depth)
                    output.Append("<li>");
            }
            output.Append("<li>").Append(content);
        }
        while (lists.Count > 0)
            output.Append("</li>\n</").Append(lists.Pop()).Append(">\n");
        output.Append("</body>\n</html>\n");
    }

    private static string HtmlRun(IxberexDocumentRun run)
    {
        string text = EscapeHtml(run.Text).Replace("\n", "<br>\n");
        if (run.Underline)
            text = "<u>" + text + "</u>";
        if (run.Italic)
            text = "<em>" + text + "</em>";
        if (run.Bold)
            text = "<strong>" + text + "</strong>";
        if (!string.IsNullOrWhiteSpace(run.Hyperlink))
            text = "<a href=\"" + EscapeHtml(run.Hyperlink) + "\">" + text + "</a>";
        return text;
    }

    private static string EscapeHtml(string text) => text
        .Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&#39;");

    private static bool IsListItem(IxberexDocumentBlock block) =>
        block.Kind is IxberexDocumentBlockKind.BulletedListItem or IxberexDocumentBlockKind.NumberedListItem;

    private static int ListLevel(IxberexDocumentBlock block) => Math.Clamp(block.ListLevel, 0, MaximumListLevel);

    // As in the PDF, a level below 1 is written as level 3.
    private static int HeadingLevel(IxberexDocumentBlock block) =>
        block.HeadingLevel < 1 ? 3 : Math.Min(block.HeadingLevel, 6);
}
