/*
 * Exports one shared sample document to each supported format and reads the produced bytes back to
 * check them. PDF is read with PdfPig's word and hyperlink readers, and Word with the Open XML
 * SDK's paragraphs, runs, relationships and numbering. Markdown, HTML and plain text are compared
 * exactly as UTF-8 text. Each call builds a new export service, so the tests share no state. The
 * sample covers inline formatting, characters that each format must escape, non-ASCII text, a
 * heading without a level and both list kinds. The last test checks that blank content is refused
 * and that the base name is cleaned up.
 */
using System.Text;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Ixberex.Documents;
using UglyToad.PdfPig;

namespace SelveNex.Tests.Documents;

public sealed class DocumentExportTests
{
    /// <summary>
    /// The query string holds an '&amp;', so the outputs show where the ampersand is escaped (HTML
    /// writes &amp;amp; inside href) and where it is kept as it stands (Markdown, plain text, the
    /// Word relationship target).
    /// </summary>
    private const string Link = "https://example.com/plan?a=1&b=2";

    // A heading, two paragraphs (bold, italic, underline, a link, characters to escape), a heading
    // with no level (written as level 3), then a bulleted and a numbered list item.
    private static readonly IxberexDocumentGraph Sample = new(
    [
        new(IxberexDocumentBlockKind.Heading, [new("Quarterly plan")], headingLevel: 1),
        new(IxberexDocumentBlockKind.Paragraph,
        [
            new("Costs are "), new("down", strong: true), new(", sales "), new("up", italic: true),
            new(" and R&D <stays> "), new("flat", underline: true), new(".")
        ]),
        new(IxberexDocumentBlockKind.Paragraph, [new("Read "), new("the plan", hyperlink: Link), new(" today — ευχαριστώ.")]),
        new(IxberexDocumentBlockKind.Heading, [new("Next steps")]),
        new(IxberexDocumentBlockKind.BulletedListItem, [new("Hire two people")]),
        new(IxberexDocumentBlockKind.NumberedListItem, [new("Ship the release")])
    ]);

    /// <summary>
    /// A null document falls back to the sample, and the base name defaults to "Q3 plan". Each
    /// format appends its own extension, so the PDF is named "Q3 plan.pdf".
    /// </summary>
    private static async Task<IxberexGeneratedDocument> ExportAsync(IxberexDocumentExportFormat format,
        IxberexDocumentGraph? document = null, string baseName = "Q3 plan") =>
        await new IxberexDocumentExportService().ExportAsync(
            new IxberexDocumentExportRequest(document ?? Sample, format, baseName));

    [Fact]
    public async Task Pdf_export_holds_every_block_and_the_link()
    {
        IxberexGeneratedDocument generated = await ExportAsync(IxberexDocumentExportFormat.Pdf);

        Assert.Equal("Q3 plan.pdf", generated.FileName);
        Assert.Equal("application/pdf", generated.ContentType);
        using PdfDocument pdf = PdfDocument.Open(generated.CopyBytes());
        // Assert.Single also proves that the short sample fits on one page.
        var page = Assert.Single(pdf.GetPages());
        // PdfPig splits text on whitespace, so joining the words with single spaces rebuilds the
        // wording however the styled runs were placed. The checks below therefore test wording and
        // order, not layout.
        string text = string.Join(" ", page.GetWords().Select(word => word.Text));
        Assert.Contains("Quarterly plan", text);
        Assert.Contains("Costs are down, sales up and R&D <stays> flat.", text);
        Assert.Contains("Read the plan today — ευχαριστώ.", text);
        Assert.Contains("Next steps", text);
        Assert.Contains("Hire two people", text);
        // The numbered item's marker is drawn as text, so "1." shows up as a word. The bullet item
        // is checked only for its wording.
        Assert.Contains("1. Ship the release", text);
        // Exactly one link annotation is expected, and its URI keeps the raw '&'.
        Assert.Equal(Link, Assert.Single(page.GetHyperlinks()).Uri);
    }

    [Fact]
    public async Task Word_export_carries_styles_numbering_formatting_and_link()
    {
        IxberexGeneratedDocument generated = await ExportAsync(IxberexDocumentExportFormat.WordOpenXml);

        Assert.Equal("Q3 plan.docx", generated.FileName);
        using WordprocessingDocument word = WordprocessingDocument.Open(new MemoryStream(generated.CopyBytes()), false);
        MainDocumentPart main = word.MainDocumentPart!;
        Paragraph[] paragraphs = main.Document!.Body!.Elements<Paragraph>().ToArray();
        // Each block becomes one body paragraph, so the indices below follow the sample's block
        // order.
        Assert.Equal(6, paragraphs.Length);
        Assert.Equal("Heading1", paragraphs[0].ParagraphProperties?.ParagraphStyleId?.Val?.Value);
        Assert.Equal("Quarterly plan", paragraphs[0].InnerText);

        // Single throws on zero or several matches, so this lookup also proves that each styled
        // span became exactly one run.
        Run Find(string text) => paragraphs[1].Elements<Run>().Single(run => run.InnerText == text);
        Assert.NotNull(Find("down").RunProperties?.Bold);
        // The plain run has no Bold element at all, or no run properties, rather than a Bold set
        // to false.
        Assert.Null(Find("Costs are ").RunProperties?.Bold);
        Assert.NotNull(Find("up").RunProperties?.Italic);
        Assert.Equal(UnderlineValues.Single, Find("flat").RunProperties?.Underline?.Val?.Value);
        // InnerText holds the raw characters; escaping '&' and '<' is left to the XML writer.
        Assert.Equal("Costs are down, sales up and R&D <stays> flat.", paragraphs[1].InnerText);

        Hyperlink hyperlink = paragraphs[2].Elements<Hyperlink>().Single();
        Assert.Equal("the plan", hyperlink.InnerText);
        // The hyperlink element holds only a relationship id. The target URI is stored in the main
        // part's hyperlink relationships and is found by that id.
        Assert.Equal(new Uri(Link), main.HyperlinkRelationships.Single(link => link.Id == hyperlink.Id).Uri);
        // A relative link, as the composer's document editor keeps one pasted in, is written as it stands.
        IxberexGeneratedDocument relative = await ExportAsync(IxberexDocumentExportFormat.WordOpenXml,
            new([new(IxberexDocumentBlockKind.Paragraph, [new("notes", hyperlink: "notes/plan.html")])]));
        using WordprocessingDocument relativeWord = WordprocessingDocument.Open(new MemoryStream(relative.CopyBytes()), false);
        // OriginalString is compared because a relative Uri has no absolute form.
        Assert.Equal("notes/plan.html", relativeWord.MainDocumentPart!.HyperlinkRelationships.Single().Uri.OriginalString);

        Numbering numbering = main.NumberingDefinitionsPart!.Numbering!;
        // Follows the numbering chain: the paragraph's numbering id selects an instance, whose
        // abstract id selects a definition, and that definition's level-0 format tells bullets
        // from decimals.
        NumberFormatValues FormatOf(Paragraph paragraph)
        {
            int id = paragraph.ParagraphProperties!.NumberingProperties!.NumberingId!.Val!.Value;
            int abstractId = numbering.Elements<NumberingInstance>().Single(n => n.NumberID!.Value == id)
                .AbstractNumId!.Val!.Value;
            return numbering.Elements<AbstractNum>().Single(a => a.AbstractNumberId!.Value == abstractId)
                .Elements<Level>().Single(l => l.LevelIndex!.Value == 0).NumberingFormat!.Val!.Value;
        }
        // The heading that was built without a level is written with the Heading3 style.
        Assert.Equal("Heading3", paragraphs[3].ParagraphProperties?.ParagraphStyleId?.Val?.Value);
        Assert.Equal(NumberFormatValues.Bullet, FormatOf(paragraphs[4]));
        Assert.Equal(NumberFormatValues.Decimal, FormatOf(paragraphs[5]));
        // Unlike PDF and plain text, the Word text carries no "1." prefix, because Word draws the
        // number from the numbering definition.
        Assert.Equal("Ship the release", paragraphs[5].InnerText);
    }

    /// <summary>
    /// The raw string literals strip their common indentation. The final blank line in each means
    /// the expected output ends with a newline.
    /// </summary>
    [Theory]
    [InlineData(IxberexDocumentExportFormat.Markdown, "Q3 plan.md", "text/markdown", """
        # Quarterly plan

        Costs are **down**, sales *up* and R&D \<stays\> <u>flat</u>.

        Read [the plan](https://example.com/plan?a=1&b=2) today — ευχαριστώ.

        ### Next steps

        - Hire two people
        1. Ship the release

        """)]
    [InlineData(IxberexDocumentExportFormat.Html, "Q3 plan.html", "text/html", """
        <!DOCTYPE html>
        <html>
        <head>
        <meta charset="utf-8">
        <title>Q3 plan</title>
        </head>
        <body>
        <h1>Quarterly plan</h1>
        <p>Costs are <strong>down</strong>, sales <em>up</em> and R&amp;D &lt;stays&gt; <u>flat</u>.</p>
        <p>Read <a href="https://example.com/plan?a=1&amp;b=2">the plan</a> today — ευχαριστώ.</p>
        <h3>Next steps</h3>
        <ul>
        <li>Hire two people</li>
        </ul>
        <ol>
        <li>Ship the release</li>
        </ol>
        </body>
        </html>

        """)]
    [InlineData(IxberexDocumentExportFormat.PlainText, "Q3 plan.txt", "text/plain", """
        Quarterly plan

        Costs are down, sales up and R&D <stays> flat.

        Read the plan (https://example.com/plan?a=1&b=2) today — ευχαριστώ.

        Next steps

        - Hire two people
        1. Ship the release

        """)]
    public async Task Text_exports_write_the_expected_utf8_text(IxberexDocumentExportFormat format,
        string fileName, string contentType, string expected)
    {
        IxberexGeneratedDocument generated = await ExportAsync(format);

        Assert.Equal(fileName, generated.FileName);
        Assert.Equal(contentType, generated.ContentType);
        // The expected text is normalised to LF so the test source's own line endings do not
        // matter. Any CRLF or byte-order mark in the output would make the decoded string differ
        // and fail.
        Assert.Equal(expected.ReplaceLineEndings("\n"), Encoding.UTF8.GetString(generated.CopyBytes()));
    }

    [Fact]
    public async Task Export_refuses_an_empty_document_and_normalizes_the_base_name()
    {
        // Content made only of spaces and a newline counts as empty.
        IxberexDocumentGraph blank = new([new(IxberexDocumentBlockKind.Paragraph, [new("  \n ")])]);
        // Blank content throws InvalidOperationException instead of producing an empty file.
        await Assert.ThrowsAsync<InvalidOperationException>(
            async () => await ExportAsync(IxberexDocumentExportFormat.Pdf, blank));

        // Worked example: " Q3/plan: draft. " becomes "Q3_plan_ draft". The outer spaces and
        // trailing dot are dropped, '/' and ':' each become '_', and the inner space is kept.
        Assert.Equal("Q3_plan_ draft.txt",
            (await ExportAsync(IxberexDocumentExportFormat.PlainText, baseName: " Q3/plan: draft. ")).FileName);
        // A base name of only spaces and question marks falls back to "Document".
        Assert.Equal("Document.md", (await ExportAsync(IxberexDocumentExportFormat.Markdown, baseName: " ?? ")).FileName);
    }
}
