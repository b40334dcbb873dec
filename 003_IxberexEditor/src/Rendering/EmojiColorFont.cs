/*
 * Reads a font's color-layer table and one palette from its font stream, then turns each listed
 * glyph into a frozen DrawingGroup of filled outlines. FromTypeface finds the tables, decodes the
 * palette and the base and layer records, and gives up if any step fails. GetGlyphDrawing walks a
 * glyph's layer range and fills each outline with either a palette brush or the caller's
 * foreground. Results are cached in two bounded caches: drawings are evicted oldest-first, and
 * brushes are dropped all at once.
 */
using System.Buffers.Binary;
using System.IO;
using System.Windows.Media;

namespace Ixberex.Editor.Rendering;

/// <summary>
/// Decodes format-0 COLR paint records and the selected CPAL entries from a GlyphTypeface.
/// </summary>
internal sealed partial class EmojiColorFont
{
    private const uint ColrTag = 0x434F4C52, CpalTag = 0x4350414C, HeadTag = 0x68656164;
    /// <summary>
    /// Palette index meaning "use the text foreground" instead of a palette entry; any such layer
    /// keeps the glyph's drawing out of the cache.
    /// </summary>
    private const ushort ForegroundPaletteIndex = 0xFFFF;
    private const int MaximumLayersPerGlyph = 256;
    private const int MaximumCachedDrawings = 256, MaximumCachedBrushes = 1024;
    private readonly GlyphTypeface _typeface;
    /// <summary>
    /// Maps a base glyph to its slice of _layers; only records that passed the range checks in
    /// TryReadLayers are present.
    /// </summary>
    private readonly Dictionary<ushort, LayerRange> _glyphs;
    private readonly Layer[] _layers;
    private readonly Color[] _palette;
    private readonly Dictionary<ushort, SolidColorBrush> _paletteBrushes = [];
    private readonly Dictionary<ushort, DrawingGroup> _drawings = [];
    /// <summary>
    /// Holds the keys of _drawings in insertion order, so the oldest drawing is evicted first once
    /// MaximumCachedDrawings is reached.
    /// </summary>
    private readonly Queue<ushort> _drawingOrder = new();
    private EmojiColorFont(GlyphTypeface typeface, Dictionary<ushort, LayerRange> glyphs,
        Layer[] layers, Color[] palette)
    { _typeface = typeface; _glyphs = glyphs; _layers = layers; _palette = palette; }

    /// <summary>
    /// Returns null instead of throwing when the tables are missing, the headers are malformed or
    /// reading fails; a short stream makes ReadExactly raise EndOfStreamException, an IOException,
    /// which is caught here.
    /// </summary>
    internal static EmojiColorFont? FromTypeface(GlyphTypeface typeface)
    {
        try
        {
            using var stream = typeface.GetFontStream();
            if (!TryFindTables(stream, out var colr, out var cpal, out _)) return null;
            var palette = ReadPalette(stream, cpal);
            if (palette is null || !TryReadLayers(stream, colr, out var glyphs, out var layers)) return null;
            return new(typeface, glyphs, layers, palette);
        }
        catch (Exception exception) when (exception is IOException or FormatException
            or UnauthorizedAccessException or NotSupportedException) { return null; }
    }

    internal DrawingGroup? GetGlyphDrawing(ushort glyphIndex, Brush foreground)
    {
        // A cache hit ignores foreground, which holds because only glyphs without foreground
        // layers are ever stored.
        if (_drawings.TryGetValue(glyphIndex, out var cached)) return cached;
        if (!_glyphs.TryGetValue(glyphIndex, out var span)) return null;

        var group = new DrawingGroup();
        var usesText = false;
        for (var index = span.Start; index < span.Start + span.Count; index++)
        {
            var layer = _layers[index];
            // One out-of-range layer rejects the whole glyph instead of drawing part of it, so the
            // caller gets null and can fall back.
            if (layer.GlyphIndex >= _typeface.GlyphCount ||
                (layer.PaletteIndex >= _palette.Length && layer.PaletteIndex != ForegroundPaletteIndex))
                return null;
            var geometry = _typeface.GetGlyphOutline(layer.GlyphIndex, 1, 1);
            // Empty outlines are skipped; if every layer is empty, the glyph returns null below.
            if (geometry.IsEmpty()) continue;
            var usesForeground = layer.PaletteIndex == ForegroundPaletteIndex;
            usesText |= usesForeground;
            // A frozen foreground lets the group be frozen, and later changes to the caller's
            // brush do not reach it.
            var fill = usesForeground
                ? (Brush)foreground.GetCurrentValueAsFrozen() : GetPaletteBrush(layer.PaletteIndex);
            group.Children.Add(new GeometryDrawing(fill, null, geometry));
        }
        if (group.Children.Count == 0) return null;
        group.Freeze();
        // Cache only palette layers; callers supply the run's exact foreground for text layers.
        if (!usesText)
        {
            // With 256 entries cached, the first-added glyph is removed before the new one is
            // added, so the count never exceeds the limit.
            if (_drawings.Count == MaximumCachedDrawings)
                _drawings.Remove(_drawingOrder.Dequeue());
            _drawings.Add(glyphIndex, group);
            _drawingOrder.Enqueue(glyphIndex);
        }
        return group;
    }

    private SolidColorBrush GetPaletteBrush(ushort index)
    {
        if (_paletteBrushes.TryGetValue(index, out var brush)) return brush;
        // Brushes are dropped all together rather than one at a time; the caller has already
        // bounds-checked the palette index.
        if (_paletteBrushes.Count == MaximumCachedBrushes) _paletteBrushes.Clear();
        brush = new SolidColorBrush(_palette[index]);
        brush.Freeze();
        return _paletteBrushes.TryAdd(index, brush) ? brush : _paletteBrushes[index];
    }

    internal static Color[]? ReadPalette(Stream stream, Table table)
    {
        Span<byte> header = stackalloc byte[14];
        if (!TryReadTablePart(stream, table, 0, header)) return null;
        var count = ReadUInt16(header, 2);
        var stride = ReadUInt16(header, 4);
        var recordCount = ReadUInt16(header, 6);
        var first = ReadUInt16(header, 12);
        // A version above 1, zero entries, or a range running past the record count rejects the
        // palette; for example count 10 with first 20 gives 30, which is more than a recordCount
        // of 25.
        if (ReadUInt16(header, 0) > 1 || stride == 0 || count == 0 || first + count > recordCount) return null;
        var bytes = new byte[count * 4];
        // Each color record is 4 bytes, so the chosen palette starts 4 * first bytes into the
        // record array.
        var offset = ReadUInt32(header, 8) + 4L * first;
        if (!TryReadTablePart(stream, table, offset, bytes)) return null;
        var colors = new Color[count];
        for (var index = 0; index < colors.Length; index++)
        {
            var source = index * 4;
            // Records are stored as blue, green, red, alpha, so the bytes are reordered for
            // FromArgb.
            colors[index] = Color.FromArgb(bytes[source + 3], bytes[source + 2],
                bytes[source + 1], bytes[source]);
        }
        return colors;
    }

    private static bool TryReadLayers(Stream stream, Table table,
        out Dictionary<ushort, LayerRange> glyphs, out Layer[] layers)
    {
        glyphs = [];
        layers = [];
        Span<byte> header = stackalloc byte[14];
        if (!TryReadTablePart(stream, table, 0, header)) return false;
        var baseCount = ReadUInt16(header, 2);
        var layerCount = ReadUInt16(header, 12);
        if (ReadUInt16(header, 0) > 1 || baseCount == 0 || layerCount == 0) return false;
        var baseBytes = new byte[baseCount * 6];
        var layerBytes = new byte[layerCount * 4];
        var baseOffset = ReadUInt32(header, 4);
        var layerOffset = ReadUInt32(header, 8);
        if (!TryReadTablePart(stream, table, baseOffset, baseBytes) ||
            !TryReadTablePart(stream, table, layerOffset, layerBytes)) return false;
        for (var index = 0; index < baseBytes.Length; index += 6)
        {
            var glyph = ReadUInt16(baseBytes, index);
            var first = ReadUInt16(baseBytes, index + 2);
            var count = ReadUInt16(baseBytes, index + 4);
            // Base records with no layers, more than 256 layers, or a range past the layer array
            // are dropped; TryAdd keeps the first record for a repeated glyph.
            if (count > 0 && count <= MaximumLayersPerGlyph && first + count <= layerCount)
                glyphs.TryAdd(glyph, new(first, count));
        }
        layers = new Layer[layerCount];
        for (var index = 0; index < layers.Length; index++)
        {
            var source = index * 4;
            layers[index] = new(ReadUInt16(layerBytes, source), ReadUInt16(layerBytes, source + 2));
        }
        // Succeeds only if at least one base glyph survived validation.
        return glyphs.Count > 0;
    }

    internal static bool TryReadTablePart(Stream stream, Table table, long offset, Span<byte> data)
    {
        // Keeps reads inside the table: a 100-byte table accepts 4 bytes at offset 96 but rejects
        // offset 97.
        if (offset < 0 || offset + data.Length > table.Length) return false;
        stream.Position = table.Start + offset;
        stream.ReadExactly(data);
        return true;
    }

    private static ushort ReadUInt16(ReadOnlySpan<byte> bytes, int offset) =>
        BinaryPrimitives.ReadUInt16BigEndian(bytes[offset..]);

    private static uint ReadUInt32(ReadOnlySpan<byte> bytes, int offset) =>
        BinaryPrimitives.ReadUInt32BigEndian(bytes[offset..]);

    internal readonly record struct Table(long Start, long Length);
    /// <summary>
    /// Start and Count index into _layers and were checked against the layer count when read.
    /// </summary>
    private readonly record struct LayerRange(int Start, int Count);
    private readonly record struct Layer(ushort GlyphIndex, ushort PaletteIndex);
}
