/*
 * Defines the immutable document model that exporters consume: runs of formatted text, blocks that
 * group runs under a kind, and a graph of ordered blocks. The graph computes its character count
 * and a content fingerprint once, in the constructor. Constructors copy the caller's sequences
 * into arrays, so later changes to those collections do not reach the graph. The file also
 * declares the export service contract and a helper that turns a user-supplied name into an
 * attachment base name.
 */
using System.Security.Cryptography;
using System.Text;

namespace Ixberex.Documents;

public enum IxberexDocumentExportFormat
{
    Pdf,
    WordOpenXml,
    Markdown,
    Html,
    PlainText
}

public enum IxberexDocumentBlockKind
{
    Paragraph,
    Heading,
    BulletedListItem,
    NumberedListItem
}

/// <summary>A run of text with one formatting; a non-null Hyperlink makes it a link.</summary>
public sealed record IxberexDocumentRun
{
    /// <summary>
    /// The strong parameter sets Bold; the hyperlink is stored as given, and an empty string counts
    /// as a value distinct from null.
    /// </summary>
    public IxberexDocumentRun(string text, bool strong = false, bool italic = false, bool underline = false,
        string? hyperlink = null)
    {
        Text = text ?? throw new ArgumentNullException(nameof(text));
        Bold = strong;
        Italic = italic;
        Underline = underline;
        Hyperlink = hyperlink;
    }

    public string Text { get; }
    public bool Bold { get; }
    public bool Italic { get; }
    public bool Underline { get; }
    public string? Hyperlink { get; }
}

/// <summary>A paragraph, heading or list item made of runs.</summary>
public sealed class IxberexDocumentBlock
{
    public IxberexDocumentBlock(IxberexDocumentBlockKind kind, IEnumerable<IxberexDocumentRun> runs,
        int headingLevel = 0, int listLevel = 0)
    {
        ArgumentNullException.ThrowIfNull(runs);
        // Enum.IsDefined rejects cast values outside the declared kinds. Heading and list levels
        // are stored unchecked, and the text serializer clamps them when writing.
        if (!Enum.IsDefined(kind))
            throw new ArgumentOutOfRangeException(nameof(kind));
        Kind = kind;
        Runs = runs.ToArray();
        HeadingLevel = headingLevel;
        ListLevel = listLevel;
    }

    public IxberexDocumentBlockKind Kind { get; }
    public IReadOnlyList<IxberexDocumentRun> Runs { get; }
    public int HeadingLevel { get; }
    public int ListLevel { get; }
}

/// <summary>An immutable document: an ordered list of blocks.</summary>
public sealed class IxberexDocumentGraph
{
    public static IxberexDocumentGraph Empty { get; } = new([]);

    public IxberexDocumentGraph(IEnumerable<IxberexDocumentBlock> blocks)
    {
        ArgumentNullException.ThrowIfNull(blocks);
        Blocks = blocks.ToArray();
        // Summed as long so very large documents cannot overflow. Whitespace counts too, as UTF-16
        // code units.
        CharacterCount = Blocks.Sum(block => block.Runs.Sum(run => (long)run.Text.Length));
        Fingerprint = ComputeFingerprint(Blocks);
    }

    public IReadOnlyList<IxberexDocumentBlock> Blocks { get; }

    /// <summary>True when no block holds any visible text.</summary>
    public bool IsEmpty => Blocks.All(block => block.Runs.All(run => string.IsNullOrWhiteSpace(run.Text)));

    public long CharacterCount { get; }

    /// <summary>SHA-256 over every block and run, the same for equal content in every process.</summary>
    public string Fingerprint { get; }

    /// <summary>
    /// The block header includes the run count, and every field is length-prefixed by Append.
    /// Splitting text differently therefore changes the hash: runs "ab"+"c" and "a"+"bc" differ.
    /// </summary>
    private static string ComputeFingerprint(IReadOnlyList<IxberexDocumentBlock> blocks)
    {
        using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (IxberexDocumentBlock block in blocks)
        {
            Append(hash, $"B{(int)block.Kind}:{block.HeadingLevel}:{block.ListLevel}:{block.Runs.Count}");
            foreach (IxberexDocumentRun run in block.Runs)
            {
                Append(hash, $"R{(run.Bold ? 1 : 0)}{(run.Italic ? 1 : 0)}{(run.Underline ? 1 : 0)}");
                Append(hash, run.Text);
                // "-" versus "+" keeps a null link distinct from an empty one.
                Append(hash, run.Hyperlink is null ? "-" : "+" + run.Hyperlink);
            }
        }
        // Returns 64 uppercase hex characters.
        return Convert.ToHexString(hash.GetHashAndReset());
    }

    private static void Append(IncrementalHash hash, string value)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(value);
        // A 4-byte length prefix before each field's UTF-8 bytes marks where that field ends.
        hash.AppendData(BitConverter.GetBytes(bytes.Length));
        hash.AppendData(bytes);
    }
}

public interface IIxberexDocumentExportService
{
    ValueTask<IxberexGeneratedDocument> ExportAsync(IxberexDocumentExportRequest request,
        CancellationToken cancellationToken = default);
}

public static class IxberexDocumentFileName
{
    public const string DefaultBaseName = "Document";
    private const int MaximumLength = 120;

    /// <summary>
    /// Makes a safe attachment base name: path and reserved characters become '_', surrounding
    /// blanks and dots go, the length is capped, and a blank name becomes "Document".
    /// </summary>
    public static string NormalizeBaseName(string? baseName)
    {
        // The explicit list adds the reserved characters on top of the platform's own invalid set.
        char[] invalid = Path.GetInvalidFileNameChars().Concat(['/', '\\', ':', '*', '?', '"', '<', '>', '|']).ToArray();
        string cleaned = new((baseName ?? string.Empty)
            .Select(ch => char.IsControl(ch) || invalid.Contains(ch) ? '_' : ch).ToArray());
        // Blanks and dots are stripped from both ends, so "  ..Q3 notes.. " becomes "Q3 notes".
        cleaned = cleaned.Trim().Trim('.').Trim();
        if (cleaned.Length > MaximumLength)
            cleaned = cleaned[..MaximumLength].TrimEnd('.', ' ');
        // A name left with only underscores, such as "???" turned into "___", falls back to the
        // default. Other names keep their underscores.
        return cleaned.Trim('_').Length == 0 ? DefaultBaseName : cleaned;
    }
}
