/*
 * Builds emoji bitmaps from the installed emoji font once per process and supplies them to data
 * bindings. The first read of Ready starts a background STA thread. That thread draws each
 * drawable single-code-point catalog entry into one atlas, freezes the atlas and cuts one frozen
 * CroppedBitmap per emoji text. ComposerEmojiTileConverter looks an emoji's text up in the
 * finished map; if the worker fails, the map is empty and tiles show no image.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Ixberex.Editor.Rendering;

namespace SelveNex.Preview;

internal static class ComposerEmojiTileImages
{
    private const int TilePixels = 140;
    private const int AtlasColumns = 8;

    /// <summary>
    /// Lazy runs StartWorker only on the first access to Ready, so all callers share one worker and
    /// one task.
    /// </summary>
    private static readonly Lazy<Task<IReadOnlyDictionary<string, BitmapSource>>> Images = new(StartWorker);

    internal static bool IsPreparationStarted => Images.IsValueCreated;

    internal static Task<IReadOnlyDictionary<string, BitmapSource>> Ready => Images.Value;

    private static Task<IReadOnlyDictionary<string, BitmapSource>> StartWorker()
    {
        // Continuations run asynchronously so that awaiting code does not resume on the worker
        // thread inside SetResult.
        var completion = new TaskCompletionSource<IReadOnlyDictionary<string, BitmapSource>>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        var worker = new Thread(() =>
        {
            try
            {
                completion.SetResult(RasterizeCatalog());
            }
            catch (Exception exception) when (
                exception is IOException
                    or FormatException
                    or UnauthorizedAccessException
                    or NotSupportedException
                    or InvalidOperationException
                    or ArgumentException
                    or COMException)
            {
                // These failures end in an empty map rather than a faulted task, so awaiters never
                // see an exception.
                completion.SetResult(new Dictionary<string, BitmapSource>());
            }
            finally
            {
                // Shuts down any dispatcher that the drawing work created on this thread, so that
                // it does not outlive the work.
                Dispatcher.FromThread(Thread.CurrentThread)?.InvokeShutdown();
            }
        })
        {
            IsBackground = true,
            Name = "Mail emoji artwork"
        };
        worker.SetApartmentState(ApartmentState.STA);
        worker.Start();
        return completion.Task;
    }

    private static IReadOnlyDictionary<string, BitmapSource> RasterizeCatalog()
    {
        var sprites = new Dictionary<string, BitmapSource>(StringComparer.Ordinal);
        var artwork = EmojiFontArtwork.Installed;
        if (artwork is null)
        {
            return sprites;
        }

        var entries = ComposerEmojiCatalog.Entries;
        var bounds = new Dictionary<string, Int32Rect>(StringComparer.Ordinal);
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            for (var index = 0; index < entries.Count; index++)
            {
                var text = entries[index].Text.AsSpan();
                if (Rune.DecodeFromUtf16(text, out var codePoint, out var consumed) != OperationStatus.Done)
                {
                    continue;
                }

                // Only a lone code point, optionally followed by the U+FE0F variation selector, is
                // drawn; longer sequences get no image.
                var isSingleRune = consumed >= text.Length || text.Slice(consumed).SequenceEqual("\uFE0F".AsSpan());
                if (!isSingleRune)
                {
                    continue;
                }

                var drawing = artwork.GetDrawing(codePoint.Value, isScalar: true, foreground: Colors.Black);
                if (drawing is null || drawing.Bounds.IsEmpty)
                {
                    continue;
                }

                var glyphBounds = drawing.Bounds;
                var glyphSize = Math.Max(glyphBounds.Width, glyphBounds.Height);
                if (!double.IsFinite(glyphSize) || glyphSize <= 0)
                {
                    continue;
                }

                // Tiles are placed by catalog index rather than by how many entries were drawn, so
                // skipped entries leave blank cells; with 8 columns, index 9 sits at x 140, y 140.
                var tileX = (index % AtlasColumns) * TilePixels;
                var tileY = (index / AtlasColumns) * TilePixels;
                const double padding = 1;
                // Scales the longer glyph side to 138 pixels and centres the glyph: one 20 wide
                // and 10 high at origin 0,0 gets scale 6.9, size 138 by 69, and offsets of 1 and
                // 35.5 inside its tile.
                var scale = (TilePixels - (2 * padding)) / glyphSize;
                context.PushTransform(new MatrixTransform(
                    scale,
                    0,
                    0,
                    scale,
                    tileX + ((TilePixels - (glyphBounds.Width * scale)) / 2) - (glyphBounds.X * scale),
                    tileY + ((TilePixels - (glyphBounds.Height * scale)) / 2) - (glyphBounds.Y * scale)));
                context.DrawDrawing(drawing);
                context.Pop();
                // A catalog text that appears twice makes Add throw ArgumentException, which the
                // worker turns into an empty map.
                bounds.Add(entries[index].Text, new Int32Rect(tileX, tileY, TilePixels, TilePixels));
            }
        }

        if (bounds.Count == 0)
        {
            return sprites;
        }

        // Rounds the row count up, so 10 entries in 8 columns need 2 rows, 280 pixels high.
        var height = ((entries.Count + AtlasColumns - 1) / AtlasColumns) * TilePixels;
        var atlas = new RenderTargetBitmap(AtlasColumns * TilePixels, height, 96, 96, PixelFormats.Pbgra32);
        atlas.Render(visual);
        // Pbgra32 uses 4 bytes per pixel; the pixels are copied into a new bitmap and frozen so
        // that sprites can be read from the UI thread.
        var stride = atlas.PixelWidth * 4;
        var pixels = new byte[stride * atlas.PixelHeight];
        atlas.CopyPixels(pixels, stride, 0);
        var frozenAtlas = BitmapSource.Create(
            atlas.PixelWidth,
            atlas.PixelHeight,
            96,
            96,
            PixelFormats.Pbgra32,
            null,
            pixels,
            stride);
        frozenAtlas.Freeze();

        foreach (var (text, crop) in bounds)
        {
            var sprite = new CroppedBitmap(frozenAtlas, crop);
            sprite.Freeze();
            sprites.Add(text, sprite);
        }

        return sprites;
    }
}

internal sealed class ComposerEmojiTileConverter : IMultiValueConverter
{
    /// <summary>
    /// Expects the emoji text followed by the TileImages map; any other input, such as the null map
    /// under high contrast or an emoji that was not drawn, yields null.
    /// </summary>
    public object? Convert(object?[]? values, Type targetType, object? parameter, CultureInfo culture)
    {
        if (values is [string text, IReadOnlyDictionary<string, BitmapSource> sprites]
            && sprites.TryGetValue(text, out var sprite))
        {
            return sprite;
        }

        return null;
    }

    public object?[] ConvertBack(object? value, Type[]? targetTypes, object? parameter, CultureInfo culture)
    {
        // Bindings through this converter only go one way.
        throw new NotSupportedException();
    }
}
