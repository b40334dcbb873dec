/*
 * Extracts searchable plain text from DOCX, XLSX, PPTX and PDF attachments. Extract holds a worker
 * slot while it waits synchronously on ExtractInChildAsync. Run reads the raw bytes from stdin,
 * picks the PDF or Office reader, and writes a length-prefixed UTF-8 reply to stdout. Every reader
 * adds text through Append, which caps output at 262,144 characters, and each reader returns true
 * when its text is incomplete.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;
using DocumentFormat.OpenXml.Packaging;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using SelveNex.LocalStore;

namespace SelveNex.Intelligence;

/// Runs bounded OOXML/PDF parsing outside the mail process. Raw attachment bytes cross stdin,
/// normalized UTF-8 crosses stdout.
internal static partial class SearchDocumentWorker
{
    internal const string Argument = "--extract-local-search-text";
    private const int MaxWireBytes = 1024 * 1024;

    internal static SearchAttachmentText Extract(string format, byte[] data, CancellationToken token)
    {
        // The slot is released by the using declaration when the result returns or an exception
        // escapes.
        using var slot = LocalIndexResources.EnterDocumentWorker(token);
        return ExtractInChildAsync(format, data, token).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Returns 0 once a reply is written, and 2 for an unsupported format, input over 25 MiB or any
    /// exception, so a malformed file yields no partial text.
    /// </summary>
    internal static int Run(string format)
    {
        try
        {
            if (format is not ("docx" or "xlsx" or "pptx" or "pdf")) return 2;
            using Stream input = Console.OpenStandardInput();
            using MemoryStream data = new();
            byte[] buffer = new byte[64 * 1024];
            int read;
            while ((read = input.Read(buffer)) > 0)
            {
                // The check runs before each write, so the buffer never exceeds 25 MiB: with
                // exactly 25 MiB held, one more byte returns 2.
                if (data.Length + read > 25L * 1024 * 1024) return 2;
                data.Write(buffer, 0, read);
            }
            data.Position = 0;
            StringBuilder text = new();
            bool complete = !(format == "pdf" ? ReadPdf(data, text) : ReadOffice(format, data, text));
            byte[] result = Encoding.UTF8.GetBytes(text.ToString());
            using BinaryWriter writer = new(Console.OpenStandardOutput());
            writer.Write(result.Length);
            writer.Write((byte)(complete ? 1 : 0));
            writer.Write(result);
            return 0;
        }
        catch (Exception) { return 2; }
    }

    /// <summary>
    /// Adds as much of text as fits under the cap and returns true when any of it was cut, which
    /// callers treat as a signal to stop. With 262,140 characters held, a 10-character string adds
    /// 4 and returns true. Once the cap is reached, only an empty string returns false.
    /// </summary>
    private static bool Append(StringBuilder output, string text)
    {
        int take = Math.Min(text.Length, 256 * 1024 - output.Length);
        output.Append(text.AsSpan(0, take));
        return take < text.Length;
    }

    private static bool ReadPdf(Stream data, StringBuilder output)
    {
        using PdfDocument document = PdfDocument.Open(data);
        bool incomplete = false;
        foreach (var page in document.GetPages())
        {
            // Pages past 500 stop extraction and mark the result incomplete.
            if (page.Number > 500) return true;
            string pageText = ContentOrderTextExtractor.GetText(page, false);
            // A page without text, such as a scanned image, marks the result incomplete, but later
            // pages are still read.
            if (string.IsNullOrWhiteSpace(pageText)) incomplete = true;
            if (Append(output, pageText) || Append(output, "\n")) return true;
        }
        return incomplete;
    }

    private static bool ReadOffice(string format, Stream data, StringBuilder output)
    {
        // The archive's declared entry count and uncompressed sizes are checked before the OpenXML
        // SDK opens the package. More than 2,000 entries or 50 MiB throws, which Run turns into
        // exit code 2. Because leaveOpen is set, data stays usable and can be rewound for the
        // second open.
        using (System.IO.Compression.ZipArchive archive =
            new(data, System.IO.Compression.ZipArchiveMode.Read, leaveOpen: true))
            if (archive.Entries.Count > 2_000 || archive.Entries.Sum(e => e.Length) > 50L * 1024 * 1024)
                throw new InvalidDataException();
        data.Position = 0;
        var settings = new DocumentFormat.OpenXml.Packaging.OpenSettings { MaxCharactersInPart = 12_000_000 };
        using OpenXmlPackage package = format switch
        {
            "docx" => WordprocessingDocument.Open(data, isEditable: false, settings),
            "xlsx" => SpreadsheetDocument.Open(data, isEditable: false, settings),
            _ => PresentationDocument.Open(data, isEditable: false, settings),
        };
        if (package is SpreadsheetDocument spreadsheet &&
            spreadsheet.WorkbookPart is { } book) return ReadSpreadsheet(book, output);
        foreach (var part in TextParts(package))
        {
            using Stream stream = part.GetStream(FileMode.Open, FileAccess.Read);
            XmlReaderSettings readerSettings = new()
            {
                XmlResolver = null, DtdProcessing = DtdProcessing.Prohibit,
                MaxCharactersInDocument = settings.MaxCharactersInPart,
            };
            using XmlReader reader = XmlReader.Create(stream, readerSettings);
            // Holds the depth of the open t or v element, or -1 outside one. Only text read while
            // it is set is appended, and an end tag reports the same depth as its start tag, which
            // clears it.
            int blockedDepth = -1;
            while (reader.Read())
            {
                bool blocked = reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement &&
                    reader.LocalName is "t" or "v";
                if (blocked) blockedDepth = reader.Depth;
                else if (reader.NodeType == XmlNodeType.EndElement)
                {
                    if (reader.Depth == blockedDepth) blockedDepth = -1;
                    // Closing a paragraph, shared-string item or cell ends a line.
                    if (reader.LocalName is "p" or "si" or "c" && Append(output, "\n")) return true;
                }
                else if (blockedDepth >= 0 && reader.NodeType is XmlNodeType.Text or XmlNodeType.CDATA or XmlNodeType.Whitespace or XmlNodeType.SignificantWhitespace &&
                    Append(output, reader.Value)) return true;
            }
            if (Append(output, "\n")) return true;
        }
        return false;
    }

    private static bool ReadSpreadsheet(WorkbookPart book, StringBuilder output)
    {
        // Cells of type s hold only an index into this list, so shared strings are loaded first,
        // in document order.
        List<string> shared = [];
        if (book.SharedStringTablePart is { } sharedPart)
        {
            using Stream stream = sharedPart.GetStream(FileMode.Open, FileAccess.Read);
            using XmlReader reader = SafeXml(stream);
            while (reader.Read())
                if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "si")
                {
                    using var item = reader.ReadSubtree();
                    shared.Add(ReadElements(item, "t"));
                }
        }
        foreach (var sheetPart in book.WorksheetParts)
        {
            using Stream stream = sheetPart.GetStream(FileMode.Open, FileAccess.Read);
            using XmlReader reader = SafeXml(stream);
            while (reader.Read())
                if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "c")
                {
                    string? type = reader.GetAttribute("t");
                    using var cell = reader.ReadSubtree();
                    // Inline-string cells keep their text in t elements; all other cells,
                    // including formula results, keep it in v.
                    string value = ReadElements(cell, type == "inlineStr" ? "t" : "v");
                    if (type == "s")
                    {
                        // NumberStyles.None rejects signs and spaces. An index of 7 with only 5
                        // shared strings throws instead of reading past the list.
                        if (!int.TryParse(value, System.Globalization.NumberStyles.None,
                            System.Globalization.CultureInfo.InvariantCulture, out int index) ||
                            index < 0 || index >= shared.Count)
                            throw new InvalidDataException();
                        value = shared[index];
                    }
                    if (Append(output, value) || Append(output, "\n")) return true;
                }
        }
        return false;
    }

    private static XmlReader SafeXml(Stream input) => XmlReader.Create(input, new() {
        DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null,
        MaxCharactersInDocument = 12_000_000,
    });

    /// <summary>
    /// Concatenates the text of every element with the given local name. Callers pass a subtree, so
    /// reading stops at the end of one si or c element.
    /// </summary>
    private static string ReadElements(XmlReader reader, string element)
    {
        StringBuilder builder = new();
        while (reader.Read())
            if (reader.NodeType == XmlNodeType.Element && reader.LocalName == element)
                builder.Append(reader.ReadString());
        return builder.ToString();
    }

    private static IEnumerable<OpenXmlPart> TextParts(OpenXmlPackage package)
    {
        // Word text comes from the body, then headers, footers, footnotes and endnotes. Slides are
        // each followed by their notes. Any other package, including a workbook without a workbook
        // part, throws.
        if (package is WordprocessingDocument { MainDocumentPart: { } word })
        {
            yield return word;
            foreach (var header in word.HeaderParts) yield return header;
            foreach (var footer in word.FooterParts) yield return footer;
            if (word.FootnotesPart is { } footnotes) yield return footnotes;
            if (word.EndnotesPart is { } endnotes) yield return endnotes;
        }
        else if (package is PresentationDocument { PresentationPart: { } presentation })
        foreach (var slide in presentation.SlideParts)
        {
            yield return slide;
            if (slide.NotesSlidePart is { } notes) yield return notes;
        }
        else throw new InvalidDataException();
    }
}
