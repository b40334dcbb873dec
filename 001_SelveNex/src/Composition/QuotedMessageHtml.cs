/*
 * Rebuilds message HTML as a reduced markup string for quoting, or returns null. AngleSharp parses
 * the source, and `Serialize` walks the body recursively, HTML-encoding text and re-emitting
 * allowlisted tags without attributes. It turns images into alt text and keeps links only when
 * `MailReaderLinks` accepts the href. Exceeding size, depth or node limits aborts the whole
 * result.
 */
using System.Net;
using AngleSharp.Dom;
using AngleSharp.Html.Parser;
using SelveNex.Reading;

namespace SelveNex.Composition;

internal static class QuotedMessageHtml
{
    internal static string? TryFormat(string source)
    {
        // Oversized input is rejected before any parsing work.
        if (string.IsNullOrWhiteSpace(source) || source.Length > 262144) return null;
        using var document = new HtmlParser().ParseDocument(source);
        if (document.Body is null) return null;
        // The tuple is passed by ref so one node counter and one builder are shared across all
        // recursion levels.
        var state = (nodes: 0, output: new System.Text.StringBuilder());
        if (!Serialize(document.Body, 0, ref state)) return null;
        var result = state.output.ToString();
        // Length is checked again because `Serialize` tests size only before each node, so the
        // final append can overshoot. A body containing only dropped elements yields an empty
        // string, hence null.
        return result.Length is > 0 and <= 262144 ? result : null;
    }

    private static bool Serialize(INode node, int depth, ref (int nodes, System.Text.StringBuilder output) state)
    {
        // The body is depth 0. The pre-increment allows exactly 16000 nodes, and any false result
        // propagates up and aborts everything.
        if (depth > 64 || ++state.nodes > 16000 || state.output.Length > 262144)
            return false;
        if (node is IText text)
        {
            state.output.Append(WebUtility.HtmlEncode(text.Data));
            return true;
        }
        // Comments and other non-element nodes are dropped.
        if (node is not IElement element) return true;
        var local = element.LocalName;
        // These elements are skipped together with their whole subtree, without failing.
        if (local is "script" or "object" or "iframe" or "style" or "template" or "svg"
            or "math" or "form" or "head") return true;
        if (local == "img")
        {
            state.output.Append(WebUtility.HtmlEncode(element.GetAttribute("alt") ?? ""));
            return true;
        }
        if (local == "br") { state.output.Append("<br>"); return true; }
        // Elements outside this list, such as span, are unwrapped: no tag is emitted but their
        // children are still serialized.
        string? tag = local is "strong" or "em" or "ul" or "ol" or "li" or "h1" or "h2" or "h3"
            or "tr" or "td" or "th" or "blockquote" or "pre" or "div" or "table" or "b"
            or "i" or "p" or "u" ? local : null;
        // A rejected href leaves tag null, so the anchor's text is kept without a link.
        if (local == "a" && MailReaderLinks.TryGetWebAddress(element.GetAttribute("href"), out var uri))
        {
            tag = "a";
            state.output.Append("<a href=\"").Append(WebUtility.HtmlEncode(uri.AbsoluteUri)).Append("\">");
        }
        else if (tag is not null) state.output.Append('<').Append(tag).Append('>');
        foreach (var child in element.ChildNodes)
            if (!Serialize(child, depth + 1, ref state)) return false;
        if (tag is not null) state.output.Append("</").Append(tag).Append('>');
        return true;
    }
}
