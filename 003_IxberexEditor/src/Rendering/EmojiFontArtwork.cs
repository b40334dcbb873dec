/*
 * Loads the installed emoji typeface once and renders a glyph by asking the gradient decoder first
 * and the color-layer decoder second. GetDrawing maps a code point to a glyph or takes a raw glyph
 * index, and wraps the foreground color in a frozen brush. It holds a lock because EmojiColorFont
 * keeps unsynchronized Dictionary caches.
 */
using System.IO;
using System.Windows.Media;

namespace Ixberex.Editor.Rendering;

/// <summary>
/// Builds drawings from WPF glyph outlines using Segoe UI Emoji's palette geometry.
/// </summary>
internal sealed class EmojiFontArtwork
{
    /// <summary>
    /// With default settings, Lazy&lt;T&gt; runs Load at most once across threads; a null result is
    /// kept too, so a missing font is not looked up again.
    /// </summary>
    private static readonly Lazy<EmojiFontArtwork?> Font = new(Load);
    private readonly GlyphTypeface _face;
    private readonly EmojiGradientFont? _gradients;
    private readonly EmojiColorFont? _fallback;
    private readonly object _gate;

    public EmojiFontArtwork(GlyphTypeface face)
    {
        _face = face;
        _gradients = EmojiGradientFont.FromTypeface(_face);
        _fallback = EmojiColorFont.FromTypeface(_face);
        _gate = new();
    }

    internal static EmojiFontArtwork? Installed => Font.Value;

    /// <summary>
    /// Accepts only a local file whose path ends in the expected emoji font file name, compared
    /// case-insensitively.
    /// </summary>
    internal static bool IsEmojiTypeface(GlyphTypeface face) =>
        face.FontUri.IsFile && face.FontUri.LocalPath.EndsWith(@"\seguiemj.ttf",
            StringComparison.OrdinalIgnoreCase);

    private static EmojiFontArtwork? Load()
    {
        try
        {
            return new Typeface("Segoe UI Emoji").TryGetGlyphTypeface(out var face)
                && IsEmojiTypeface(face) ? new(face) : null;
        }
        catch (Exception exception) when (exception is IOException or FormatException
            or UnauthorizedAccessException or NotSupportedException) { return null; }
    }

    internal Drawing? GetDrawing(int code, bool isScalar, Color foreground)
    {
        lock (_gate)
        {
            ushort glyphIndex;
            // When isScalar is false, code is taken as a glyph index and cut down to 16 bits.
            if (isScalar)
            {
                if (!_face.CharacterToGlyphMap.TryGetValue(code, out glyphIndex)) return null;
            }
            else glyphIndex = (ushort)code;
            var brush = new SolidColorBrush(foreground);
            brush.Freeze();
            // The color-layer decoder is used only when the gradient decoder is absent or returns
            // null.
            try { return _gradients?.GetGlyphDrawing(glyphIndex, brush)
                ?? _fallback?.GetGlyphDrawing(glyphIndex, brush); }
            catch (Exception exception) when (exception is IOException or FormatException
                or UnauthorizedAccessException or NotSupportedException) { return null; }
        }
    }
}
