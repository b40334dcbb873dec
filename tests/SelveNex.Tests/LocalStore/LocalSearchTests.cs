/*
 * Tests the local saved-mail search: the query grammar against a seeded store, paging and the
 * hiding of deleted and replaced originals, the per-mailbox search index with its watermark and
 * journal catch-up, and reading text out of attachments. SeedAsync fills a TempStore with four
 * messages that each differ in one searchable property, Subjects runs a query and returns the hit
 * subjects in a fixed order, and Document builds a small file of each attachment format holding
 * the given words.
 */
using System.Text;
using System.Text.Json;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using SelveNex.Intelligence;
using SelveNex.LocalStore;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using W = DocumentFormat.OpenXml.Wordprocessing;
using S = DocumentFormat.OpenXml.Spreadsheet;
using P = DocumentFormat.OpenXml.Presentation;
using A = DocumentFormat.OpenXml.Drawing;

namespace SelveNex.Tests.LocalStore;

public sealed class LocalSearchTests
{
    /// <summary>
    /// Builds a search request from the phrase, an empty list, the deleted flag and an optional
    /// folder list.
    /// </summary>
    static RetainedSearchRequest Query(string phrase, bool deleted = false, string[]? folders = null) =>
        new(phrase, [], deleted, folders);

    /// <summary>
    /// Subjects are sorted ordinally, so the assertions do not depend on the order the store
    /// returns hits in; an indexed scope, when given, is handed to the search alongside the query.
    /// </summary>
    static async Task<string[]> Subjects(TempStore temp, string phrase, bool deleted = false, IndexSearchScope? indexed = null)
        => (await temp.Store.SearchAsync(temp.Account, Query(phrase, deleted), null, default, indexed, false, temp.Box))
            .Hits.Select(h => h.Subject).Order(StringComparer.Ordinal).ToArray();

    static async Task<TempStore> SeedAsync()
    {
        var temp = await TempStore.OpenAsync();
        // Each message differs in one property: alice is unread with an X-Tag header, bob has an
        // early fixed date, carol is in Archive with a 3000-character body, and dave is in Junk.
        await temp.Store.ImportBatchAsync([
            temp.Message("1", "alice@example.com", "Quarterly report", "numbers inside", unread: true, extraHeaders: "X-Tag: blue\r\n"),
            temp.Message("2", "bob@example.com", "Lunch", "pizza", received: new(2024, 1, 10, 12, 0, 0, TimeSpan.Zero)),
            temp.Message("3", "carol@example.com", "Archived plan", new string('z', 3000), folder: LocalMailFolder.Archive),
            temp.Message("4", "dave@example.com", "Old junk", "spam", folder: LocalMailFolder.Junk)], default);
        return temp;
    }

    [Fact]
    public async Task SearchesSavedMailWithTheQueryGrammar()
    {
        await using var temp = await SeedAsync();
        Assert.Equal(["Quarterly report"], await Subjects(temp, "from:alice@example.com"));
        Assert.Equal(["Quarterly report"], await Subjects(temp, "is:unread"));
        Assert.Equal(["Quarterly report"], await Subjects(temp, "header:X-Tag=blue"));
        Assert.Equal(["Quarterly report"], await Subjects(temp, "exists:x-tag"));
        // The 3000-character body puts only Archived plan over 2KB; the other three bodies are a
        // few bytes and fall under it.
        Assert.Equal(["Archived plan"], await Subjects(temp, "larger:2KB"));
        Assert.Equal(["Lunch", "Old junk", "Quarterly report"], await Subjects(temp, "smaller:2KB"));
        // Lunch, dated 2024-01-10, is the only message before the cut; the assertion on the next
        // line shows the other three take a default date after 2024-02-01.
        Assert.Equal(["Lunch"], await Subjects(temp, "before:2024-02-01"));
        Assert.Equal(["Archived plan", "Old junk", "Quarterly report"], await Subjects(temp, "after:2024-02-01"));
        Assert.Equal(["Archived plan"], await Subjects(temp, "folder:Archive"));
        // A bare word matches body text: only Lunch contains pizza.
        Assert.Equal(["Lunch"], await Subjects(temp, "pizza"));
        // Parse rejects an unknown is: value, a range whose after date lies past its before date,
        // and a header: term with no = sign.
        Assert.Throws<ArgumentException>(() => LocalSearchQuery.Parse(Query("is:maybe")));
        Assert.Throws<ArgumentException>(() => LocalSearchQuery.Parse(Query("after:2024-02-01 before:2024-01-01")));
        Assert.Throws<ArgumentException>(() => LocalSearchQuery.Parse(Query("header:novalue")));
    }

    [Fact]
    public async Task PagesSearchesAndHidesDeletedAndReplacedOriginals()
    {
        await using var temp = await TempStore.OpenAsync();
        var store = temp.Store;
        // Sixty messages in two batches of 30; a page holds 50, so the second page holds the
        // remaining 10 and has no further cursor.
        for (var batch = 0; batch < 2; batch++)
            await store.ImportBatchAsync(Enumerable.Range(0, 30).Select(i => temp.Message($"p{batch}-{i}", "p@example.com", $"Page {batch}-{i}")).ToArray(), default);
        var first = await store.SearchAsync(temp.Account, Query("from:p@example.com"));
        Assert.Equal(50, first.Hits.Count);
        var second = await store.SearchAsync(temp.Account, Query("from:p@example.com"), first.Next);
        Assert.Equal(10, second.Hits.Count);
        Assert.Null(second.Next);
        Assert.Empty(first.Hits.Select(h => h.Id).Intersect(second.Hits.Select(h => h.Id)));

        // Three messages from one sender: an original that a copy replaces, the copy itself and
        // one that is deleted.
        var original = await store.ImportAsync(temp.Message("orig", "o@example.com", "Moved"));
        var replacement = await store.ImportAsync(temp.Message("copy", "o@example.com", "Moved"));
        var binned = await store.ImportAsync(temp.Message("bin", "o@example.com", "Binned"));
        await store.MutateAsync(new(temp.Account, binned.Id, binned.Version, Guid.NewGuid(), LocalMailMutationKind.Delete));
        await store.MarkSourceReplacedAsync(temp.Account, original.Id, replacement.Id, default);
        // Only the replacement is found; its OriginalId points at itself, and the replaced
        // original and the deleted message stay hidden.
        var hits = (await store.SearchAsync(temp.Account, Query("from:o@example.com"))).Hits;
        Assert.Equal([replacement.Id], hits.Select(h => h.Id));
        Assert.Equal(replacement.Id, hits[0].OriginalId);
        // With deleted mail included the same search returns two hits.
        Assert.Equal(2, (await store.SearchAsync(temp.Account, Query("from:o@example.com", deleted: true))).Hits.Count);
        Assert.Null(await store.GetVisibleSearchOriginalAsync(temp.Account, original.Id, default));
        var request = Query("from:o@example.com").Snapshot();
        // Given a hit relabelled with the replaced original's id and the real replacement hit,
        // only the replaced original is reported hidden.
        var hidden = await store.HiddenOriginalsAsync(temp.Account, [hits[0] with { Id = original.Id }, hits[0]], request, default);
        Assert.Equal([original.Id], hidden);
        // States are looked up by source id, and source copy maps to the replacement.
        var states = await store.SearchSourceStatesAsync(temp.Account, "test", ["copy"], default);
        Assert.Equal(replacement.Id, states["copy"].OriginalId);
    }

    [Fact]
    public async Task MailboxIndexBuildsCandidatesAndKeepsItsWatermark()
    {
        await using var temp = await SeedAsync();
        var directory = Path.Combine(temp.Root, "index");
        var snapshot = await temp.Store.SearchSnapshotAsync(temp.Account, default);
        using (var index = MailboxSearchIndex.Open(directory, temp.Account, temp.Box.ConnectionId, LocalSearchIndexMode.Private, temp.Protection))
        {
            // A full read with the highest watermark returns all four seeded originals in one
            // page.
            var page = await temp.Store.ReadSearchIndexOriginalsAsync(temp.Box, true, long.MaxValue, false, default);
            Assert.Equal(4, page.Documents.Count);
            Assert.False(page.More);
            // Applying the page with the snapshot's watermark lets Candidates report that
            // watermark back, so a search knows how far the index reaches.
            index.Apply("originals", page.Documents, page.Removed, snapshot.OriginalWatermark, default);
            var terms = LocalSearchQuery.Parse(Query("from:alice@example.com")).CandidateTerms();
            var keys = index.Candidates("originals", terms, 100, out var watermark, default)!;
            Assert.Equal(snapshot.OriginalWatermark, watermark);
            Assert.Equal(watermark, index.Watermark("originals"));
            var alice = (await temp.Store.GetBySourceAsync(temp.Account, "test", "1", default))!;
            // Index keys are message ids in the N format, 32 hex digits with no dashes.
            Assert.Equal([alice.Id.ToString("N")], keys);
            // The scope carries the candidate keys as a JSON array together with the watermark the
            // index had reached.
            var scope = new IndexSearchScope(JsonSerializer.Serialize(keys), 0, watermark);
            Assert.Equal(["Quarterly report"], await Subjects(temp, "from:alice@example.com", indexed: scope));
            // A full count from -1 finds all four originals as index work.
            Assert.Equal(4, (await temp.Store.CountOriginalIndexWorkAsync(temp.Account, true, -1, 0, default)).Total);

            // Catch-up follows the journal: a replaced original leaves the index, its copy joins it.
            var lunch = (await temp.Store.GetBySourceAsync(temp.Account, "test", "2", default))!;
            var copy = await temp.Store.ImportAsync(temp.Message("2b", "bob@example.com", "Lunch", "pizza"));
            await temp.Store.MarkSourceReplacedAsync(temp.Account, lunch.Id, copy.Id, default);
            // Since the watermark there are two pieces of work: Lunch leaves the index and its
            // copy joins it.
            Assert.Equal(2, (await temp.Store.CountOriginalIndexWorkAsync(temp.Account, false, watermark, 0, default)).Total);
            var next = await temp.Store.ReadSearchIndexOriginalsAsync(temp.Box, false, watermark, false, default);
            Assert.Equal([lunch.Id.ToString("N")], next.Removed);
            Assert.Equal([copy.Id.ToString("N")], next.Documents.Select(d => d.Key));
            // Trimming the cache runs while the index is still open, before the using block
            // disposes it.
            index.TrimIdleCache();
        }
        // Files are deleted only after the index is disposed, and Exists then reports none left
        // for this account and connection.
        MailboxSearchIndex.DeleteFiles(directory, temp.Account, temp.Box.ConnectionId);
        Assert.False(MailboxSearchIndex.Exists(directory, temp.Account, temp.Box.ConnectionId));
    }

    [Theory]
    [InlineData("notes.txt", "text/plain")]
    [InlineData("table.csv", "text/csv")]
    [InlineData("letter.docx", "")]
    [InlineData("sheet.xlsx", "")]
    [InlineData("slides.pptx", "")]
    [InlineData("paper.pdf", "application/pdf")]
    public void ReadsAttachmentText(string name, string type)
    {
        // Unavailable counts parts whose text could not be read; zero means the built file was
        // fully read.
        var text = LocalAttachmentText.FromFile(name, type, Document(Path.GetExtension(name), "searchable words"), default);
        Assert.Equal(0, text.Unavailable);
        Assert.Contains("searchable words", string.Join("\n", text.Values));
    }

    [Fact]
    public void ReadsAttachmentTextFromMime()
    {
        // Three parts: a plain body, a CSV attachment and a PNG attachment.
        var mime = Encoding.ASCII.GetBytes("Subject: a\r\nMIME-Version: 1.0\r\nContent-Type: multipart/mixed; boundary=b\r\n\r\n--b\r\nContent-Type: text/plain\r\n\r\nbody\r\n" +
            "--b\r\nContent-Type: text/csv\r\nContent-Disposition: attachment; filename=list.csv\r\n\r\nname,price\r\n--b\r\nContent-Type: image/png\r\nContent-Disposition: attachment; filename=x.png\r\n\r\nxx\r\n--b--\r\n");
        var text = LocalAttachmentText.FromMime(mime, default);
        // Only the CSV attachment's text is returned; the body is not an attachment, and the PNG
        // has no readable text, so it is counted once as unavailable.
        Assert.Equal(["name,price"], text.Values.Select(v => v.Trim()));
        Assert.Equal(1, text.Unavailable);
    }

    /// <summary>
    /// Office files are built with OpenXml and PDF with PdfPig; any other extension gets the words
    /// as UTF-8 bytes. The words need at least one space, because the Word and slide branches read
    /// parts[1].
    /// </summary>
    internal static byte[] Document(string extension, string words)
    {
        using var stream = new MemoryStream();
        // In Word and slides the space between the words stands in a run of its own.
        string[] parts = words.Split(' ', 2);
        switch (extension)
        {
            case ".docx":
                // Preserve keeps the lone space in its run, so the extracted text joins the words
                // with it rather than running them together.
                using (var word = WordprocessingDocument.Create(stream, WordprocessingDocumentType.Document))
                    word.AddMainDocumentPart().Document = new W.Document(new W.Body(new W.Paragraph(new W.Run(new W.Text(parts[0])),
                        new W.Run(new W.Text(" ") { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve }), new W.Run(new W.Text(parts[1])))));
                break;
            case ".xlsx":
                using (var book = SpreadsheetDocument.Create(stream, SpreadsheetDocumentType.Workbook))
                {
                    var part = book.AddWorkbookPart();
                    part.Workbook = new S.Workbook();
                    var sheet = part.AddNewPart<WorksheetPart>();
                    // An inline-string cell keeps the text in the sheet itself, so no
                    // shared-string part is needed.
                    sheet.Worksheet = new S.Worksheet(new S.SheetData(new S.Row(new S.Cell(new S.InlineString(new S.Text(words))) { DataType = S.CellValues.InlineString })));
                    // The sheet is tied to the workbook through the id of the relationship to its
                    // part.
                    part.Workbook.AppendChild(new S.Sheets(new S.Sheet { Id = part.GetIdOfPart(sheet), SheetId = 1, Name = "One" }));
                }
                break;
            case ".pptx":
                using (var deck = PresentationDocument.Create(stream, PresentationDocumentType.Presentation))
                {
                    var part = deck.AddPresentationPart();
                    part.Presentation = new P.Presentation();
                    var slide = part.AddNewPart<SlidePart>();
                    slide.Slide = new P.Slide(new P.CommonSlideData(new P.ShapeTree(new P.Shape(new P.TextBody(
                        new A.BodyProperties(), new A.Paragraph(new A.Run(new A.Text(parts[0])), new A.Run(new A.Text(" ")), new A.Run(new A.Text(parts[1]))))))));
                }
                break;
            case ".pdf":
                var builder = new PdfDocumentBuilder();
                var font = builder.AddStandard14Font(Standard14Font.Helvetica);
                builder.AddPage(PageSize.A4).AddText(words, 12, new UglyToad.PdfPig.Core.PdfPoint(40, 700), font);
                // The PDF builder returns the finished bytes itself, so the memory stream is not
                // used.
                return builder.Build();
            default:
                return Encoding.UTF8.GetBytes(words);
        }
        // The using blocks have closed each package by now, which writes its parts into the stream
        // before the bytes are copied.
        return stream.ToArray();
    }
}
