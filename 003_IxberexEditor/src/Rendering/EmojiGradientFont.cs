/*
 * Draws color glyphs by walking a font's COLR version-1 paint graph and turning each paint into
 * WPF drawing commands, brushes, clips and transforms. FromTypeface reads the COLR, CPAL and head
 * tables and keeps the whole COLR table in memory. The constructor maps each root glyph to the
 * position of its paint. GetGlyphDrawing then descends recursively through DrawPaint, with one
 * PaintState per call that enforces a paint budget and records whether the foreground brush was
 * used. All coordinates are converted to em units with y pointing down, matching glyph outlines
 * requested at em size 1.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media;

namespace Ixberex.Editor.Rendering;

/// <summary>
/// Parses only the color/gradient paint graph. Outline tables remain in WPF's text renderer.
/// </summary>
internal sealed class EmojiGradientFont
{
    /// <summary>
    /// Upper limit on the COLR table size, so a damaged length cannot force a huge buffer
    /// allocation.
    /// </summary>
    private const int MaximumTableBytes = 32 * 1024 * 1024;
    /// <summary>
    /// Shared across the whole traversal of one glyph. Paints reached along several paths are
    /// counted each time, which bounds graphs whose subgraphs are reused many times.
    /// </summary>
    private const int MaximumPaintsPerGlyph = 4096;
    private const int MaximumPaintDepth = 64;
    /// <summary>
    /// Capacity of the first-in, first-out glyph cache. When a new glyph is added at this size, the
    /// oldest entry is evicted.
    /// </summary>
    private const int MaximumCachedGlyphs = 192;
    /// <summary>
    /// A palette index with this value means the caller's foreground color rather than a CPAL
    /// entry.
    /// </summary>
    private const ushort ForegroundPaletteIndex = 0xFFFF;
    private readonly GlyphTypeface _typeface;
    private readonly byte[] _paints;
    private readonly Color[] _palette;
    private readonly double _unitsToEm;
    /// <summary>
    /// Maps a glyph ID to the absolute byte position of its root paint within _paints.
    /// </summary>
    private readonly Dictionary<ushort, int> _roots;
    /// <summary>
    /// An absolute position in _paints, or 0 when the table has no layer list. _clipList follows
    /// the same rule.
    /// </summary>
    private readonly int _layerList;
    private readonly int _clipList;
    private readonly Dictionary<ushort, DrawingGroup> _glyphCache = new();
    /// <summary>
    /// Holds the insertion order of _glyphCache keys, so that eviction removes the oldest glyph.
    /// </summary>
    private readonly Queue<ushort> _cacheOrder = new();

    private EmojiGradientFont(
        GlyphTypeface typeface,
        byte[] paints,
        Color[] palette,
        ushort unitsPerEm)
    {
        _typeface = typeface;
        _paints = paints;
        _palette = palette;
        // A factor that scales every font-unit value to em units. For example, 1000 units per em
        // gives 0.001.
        _unitsToEm = 1.0 / unitsPerEm;
        // Reads the header offsets of the base glyph list, layer list and clip list. Each is
        // relative to the start of the table.
        int glyphList = ReadOffset32(0, 14);
        _layerList = ReadOptionalOffset32(0, 18);
        _clipList = ReadOptionalOffset32(0, 22);
        // Each record is 6 bytes: a glyph ID followed by a 32-bit offset relative to the list
        // start. The count may not exceed the font's glyph count.
        int rootCount = ReadCount(glyphList, 4, 6, typeface.GlyphCount);
        _roots = new Dictionary<ushort, int>(rootCount);
        for (int index = 0; index < rootCount; index++)
        {
            int entry = glyphList + 4 + 6 * index;
            // TryAdd keeps the first record when a glyph ID appears twice.
            _roots.TryAdd(ReadUInt16(entry), ReadOffset32(glyphList, entry + 2));
        }
    }

    /// <summary>
    /// Reads a version-1 COLR table with its CPAL palette and the head table's units per em.
    /// Returns null for a font without them, a version-0 COLR table or malformed data.
    /// </summary>
    internal static EmojiGradientFont? FromTypeface(GlyphTypeface typeface)
    {
        try
        {
            using var stream = typeface.GetFontStream();
            if (!EmojiColorFont.TryFindTables(stream, out var colr, out var cpal, out var head)
                || colr.Length < 34 || colr.Length > MaximumTableBytes) return null;
            Span<byte> unitsPerEm = stackalloc byte[2];
            // Reads the head table's units-per-em field at byte offset 18.
            if (!EmojiColorFont.TryReadTablePart(stream, head, 18, unitsPerEm)) return null;
            ushort units = BinaryPrimitives.ReadUInt16BigEndian(unitsPerEm);
            var palette = EmojiColorFont.ReadPalette(stream, cpal);
            byte[] paints = new byte[colr.Length];
            // Units per em must lie between 16 and 16384, and the COLR version field must be 1.
            if (units is < 16 or > 16384 || palette is null
                || !EmojiColorFont.TryReadTablePart(stream, colr, 0, paints)
                || BinaryPrimitives.ReadUInt16BigEndian(paints) != 1) return null;
            return new EmojiGradientFont(typeface, paints, palette, units);
        }
        catch (Exception exception) when (exception is IOException or FormatException
            or UnauthorizedAccessException or NotSupportedException) { return null; }
    }

    internal DrawingGroup? GetGlyphDrawing(ushort glyph, Brush foreground)
    {
        // A cached entry may be null, which records a glyph whose drawing failed or came out
        // empty. Such a glyph is not parsed again.
        if (_glyphCache.TryGetValue(glyph, out DrawingGroup? cached))
        {
            return cached;
        }
        if (!_roots.TryGetValue(glyph, out int root))
        {
            return null;
        }
        // A fresh state per glyph resets both the paint budget and the foreground flag.
        var state = new PaintState(foreground);
        DrawingGroup? drawing = null;
        try
        {
            DrawingGroup result = new();
            // The clip box, when one exists, bounds both what is drawn and the area that unbounded
            // fills cover.
            Rect? clip = ReadClip(glyph);
            using (DrawingContext context = result.Open())
            {
                if (clip is Rect box)
                {
                    context.PushClip(new RectangleGeometry(box));
                }
                DrawPaint(context, root, clip, 0, state);
                if (clip is not null)
                {
                    context.Pop();
                }
            }
            result.Freeze();
            // A drawing that produced nothing returns null, so the glyph has no color drawing.
            if (!result.Bounds.IsEmpty)
            {
                drawing = result;
            }
        }
        catch (FormatException)
        {
            // A malformed color glyph is rendered without its color drawing.
        }
        // A drawing that used the foreground color depends on the brush passed in. It is therefore
        // not cached, because the cache key is the glyph alone.
        if (!state.UsesForeground)
        {
            if (_glyphCache.Count == MaximumCachedGlyphs)
            {
                _glyphCache.Remove(_cacheOrder.Dequeue());
            }
            _glyphCache.Add(glyph, drawing!);
            _cacheOrder.Enqueue(glyph);
        }
        return drawing;
    }

    private void DrawPaint(
        DrawingContext context,
        int paint,
        Rect? bounds,
        int depth,
        PaintState state)
    {
        // The budget is decremented before the test, so exactly MaximumPaintsPerGlyph paints are
        // allowed per glyph.
        if (depth >= MaximumPaintDepth || --state.RemainingPaints < 0)
        {
            throw new FormatException("The COLR paint graph exceeds the rendering budget.");
        }
        // The first byte of every paint is its format number. The byte layout that follows depends
        // on that format.
        byte format = ReadBytes(paint, 1)[0];
        switch (format)
        {
            // Draws a run of layers. Byte 1 holds the layer count and bytes 2 to 5 hold the index
            // of the first layer in the layer list.
            case 1:
                {
                    byte layerCount = ReadBytes(paint + 1, 1)[0];
                    uint firstLayer = ReadUInt32(paint + 2);
                    // The layer list holds a 32-bit count followed by 32-bit offsets, which are
                    // relative to the list start.
                    int total = _layerList == 0 ? 0 : ReadCount(_layerList, 4, 4, 2000000);
                    // Widening to ulong keeps a first index near uint.MaxValue from wrapping
                    // around when the count is added.
                    if ((ulong)firstLayer + layerCount > (uint)total)
                    {
                        throw new FormatException("Invalid COLR layer range.");
                    }
                    for (int index = 0; index < layerCount; index++)
                    {
                        int child = ReadOffset32(_layerList, _layerList + 4 + 4 * ((int)firstLayer + index));
                        DrawPaint(context, child, bounds, depth + 1, state);
                    }
                    return;
                }
            // Solid, linear and radial fills paint the current bounds. These come from an
            // enclosing glyph outline or clip box, and a fill with no bounds is rejected.
            case 2 or 4 or 6:
                {
                    context.DrawRectangle(
                        ReadBrush(paint, format, state),
                        null,
                        bounds ?? throw new FormatException("Unbounded COLR fill."));
                    return;
                }
            case 10:
                {
                    // Clips a child paint to a glyph outline. Bytes 1 to 3 hold the child's offset
                    // and bytes 4 and 5 hold the glyph ID.
                    int child = ReadOffset24(paint, paint + 1);
                    ushort glyph = ReadUInt16(paint + 4);
                    if (glyph >= _typeface.GlyphCount)
                    {
                        throw new FormatException("Invalid COLR outline.");
                    }
                    // An em size of 1 gives the outline in em units, the same space that ReadPoint
                    // produces.
                    Geometry outline = _typeface.GetGlyphOutline(glyph, 1, 1);
                    if (outline.IsEmpty())
                    {
                        return;
                    }
                    // The child's fill bounds shrink to the part of the outline inside the current
                    // bounds. If they do not overlap, nothing is drawn.
                    Rect clip = bounds is Rect box
                        ? Rect.Intersect(box, outline.Bounds)
                        : outline.Bounds;
                    if (clip.IsEmpty)
                    {
                        return;
                    }
                    context.PushClip(outline);
                    DrawPaint(context, child, clip, depth + 1, state);
                    context.Pop();
                    return;
                }
            case 11:
                {
                    // Reuses another root glyph's paint graph by its glyph ID, keeping the current
                    // bounds.
                    if (!_roots.TryGetValue(ReadUInt16(paint + 1), out int inherited))
                    {
                        throw new FormatException("Invalid referenced COLR glyph.");
                    }
                    DrawPaint(context, inherited, bounds, depth + 1, state);
                    return;
                }
            // Translate, scale and general affine paints. Each pushes a matrix built by
            // ReadTransform around a child whose offset is in bytes 1 to 3.
            case 12 or 14 or 16 or 18 or 20 or 22:
                {
                    Matrix transform = ReadTransform(paint, format);
                    // A singular matrix would collapse the child to zero area, so the child is
                    // skipped entirely.
                    if (!transform.HasInverse)
                    {
                        return;
                    }
                    Rect? childBounds = null;
                    if (bounds is Rect box)
                    {
                        // The child draws in coordinates before the transform. Mapping the bounds
                        // through the inverse makes its fills cover the same area on screen.
                        Matrix inverse = transform;
                        inverse.Invert();
                        childBounds = Rect.Transform(box, inverse);
                    }
                    context.PushTransform(new MatrixTransform(transform));
                    DrawPaint(context, ReadOffset24(paint, paint + 1), childBounds, depth + 1, state);
                    context.Pop();
                    return;
                }
            // Composite paint: byte 4 is the mode, bytes 1 to 3 point to the source and bytes 5 to
            // 7 point to the backdrop. Any mode other than 3 or 5 falls through to the default
            // case.
            case 32 when ReadBytes(paint + 4, 1)[0] == 3:
                {
                    // Mode 3 draws the backdrop first and then the source on top of it.
                    DrawPaint(context, ReadOffset24(paint, paint + 5), bounds, depth + 1, state);
                    DrawPaint(context, ReadOffset24(paint, paint + 1), bounds, depth + 1, state);
                    return;
                }
            // Mode 5 draws the source only where the backdrop has coverage, scaled by the
            // backdrop's alpha.
            case 32 when ReadBytes(paint + 4, 1)[0] == 5:
                {
                    DrawingGroup destination = new();
                    using (DrawingContext context2 = destination.Open())
                    {
                        DrawPaint(context2, ReadOffset24(paint, paint + 5), bounds, depth + 1, state);
                    }
                    // The backdrop's drawn extent serves both as the source's fill bounds and as
                    // the mask's placement.
                    Rect drawn = destination.Bounds;
                    if (drawn.IsEmpty || drawn.Width <= 0.0 || drawn.Height <= 0.0)
                    {
                        return;
                    }
                    DrawingGroup mask = new();
                    using (DrawingContext context2 = mask.Open())
                    {
                        DrawPaint(context2, ReadOffset24(paint, paint + 1), drawn, depth + 1, state);
                    }
                    DrawingGroup token = mask;
                    // Setting the viewbox and viewport to the same absolute rectangle lines the
                    // mask up with the backdrop, without any stretching or shifting.
                    token.OpacityMask = new DrawingBrush(destination)
                    {
                        ViewboxUnits = BrushMappingMode.Absolute,
                        ViewportUnits = BrushMappingMode.Absolute,
                        Viewbox = drawn,
                        Viewport = drawn,
                        Stretch = Stretch.None
                    };
                    context.DrawDrawing(mask);
                    return;
                }
            default:
                throw new FormatException("Unsupported COLR paint format or compositing mode.");
        }
    }

    private Brush ReadBrush(int paint, int format, PaintState state)
    {
        // Format 2 stores a palette index and alpha directly from byte 1. Gradient formats point
        // to a color line from bytes 1 to 3.
        if (format == 2)
        {
            return new SolidColorBrush(ReadColor(paint + 1, state));
        }
        int line = ReadOffset24(paint, paint + 1);
        byte extend = ReadBytes(line, 1)[0];
        GradientSpreadMethod spread = extend switch
        {
            0 => GradientSpreadMethod.Pad,
            1 => GradientSpreadMethod.Repeat,
            2 => GradientSpreadMethod.Reflect,
            _ => throw new FormatException("Invalid COLR gradient extend mode.")
        };
        // A color line holds an extend byte and a 16-bit stop count. Each 6-byte stop then
        // follows: an F2Dot14 offset, a palette index and an alpha.
        ushort stopCount = ReadUInt16(line + 1);
        if (stopCount is > 256 or 0)
        {
            throw new FormatException("Invalid COLR gradient stop count.");
        }
        GradientStopCollection stops = new(stopCount);
        for (int index = 0; index < stopCount; index++)
        {
            int stop = line + 3 + 6 * index;
            stops.Add(new GradientStop(ReadColor(stop + 2, state), ReadF2Dot14(stop)));
        }
        GradientBrush brush;
        if (format == 4)
        {
            // The three points follow at bytes 4, 8 and 12. The gradient varies along the
            // direction perpendicular to the line from the start point to the third point.
            Point start = ReadPoint(paint + 4);
            Vector axis = ReadPoint(paint + 8) - start;
            Vector minor = ReadPoint(paint + 12) - start;
            if (minor.LengthSquared == 0)
            {
                return Brushes.Transparent;
            }
            Vector perpendicular = new(-minor.Y, minor.X);
            // Projects the start-to-second-point vector onto that perpendicular. For a start at
            // (0,0), second point (1,1) and third point (0,1), the perpendicular is (-1,0) and the
            // axis becomes (1,0).
            axis = perpendicular * (Vector.Multiply(axis, perpendicular) / perpendicular.LengthSquared);
            if (axis.LengthSquared <= 1e-14)
            {
                return Brushes.Transparent;
            }
            brush = new LinearGradientBrush
            {
                StartPoint = start,
                EndPoint = start + axis
            };
        }
        else
        {
            Point startCircle = ReadPoint(paint + 4);
            double startRadius = ReadUInt16(paint + 8) * _unitsToEm;
            Point endCircle = ReadPoint(paint + 10);
            double endRadius = ReadUInt16(paint + 14) * _unitsToEm;
            // With the smaller circle first, reversing the stops as 1 - offset keeps each color at
            // the same radius.
            if (startRadius > endRadius)
            {
                (startCircle, endCircle) = (endCircle, startCircle);
                (startRadius, endRadius) = (endRadius, startRadius);
                GradientStopCollection reversed = new(stopCount);
                for (int index = stops.Count - 1; index >= 0; index--)
                {
                    reversed.Add(new GradientStop(stops[index].Color, 1.0 - stops[index].Offset));
                }
                stops = reversed;
            }
            double delta = endRadius - startRadius;
            Vector centerDelta = endCircle - startCircle;
            if (delta <= 0.0000001 || centerDelta.Length >= delta)
            {
                // WPF cannot express a COLR radial gradient whose source circle is not
                // strictly inside the destination circle.
                throw new FormatException("WPF cannot represent these COLR gradient circles.");
            }
            // The apex of the cone, where the interpolated radius reaches zero. It is used as the
            // WPF focal point.
            Point endFocal = startCircle - centerDelta * (startRadius / delta);
            foreach (GradientStop stop in stops)
            {
                // Rescales each stop from its place between the two circles to a fraction of the
                // end radius. For radii 0.25 and 0.5, offset 0 becomes 0.5 and offset 1 stays 1.
                stop.Offset = (startRadius + delta * stop.Offset) / endRadius;
            }
            brush = new RadialGradientBrush
            {
                Center = endCircle,
                GradientOrigin = endFocal,
                RadiusX = endRadius,
                RadiusY = endRadius
            };
        }
        // Absolute mapping places the gradient in em coordinates rather than relative to the
        // filled rectangle.
        brush.MappingMode = BrushMappingMode.Absolute;
        brush.ColorInterpolationMode = ColorInterpolationMode.ScRgbLinearInterpolation;
        brush.SpreadMethod = spread;
        brush.GradientStops = stops;
        return brush;
    }

    private Color ReadColor(int offset, PaintState state)
    {
        ushort palette = ReadUInt16(offset);
        Color color;
        if (palette == ForegroundPaletteIndex)
        {
            state.UsesForeground = true;
            // Only the color of a solid foreground brush is used. Any other brush falls back to
            // black.
            color = state.Foreground is SolidColorBrush solid ? solid.Color : Colors.Black;
        }
        else if (palette < _palette.Length)
        {
            color = _palette[palette];
        }
        else
        {
            throw new FormatException("Invalid COLR palette index.");
        }
        // The alpha that follows the palette index multiplies the color's own alpha, clamped to
        // the range 0 to 1.
        color.ScA *= (float)Math.Clamp(ReadF2Dot14(offset + 2), 0.0, 1.0);
        return color;
    }

    private Matrix ReadTransform(int paint, int format)
    {
        if (format == 12)
        {
            int transform = ReadOffset24(paint, paint + 4);
            // Fixed-point xx, yx, xy, yy, dx, dy. Flipping y to point downward negates the
            // off-diagonal terms and dy, and the translation is scaled to em units.
            return new Matrix(
                ReadFixed(transform),
                -ReadFixed(transform + 4),
                -ReadFixed(transform + 8),
                ReadFixed(transform + 12),
                ReadFixed(transform + 16) * _unitsToEm,
                -ReadFixed(transform + 20) * _unitsToEm);
        }
        if (format == 14)
        {
            Point offset = ReadPoint(paint + 4);
            return new Matrix(1, 0, 0, 1, offset.X, offset.Y);
        }
        // Scale formats: 16 and 18 have separate x and y factors, 20 and 22 use one factor.
        // Formats 18 and 22 add a center, and the others scale about the origin.
        double xScale = ReadF2Dot14(paint + 4);
        double yScale = format is 20 or 22 ? xScale : ReadF2Dot14(paint + 6);
        Point center = format switch
        {
            18 => ReadPoint(paint + 8),
            22 => ReadPoint(paint + 6),
            _ => default
        };
        // The translation keeps the center fixed. For example, with center (0.5, -0.5) and scale
        // 2, the offset is (-0.5, 0.5), so the center maps to itself.
        return new Matrix(
            xScale, 0, 0, yScale,
            center.X * (1.0 - xScale),
            center.Y * (1.0 - yScale));
    }

    private Rect? ReadClip(ushort glyph)
    {
        if (_clipList == 0)
        {
            return null;
        }
        if (ReadBytes(_clipList, 1)[0] != 1)
        {
            throw new FormatException("Unsupported COLR clip list.");
        }
        int first = 0;
        // The count starts at byte 1, after the format byte. Each 7-byte record holds a start
        // glyph, an end glyph and a 24-bit box offset.
        int last = ReadCount(_clipList + 1, 4, 7, _typeface.GlyphCount) - 1;
        while (first <= last)
        {
            // A binary search over glyph ranges. It assumes the records are sorted and do not
            // overlap.
            int index = (first + last) / 2;
            int record = _clipList + 5 + index * 7;
            if (glyph < ReadUInt16(record))
            {
                last = index - 1;
            }
            else if (glyph > ReadUInt16(record + 2))
            {
                first = index + 1;
            }
            else
            {
                int box = ReadOffset24(_clipList, record + 4);
                if (ReadBytes(box, 1)[0] != 1)
                {
                    throw new FormatException("Unsupported COLR clip box.");
                }
                // Box format 1 stores xMin, yMin, xMax and yMax. The Rect is built from both
                // corners, so the y flip in ReadPoint does not invert it.
                return new Rect(ReadPoint(box + 1), ReadPoint(box + 5));
            }
        }
        return null;
    }

    /// <summary>
    /// Converts a pair of 16-bit font-unit coordinates to em units and negates y, because WPF's y
    /// axis points down.
    /// </summary>
    private Point ReadPoint(int offset) =>
        new(ReadInt16(offset) * _unitsToEm, -ReadInt16(offset + 2) * _unitsToEm);

    private int ReadCount(int offset, int headerBytes, int recordSize, int max)
    {
        uint count = ReadUInt32(offset);
        // Multiplying a uint by an int yields a long, so the size check cannot overflow.
        if (count > max || count * recordSize > _paints.Length - offset - headerBytes)
        {
            throw new FormatException("Invalid COLR record count.");
        }
        return (int)count;
    }

    private int ReadOffset24(int origin, int field)
    {
        ReadOnlySpan<byte> bytes = ReadBytes(field, 3);
        uint offset = (uint)bytes[0] << 16 | (uint)bytes[1] << 8 | bytes[2];
        return ResolveOffset(origin, offset);
    }

    private int ReadOffset32(int origin, int field) => ResolveOffset(origin, ReadUInt32(field));

    private int ReadOptionalOffset32(int origin, int field)
    {
        uint offset = ReadUInt32(field);
        return offset == 0 ? 0 : ResolveOffset(origin, offset);
    }

    private int ResolveOffset(int origin, uint offset)
    {
        // A zero offset is rejected, as is any offset that would land at or past the end of the
        // table.
        if (offset == 0 || offset >= (long)_paints.Length - origin)
        {
            throw new FormatException("Invalid COLR paint offset.");
        }
        return origin + (int)offset;
    }

    private double ReadFixed(int offset) =>
        BinaryPrimitives.ReadInt32BigEndian(ReadBytes(offset, 4)) / 65536.0;

    /// <summary>
    /// F2Dot14 values are signed 16-bit integers divided by 16384. For example, 0x4000 gives 1.0.
    /// </summary>
    private double ReadF2Dot14(int offset) => ReadInt16(offset) / 16384.0;

    private short ReadInt16(int offset) => BinaryPrimitives.ReadInt16BigEndian(ReadBytes(offset, 2));

    private ushort ReadUInt16(int offset) => BinaryPrimitives.ReadUInt16BigEndian(ReadBytes(offset, 2));

    private uint ReadUInt32(int offset) => BinaryPrimitives.ReadUInt32BigEndian(ReadBytes(offset, 4));

    private ReadOnlySpan<byte> ReadBytes(int offset, int count)
    {
        // Comparing against Length minus count avoids computing offset plus count, which could
        // overflow.
        if (offset < 0 || offset > _paints.Length - count)
        {
            throw new FormatException("Truncated COLR paint table.");
        }
        return _paints.AsSpan(offset, count);
    }

    /// <summary>
    /// Mutable state shared by every paint of one glyph, carried through all recursive DrawPaint
    /// and ReadColor calls.
    /// </summary>
    private sealed class PaintState
    {
        public PaintState(Brush foreground)
        {
            Foreground = foreground;
            RemainingPaints = MaximumPaintsPerGlyph;
        }

        internal Brush Foreground { get; }

        internal bool UsesForeground { get; set; }

        internal int RemainingPaints { get; set; }
    }
}
