/*
 * Runs during a paste of XAML or a XAML package and removes explicit foreground brushes that point
 * at the app's own theme text colours. Plain XAML is edited in memory; a package is copied into a
 * new zip whose Xaml/Document.xaml entry is rewritten. When nothing matches, or a listed exception
 * is thrown, the original data object is left unchanged.
 */
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Windows;
using System.Xml;
using System.Xml.Linq;

namespace SelveNex.Preview;

static class ComposerPasteTheme
{
    static readonly XNamespace Wpf = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";
    const int MaximumMarkupBytes = 8 * 1024 * 1024;
    const int MaximumPackageBytes = 32 * 1024 * 1024;
    const string DocumentPart = "Xaml/Document.xaml";
    const string DraftTextResource = "{DynamicResource Mail.Color.Text}";

    internal static void UseDraftForeground(object? sender, DataObjectPastingEventArgs args)
    {
        var format = args.FormatToApply;
        // All other formats pass through untouched.
        if (format != DataFormats.Xaml && format != DataFormats.XamlPackage) return;
        try
        {
            var data = args.DataObject.GetData(format, false);
            // The substring test skips parsing for XAML that cannot contain a matching resource
            // reference.
            object? replacement = data switch
            {
                string xaml when format == DataFormats.Xaml && xaml.Length <= MaximumMarkupBytes && (xaml.Contains("{DynamicResource Color.", StringComparison.Ordinal) || xaml.Contains(DraftTextResource, StringComparison.Ordinal))
                    => StripSourceForeground(new StringReader(xaml))?.ToString(SaveOptions.DisableFormatting),
                Stream package when format == DataFormats.XamlPackage => RewritePackage(package),
                _ => null
            };
            // The replacement data object carries only the rewritten format, with automatic
            // conversion turned off.
            if (replacement is not null) args.DataObject = new DataObject(format, replacement, false);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or XmlException or ExternalException or ArgumentException or NotSupportedException) { }
    }

    static MemoryStream? RewritePackage(Stream source)
    {
        // A package must be seekable because it is read twice; the caller's position is restored
        // in finally.
        if (!source.CanSeek || source.Length > MaximumPackageBytes) return null;
        var position = source.Position;
        try
        {
            source.Position = 0;
            XElement? document;
            // leaveOpen keeps disposal of the archive from closing the source stream, which
            // belongs to the data object.
            using (var archive = new ZipArchive(source, ZipArchiveMode.Read, true))
            {
                var entry = archive.GetEntry(DocumentPart);
                if (entry is null || entry.Length > MaximumMarkupBytes) return null;
                document = StripSourceForeground(new StreamReader(entry.Open()));
            }
            if (document is null) return null;
            source.Position = 0;
            // The cast to int is within range because the length was capped at 32 MB above.
            var replacement = new MemoryStream((int)source.Length);
            try
            {
                source.CopyTo(replacement);
                replacement.Position = 0;
                using (var archive = new ZipArchive(replacement, ZipArchiveMode.Update, true))
                using (var part = archive.GetEntry(DocumentPart)!.Open())
                {
                    // Truncating the entry first keeps bytes from the longer old document from
                    // trailing the new, shorter one.
                    part.SetLength(0);
                    document.Save(part, SaveOptions.DisableFormatting);
                }
                replacement.Position = 0;
                return replacement;
            }
            catch
            {
                replacement.Dispose();
                throw;
            }
        }
        finally { source.Position = position; }
    }

    /// <summary>
    /// DTDs are refused and the character count is capped before loading; only a Span or Section
    /// root is processed.
    /// </summary>
    static XElement? StripSourceForeground(TextReader input)
    {
        using (input)
        using (var reader = XmlReader.Create(input, new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            MaxCharactersInDocument = MaximumMarkupBytes
        }))
        {
            var root = XElement.Load(reader, LoadOptions.PreserveWhitespace);
            if (root.Name != Wpf + "Span" && root.Name != Wpf + "Section") return null;

            // Matches a brush only when it is the sole child of its parent's Foreground property
            // element, e.g. <Run><Run.Foreground><SolidColorBrush Color="{DynamicResource
            // Color.TextMuted}"/></Run.Foreground></Run>.
            var source = root.Descendants(Wpf + "SolidColorBrush")
                .Where(brush => IsSourceTextColor((string?)brush.Attribute("Color"))
                    && brush.Parent is { } foreground
                    && foreground.Parent is { } inline
                    && foreground.Name == Wpf + inline.Name.LocalName + ".Foreground"
                    && !foreground.Elements().Skip(1).Any())
                .Select(brush => brush.Parent!)
                .ToArray();
            // Returning null when nothing matched lets callers keep the original data.
            if (source.Length == 0) return null;

            // Matches were collected with ToArray first because removing nodes while the lazy
            // Descendants query is still running can skip nodes.
            foreach (var foreground in source)
            {
                foreground.Remove();
            }
            return root;
        }
    }

    static bool IsSourceTextColor(string? value) => value is DraftTextResource
        or "{DynamicResource Color.TextMuted}"
        or "{DynamicResource Color.TextPrimary}"
        or "{DynamicResource Color.TextStrong}"
        or "{DynamicResource Color.SyntaxType}"
        or "{DynamicResource Color.TextSecondary}"
        or "{DynamicResource Color.SyntaxKeyword}"
        or "{DynamicResource Color.SyntaxComment}"
        or "{DynamicResource Color.CodeForeground}"
        or "{DynamicResource Color.SyntaxFunction}"
        or "{DynamicResource Color.SyntaxOperator}"
        or "{DynamicResource Color.SyntaxProperty}"
        or "{DynamicResource Color.AccentBright}"
        or "{DynamicResource Color.SyntaxString}"
        or "{DynamicResource Color.SyntaxNumber}";
}
