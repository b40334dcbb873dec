/*
 * Turns local reference files into plain text, choosing a reader by the file's lower-cased
 * extension and building one ReferenceDocument per path. Plain formats are decoded as strict
 * UTF-8, HTML and mail bodies go through AngleSharp, and RTF is stripped with regular expressions.
 * PDFs are read page by page with PdfPig. Zipped office packages, and flat ODF files, are reduced
 * to the text nodes of selected XML parts, with line breaks at paragraph and row ends.
 */
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace SelveNex.Responders;

/// <summary>The plain text read from one local reference document.</summary>
internal sealed record ReferenceDocument(string Path, string Text);

/// <summary>
/// Reads the text of local reference documents in process: plain text formats as strict UTF-8,
/// HTML through AngleSharp, mail through MimeKit, PDF through PdfPig, and the OOXML / ODF packages
/// from the text of their XML parts.
/// </summary>
internal static class ReferenceDocumentReader
{
    /// <summary>
    /// Paths are read eagerly and in order; an unreadable or unsupported file throws out of
    /// Extract, so no partial list is returned.
    /// </summary>
    internal static IReadOnlyList<ReferenceDocument> Extract(string[] paths) =>
        paths.Select(path => new ReferenceDocument(path, Read(path))).ToArray();

    /// <summary>
    /// The extension is lower-cased, so ".PDF" and ".pdf" match alike; a path with no extension
    /// gives "" and falls to the unsupported case.
    /// </summary>
    private static string Read(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".txt" or ".md" or ".csv" or ".json" or ".xml" => Utf8(File.ReadAllBytes(path)),
        ".html" or ".htm" => Html(Utf8(File.ReadAllBytes(path))),
        ".rtf" => Rtf(File.ReadAllText(path, Encoding.Latin1)),
        ".eml" => Mail(path),
        ".pdf" => Pdf(path),
        ".fodt" => XmlText(File.OpenRead(path)),
        ".docx" => Package(path, name => name == "word/document.xml"),
        ".xlsx" => Package(path, name => name == "xl/sharedStrings.xml" || name.StartsWith("xl/worksheets/sheet", StringComparison.Ordinal)),
        ".pptx" => Package(path, name => name.StartsWith("ppt/slides/slide", StringComparison.Ordinal)),
        ".odt" => Package(path, name => name == "content.xml"),
        _ => throw new ResponderException("RESPONDER_UNSUPPORTED_KNOWLEDGE_DOCUMENT", "The file format is not supported as responder knowledge.")
    };

    private static string Utf8(byte[] bytes)
    {
        // The encoding throws on invalid bytes instead of substituting; byte-order-mark detection
        // lets a leading BOM be recognised rather than read as text.
        using var reader = new StreamReader(new MemoryStream(bytes, false), new UTF8Encoding(false, true), true);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// A document with no body yields an empty string.
    /// </summary>
    private static string Html(string html) =>
        new AngleSharp.Html.Parser.HtmlParser().ParseDocument(html).Body?.TextContent.Trim() ?? "";

    /// <summary>Drops groups that hold no text, then control words and braces.</summary>
    private static string Rtf(string rtf)
    {
        // Removes {\* ...} groups without nested braces, and font, colour, style and info tables
        // with up to one level of nested groups.
        var text = Regex.Replace(rtf, @"\{\\\*[^{}]*\}|\{\\(fonttbl|colortbl|stylesheet|info)(?:[^{}]|\{[^{}]*\})*\}", "");
        text = Regex.Replace(text, @"\\par[d]?\b ?|\\line\b ?", "\n");
        // A hex escape such as \'e9 becomes the single character U+00E9; this matches the Latin-1
        // reading of the file.
        text = Regex.Replace(text, @"\\'([0-9a-fA-F]{2})", m => ((char)Convert.ToByte(m.Groups[1].Value, 16)).ToString());
        // Remaining control words, with an optional signed numeric parameter and one trailing
        // space, are removed, then every brace.
        return Regex.Replace(text, @"\\[a-zA-Z]+-?\d* ?|[{}]", "").Trim();
    }

    private static string Mail(string path)
    {
        using var message = MimeKit.MimeMessage.Load(path);
        // The plain text body is preferred; only without one is the HTML body stripped to text.
        return message.TextBody ?? (message.HtmlBody is { } html ? Html(html) : "");
    }

    private static string Pdf(string path)
    {
        using var document = PdfDocument.Open(path);
        return string.Join("\n", document.GetPages().Select(page => ContentOrderTextExtractor.GetText(page, false)));
    }

    private static string Package(string path, Func<string, bool> part)
    {
        using var archive = ZipFile.OpenRead(path);
        // Ordering by name length first puts "sheet2.xml" before "sheet10.xml", and
        // "xl/sharedStrings.xml" (20 characters) before any worksheet.
        return string.Join("\n", archive.Entries.Where(entry => part(entry.FullName))
            .OrderBy(entry => entry.FullName.Length).ThenBy(entry => entry.FullName, StringComparer.Ordinal)
            .Select(entry => XmlText(entry.Open())));
    }

    /// <summary>The text nodes of an XML part (a run's lone space too), with a line break after each paragraph or row.</summary>
    private static string XmlText(Stream stream)
    {
        // A part with a DOCTYPE makes the reader throw instead of processing it.
        using var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit });
        var text = new StringBuilder();
        // Holds the local name of the element whose start tag was the previous node, so whitespace
        // directly inside a "t" element is kept.
        string? opened = null;
        while (reader.Read())
        {
            if (reader.NodeType is XmlNodeType.Text or XmlNodeType.SignificantWhitespace ||
                reader.NodeType == XmlNodeType.Whitespace && opened == "t") text.Append(reader.Value);
            else if (reader.NodeType == XmlNodeType.EndElement && reader.LocalName is "p" or "row" or "si" or "h") text.Append('\n');
            else if (reader.NodeType == XmlNodeType.Element && reader.LocalName is "tab" or "c") text.Append(reader.LocalName == "tab" ? '\t' : ' ');
            // Reset on every other node, so only the node right after a start tag sees it.
            opened = reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement ? reader.LocalName : null;
        }
        return text.ToString().Trim();
    }
}
