/*
 * Overlays color emoji artwork on a WPF editor by walking the rendered visual tree under its
 * scroll viewport. It finds glyph runs that come from an emoji typeface or carry an FE0F selector,
 * and draws prepared artwork over each glyph's cell into a single DrawingVisual in the adorner
 * layer. Attach links a RichTextBox's text changes to a sticky may-contain-emoji flag, and it
 * creates or tears down the adorner on Loaded and Unloaded. Size, scroll, DPI, visibility,
 * selection and high-contrast events all go through QueueRender, which merges them into one
 * dispatcher operation that redraws everything. Missing artwork is built off-thread for the keys
 * seen in the last pass, and replacing the cache triggers another redraw.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using Text = System.Windows.Controls.TextChange;

namespace Ixberex.Editor.Rendering;

/// <summary>
/// Draws emoji artwork above the editor's system-rendered text.
/// </summary>
internal sealed class EmojiGlyphAdorner : Adorner
{
    /// <summary>
    /// Hit testing is off so clicks and caret placement reach the editor below. handledEventsToo
    /// means scrolls and selection changes the editor already handled still trigger a redraw. The
    /// Unloaded handler in Attach removes each subscription made here.
    /// </summary>
    private EmojiGlyphAdorner(FrameworkElement owner, Func<bool> mayContainEmoji) : base(owner)
    {
        _mayContainEmoji = mayContainEmoji;
        IsHitTestVisible = false;
        AddVisualChild(drawing);
        owner.SizeChanged += Owner_SizeChanged;
        owner.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(Owner_ScrollChanged), handledEventsToo: true);
        owner.AddHandler(TextBoxBase.SelectionChangedEvent, new RoutedEventHandler(Owner_SelectionChanged), handledEventsToo: true);
        SystemParameters.StaticPropertyChanged += SystemParametersChanged;
        owner.IsVisibleChanged += Owner_IsVisibleChanged;
    }

    /// <summary>
    /// The three handlers share the flag and the adorner through closure variables. The flag
    /// survives an unload and reload, while each Loaded builds a fresh adorner. Owners that are not
    /// a RichTextBox keep the flag true permanently.
    /// </summary>
    internal static void Attach(FrameworkElement owner)
    {
        var editor = owner as RichTextBox;
        bool mayContainEmoji = true;
        EmojiGlyphAdorner? adorner = null;
        if (editor is not null)
        {
            mayContainEmoji = !IsEmpty(editor.Document);
            editor.TextChanged += (_, args) =>
            {
                // An emptied document clears the flag. A render is still queued if an overlay
                // exists, and RenderEmoji then wipes it because the flag is now false.
                if (IsEmpty(editor.Document))
                {
                    mayContainEmoji = false;
                    adorner?.QueueRender();
                    return;
                }
                bool possible = CouldIntroduceEmoji(editor.Document, args.Changes);
                // Once set, the flag turns false again only when the document becomes empty.
                mayContainEmoji |= possible;
                // A redraw also runs when artwork is shown, keys were collected, or text was
                // removed, because existing emoji may have moved or vanished even when no new
                // candidate was typed.
                if (possible || adorner?._hasOverlay == true || adorner?._visibleKeys.Count > 0 ||
                    args.Changes.Any(change => change.RemovedLength > 0))
                {
                    adorner?.QueueRender();
                }
            };
        }

        AdornerLayer? layer = null;
        owner.Loaded += (_, _) =>
        {
            // Prevents a second adorner if Loaded fires again without an Unloaded in between.
            if (adorner is not null)
            {
                return;
            }
            if (AdornerLayer.GetAdornerLayer(owner) is not AdornerLayer hostedLayer)
            {
                return;
            }
            layer = hostedLayer;
            adorner = new EmojiGlyphAdorner(owner, () => mayContainEmoji);
            layer.Add(adorner);
            adorner.QueueRender();
        };
        owner.Unloaded += (_, _) =>
        {
            if (adorner is null)
            {
                return;
            }
            // Setting _detached stops QueueRender and makes a background preparation that finishes
            // later discard its result.
            adorner._detached = true;
            owner.SizeChanged -= adorner.Owner_SizeChanged;
            owner.RemoveHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(adorner.Owner_ScrollChanged));
            owner.RemoveHandler(TextBoxBase.SelectionChangedEvent, new RoutedEventHandler(adorner.Owner_SelectionChanged));
            SystemParameters.StaticPropertyChanged -= adorner.SystemParametersChanged;
            owner.IsVisibleChanged -= adorner.Owner_IsVisibleChanged;
            adorner._pending?.Abort();
            layer!.Remove(adorner);
            adorner = null;
            layer = null;
        };
    }

    /// <summary>
    /// Returns whether the document holds no inline content.
    /// </summary>
    private static bool IsEmpty(FlowDocument document) =>
        document.Blocks.FirstBlock is null ||
        (document.Blocks.FirstBlock == document.Blocks.LastBlock
            && document.Blocks.FirstBlock is Paragraph paragraph
            && paragraph.Inlines?.Count == 0);

    /// <summary>
    /// Returns false only when every added character was inspected and none matched. Any
    /// uncertainty counts as a possible emoji.
    /// </summary>
    private static bool CouldIntroduceEmoji(FlowDocument document, ICollection<Text> changes)
    {
        // At most 512 added characters are scanned per TextChanged. For example, changes adding
        // 300 and 300 leave 212 after the first, so the second returns true without being scanned.
        const int maxTrackedTextLength = 512;
        int remainingTrackedLength = maxTrackedTextLength;
        foreach (var change in changes)
        {
            if (change.AddedLength == 0)
            {
                continue;
            }
            if (change.AddedLength > remainingTrackedLength)
            {
                return true;
            }
            remainingTrackedLength -= change.AddedLength;

            // Change offsets are symbol offsets from the document start, so they resolve against
            // ContentStart. A range that cannot be resolved counts as possible emoji.
            var start = document.ContentStart.GetPositionAtOffset(change.Offset);
            var end = start?.GetPositionAtOffset(change.AddedLength);
            if (start is null || end is null)
            {
                return true;
            }
            string text = new TextRange(start, end).Text;
            for (int index = 0; index < text.Length; index++)
            {
                char character = text[index];
                // Matches surrogate halves (any supplementary-plane character), a few single BMP
                // symbols, the keycap combiner, two broad BMP symbol ranges and both presentation
                // selectors.
                if (char.IsSurrogate(character) ||
                    character is '©' or '®' || character is '‼' or '⁉' or '⃣' ||
                    (character >= 0x2122 && character <= 0x2BFF) ||
                    (character >= 0x3000 && character <= 0x32FF) ||
                    character is '\uFE0E' or '\uFE0F')
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Exactly one visual child: the drawing visual that holds all artwork.
    /// </summary>
    protected override int VisualChildrenCount => 1;

    protected override Visual GetVisualChild(int index)
    {
        if (index != 0)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }
        return drawing;
    }

    private void Owner_SizeChanged(object? sender, SizeChangedEventArgs args) =>
        QueueRender();

    private void Owner_ScrollChanged(object? sender, ScrollChangedEventArgs args) =>
        QueueRender();

    /// <summary>
    /// When nothing is drawn, a selection change has nothing to refresh.
    /// </summary>
    private void Owner_SelectionChanged(object? sender, RoutedEventArgs args)
    {
        if (_hasOverlay)
        {
            QueueRender();
        }
    }

    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
    {
        base.OnDpiChanged(oldDpi, newDpi);
        QueueRender();
    }

    private void SystemParametersChanged(object? sender, PropertyChangedEventArgs args)
    {
        // StaticPropertyChanged is a static event and may be raised on another thread, so the
        // render is queued through this adorner's dispatcher.
        if (args.PropertyName == nameof(SystemParameters.HighContrast))
        {
            if (Dispatcher.CheckAccess())
            {
                QueueRender();
            }
            else
            {
                Dispatcher.BeginInvoke(QueueRender);
            }
        }
    }

    private void Owner_IsVisibleChanged(object? sender, DependencyPropertyChangedEventArgs e)
    {
        if (AdornedElement.IsVisible)
        {
            Visibility = Visibility.Visible;
            QueueRender();
            return;
        }
        // Hidden keeps the layout. Opening a render context and disposing it without drawing
        // empties the visual, so stale artwork cannot reappear when the editor is shown again.
        Visibility = Visibility.Hidden;
        using var context = drawing.RenderOpen();
    }

    private readonly DrawingVisual drawing = new();
    /// <summary>
    /// Artwork keys seen in the latest pass, capped at MaximumVisibleArtworks; this is the input to
    /// background preparation.
    /// </summary>
    private readonly HashSet<ArtworkKey> _visibleKeys = new();
    private ScrollContentPresenter? _viewport;
    /// <summary>
    /// Non-null while a render is queued, which lets QueueRender merge repeated requests into one.
    /// </summary>
    private DispatcherOperation? _pending;
    /// <summary>
    /// Allows only one background preparation at a time.
    /// </summary>
    private bool _preparing;
    private bool _detached;
    /// <summary>
    /// True once the latest pass drew any artwork. It keeps renders queuing so the overlay can be
    /// cleared after the flag drops.
    /// </summary>
    private bool _hasOverlay;
    private readonly Func<bool> _mayContainEmoji;

    private void QueueRender()
    {
        if (!_detached && _pending is null && AdornedElement.IsVisible &&
            (_hasOverlay || _mayContainEmoji()))
        {
            // Loaded priority runs after layout and rendering, so the glyph runs read in
            // RenderEmoji reflect the current layout.
            _pending = Dispatcher.BeginInvoke(DispatcherPriority.Loaded, RenderEmoji);
        }
    }

    private void RenderEmoji()
    {
        // Cleared first so events raised during this pass can queue another.
        _pending = null;
        // The context is committed when it is disposed at method exit, so every early return below
        // leaves the visual empty.
        using var target = drawing.RenderOpen();
        _hasOverlay = false;
        _visibleKeys.Clear();
        if (!AdornedElement.IsVisible || SystemParameters.HighContrast || !_mayContainEmoji())
        {
            return;
        }

        if (_viewport is null || !_viewport.IsDescendantOf(AdornedElement))
        {
            _viewport = FindViewport(AdornedElement);
        }
        var viewport = _viewport;
        if (viewport is null ||
            !viewport.IsVisible ||
            viewport.TransformToAncestor(AdornedElement) is not Transform transformToOverlay)
        {
            return;
        }

        // The viewport's own size becomes the clip, so artwork for text scrolled out of view is
        // cut off. The two pushes are popped in reverse order.
        var visible = new Rect(viewport.RenderSize);
        target.PushTransform(transformToOverlay);
        target.PushClip(new RectangleGeometry(visible));
        DrawVisuals(target, viewport, viewport, visible);
        target.Pop();
        target.Pop();

        // Keys whose artwork could not be built are stored with a null value, so they count as
        // prepared and are not requested again.
        if (!_preparing && _visibleKeys.Any(key => !_ready.ContainsKey(key)))
        {
            _preparing = true;
            // Not awaited. The task ends by replacing the cache and queuing a redraw.
            PrepareVisibleArtworkAsync(_visibleKeys.ToArray());
        }
    }

    private async Task PrepareVisibleArtworkAsync(ArtworkKey[] keys)
    {
        // Artwork lookups run on the thread pool. Because this is called from the dispatcher
        // thread, the await resumes there and the fields below are touched on that thread.
        var ready = await Task.Run(() =>
        {
            var font = EmojiFontArtwork.Installed;
            return keys.ToDictionary(key => key, key => font?.GetDrawing(key.Code, key.IsScalar, key.Foreground));
        });
        _preparing = false;
        if (_detached)
        {
            return;
        }
        // The cache is replaced wholesale with the keys from that pass, so artwork for keys no
        // longer visible is dropped.
        _ready = ready;
        QueueRender();
    }

    /// <summary>
    /// Depth-first search that returns the first ScrollContentPresenter in child order, checking
    /// each child before its descendants.
    /// </summary>
    private static ScrollContentPresenter? FindViewport(DependencyObject root)
    {
        for (int index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
        {
            var child = VisualTreeHelper.GetChild(root, index);
            var viewport = child as ScrollContentPresenter ?? FindViewport(child);
            if (viewport is not null)
            {
                return viewport;
            }
        }
        return null;
    }

    private Dictionary<ArtworkKey, Drawing?> _ready = new();
    /// <summary>
    /// Target emoji height, in em units.
    /// </summary>
    private const double PreferredEmojiHeight = 1.22;
    /// <summary>
    /// Horizontal gap, in em, kept on each side of the cell.
    /// </summary>
    private const double SideBearing = 0.04;
    /// <summary>
    /// Caps the distinct keys collected per pass, which bounds the size of a background
    /// preparation.
    /// </summary>
    private const int MaximumVisibleArtworks = 2048;

    /// <summary>
    /// Code is a glyph index in the run's typeface when IsScalar is false, and a Unicode scalar
    /// when it is true. Foreground keeps separate artwork for each text color.
    /// </summary>
    private readonly record struct ArtworkKey(int Code, bool IsScalar, Color Foreground);

    private void DrawVisuals(DrawingContext target, Visual visual, Visual viewport, Rect visible)
    {
        // Adorner layers are skipped so this overlay and other adorners are never scanned as text.
        if (visual is AdornerLayer)
        {
            return;
        }

        if (visual != viewport)
        {
            // A subtree is skipped along with its children if its transform to the viewport is not
            // affine or its descendant bounds miss the visible rectangle.
            if (visual.TransformToAncestor(viewport) is not Transform transform ||
                !visible.IntersectsWith(transform.TransformBounds(VisualTreeHelper.GetDescendantBounds(visual))))
            {
                return;
            }
            // The visible rectangle is mapped into the visual's own coordinates so DrawRuns can
            // cull against local glyph positions.
            if (VisualTreeHelper.GetDrawing(visual) is DrawingGroup drawing &&
                transform.Inverse is GeneralTransform inverse)
            {
                target.PushTransform(transform);
                DrawRuns(target, drawing, inverse.TransformBounds(visible));
                target.Pop();
            }
        }

        int count = VisualTreeHelper.GetChildrenCount(visual);
        for (int index = 0; index < count; index++)
        {
            if (VisualTreeHelper.GetChild(visual, index) is Visual child)
            {
                DrawVisuals(target, child, viewport, visible);
            }
        }
    }

    private void DrawRuns(DrawingContext target, Drawing drawing, Rect visible)
    {
        if (drawing is GlyphRunDrawing { GlyphRun: { IsSideways: false } glyphRun, ForegroundBrush: { } foreground })
        {
            // Culling is vertical only, with a margin of twice the line height. With a 16 DIP em
            // and a typeface height of 1.2, a run is drawn if its baseline lies within 38.4 DIPs
            // of the visible band.
            double height = glyphRun.FontRenderingEmSize * glyphRun.GlyphTypeface.Height * 2;
            if (glyphRun.BaselineOrigin.Y + height >= visible.Top &&
                glyphRun.BaselineOrigin.Y - height <= visible.Bottom)
            {
                DrawRun(target, glyphRun, foreground);
            }
            return;
        }
        if (drawing is not DrawingGroup group)
        {
            return;
        }

        // The group's transform and clip are replayed on the target so artwork is placed and
        // clipped exactly like the text. The visible rectangle is mapped into the group's space
        // for its children.
        var transform = group.Transform ?? Transform.Identity;
        if (transform.Inverse is not GeneralTransform inverse)
        {
            return;
        }
        var groupVisible = inverse.TransformBounds(visible);
        target.PushTransform(transform);
        if (group.ClipGeometry is Geometry clip)
        {
            target.PushClip(clip);
        }
        foreach (var child in group.Children)
        {
            DrawRuns(target, child, groupVisible);
        }
        if (group.ClipGeometry is not null)
        {
            target.Pop();
        }
        target.Pop();
    }

    private void DrawRun(DrawingContext target, GlyphRun glyphRun, Brush foreground)
    {
        var typeface = glyphRun.GlyphTypeface;
        // In a run from an emoji typeface, every glyph is a candidate keyed by glyph index. Other
        // runs draw only glyphs whose base character carries FE0F, keyed by that scalar.
        bool emojiFont = EmojiFontArtwork.IsEmojiTypeface(typeface);
        var requested = GetRequestedPresentations(glyphRun);
        if (!emojiFont && requested is null)
        {
            return;
        }
        double size = glyphRun.FontRenderingEmSize;
        if (size <= 0)
        {
            return;
        }

        var origin = glyphRun.BaselineOrigin;
        bool rtl = (glyphRun.BidiLevel & 1) != 0;
        // pen accumulates advance widths in the run's glyph order.
        double pen = 0;
        for (int index = 0; index < glyphRun.GlyphIndices.Count; index++)
        {
            ushort glyph = glyphRun.GlyphIndices[index];
            double advance = glyphRun.AdvanceWidths[index];
            var requestedKey = new ArtworkKey(
                glyph,
                false,
                foreground is SolidColorBrush brush ? brush.Color : Colors.Black);
            bool useRequested = emojiFont;
            // A selector entry overrides the default. FE0E (value 0) suppresses artwork even in an
            // emoji font, while FE0F in an emoji font keeps the glyph-index key.
            if (requested?.TryGetValue(index, out int scalar) == true)
            {
                useRequested = scalar > 0;
                if (useRequested && !emojiFont)
                {
                    requestedKey = requestedKey with { Code = scalar, IsScalar = true };
                }
            }
            if (useRequested && _visibleKeys.Count < MaximumVisibleArtworks)
            {
                _visibleKeys.Add(requestedKey);
            }
            if (useRequested &&
                _ready.TryGetValue(requestedKey, out var drawing) &&
                drawing is not null)
            {
                var offset = glyphRun.GlyphOffsets is { Count: > 0 } offsets ? offsets[index] : default;
                // In a right-to-left run the pen moves leftward, so the glyph origin sits a full
                // typeface advance to the left of the pen.
                double penOffset = rtl ? -pen - typeface.AdvanceWidths[glyph] * size - offset.X : pen + offset.X;
                var textTransform =
                    new Matrix(size, 0, 0, size, origin.X + penOffset, origin.Y - offset.Y);
                // The cell covers the glyph's advance slot in em units, and its offset terms
                // cancel the translation's offset. Left to right, the cell starts at origin.X +
                // pen; right to left, it spans origin.X - pen - advance to origin.X - pen.
                // Vertically it starts typeface.Baseline em above the baseline whatever offset.Y
                // is.
                double leftBearing = rtl
                    ? typeface.AdvanceWidths[glyph] + (offset.X - advance) / size
                    : -offset.X / size;
                var cell = new Rect(
                    leftBearing,
                    -typeface.Baseline + offset.Y / size,
                    Math.Max(0, advance / size),
                    typeface.Height);
                // FitArtwork maps artwork coordinates to em units relative to the glyph origin,
                // and textTransform then scales em to DIPs. The ink box is the glyph outline at
                // one em.
                var transform = FitArtwork(
                    typeface.GetGlyphOutline(glyph, 1.0, 1.0).Bounds,
                    drawing.Bounds,
                    cell,
                    emojiFont,
                    size * glyphRun.PixelsPerDip) * textTransform;
                target.PushTransform(new MatrixTransform(transform));
                target.DrawDrawing(drawing);
                _hasOverlay = true;
                target.Pop();
            }
            pen += advance;
        }
    }

    /// <summary>
    /// Scales Twemoji artwork uniformly within its text cell.
    /// </summary>
    internal static Matrix FitArtwork(
        Rect ink,
        Rect artwork,
        Rect cell,
        bool sameFont,
        double pixelsPerEm)
    {
        // Degenerate inputs fall back to the identity, leaving the artwork in its own coordinates.
        if (ink.IsEmpty || artwork.IsEmpty || artwork.Width <= 0 || artwork.Height <= 0)
        {
            return Matrix.Identity;
        }

        // The smallest uniform scale at which the artwork covers the glyph's ink box in both
        // dimensions.
        double height = Math.Max(ink.Width / artwork.Width, ink.Height / artwork.Height);
        // When replacing another font's glyph, or when the same font's cover scale is above 1 and
        // no more than the preferred height, the artwork is centered on the ink box and scaled to
        // cover it. Otherwise it keeps its own size and center.
        bool preserveCutout = !sameFont || (height > 1 && height <= PreferredEmojiHeight);
        var normal = preserveCutout ? ink : artwork;
        var center = new Point(normal.Left + normal.Width / 2, normal.Top + normal.Height / 2);
        double scale = preserveCutout ? height : 1;
        // The largest scale that keeps the artwork inside the cell horizontally around center.
        double widthLimit = 2 * Math.Min(center.X - cell.Left, cell.Right - center.X) / artwork.Width;
        // Subpixel overscan keeps pixels adjacent to artwork at bilinear-filter zero opacity; Windows
        // Imaging otherwise renders the opaque Twemoji cell's full transparent padding as a white border.
        if (sameFont && preserveCutout && pixelsPerEm > 0)
        {
            double overscan = 2 / (pixelsPerEm * Math.Min(artwork.Width, artwork.Height));
            scale = Math.Max(scale, Math.Min(scale + overscan, widthLimit));
        }
        widthLimit -= 2 * SideBearing / artwork.Width;
        double heightLimit = 2 * Math.Min(center.Y - cell.Top, cell.Bottom - center.Y) / artwork.Height;
        double preferred = PreferredEmojiHeight / artwork.Height;
        // Grows the scale toward 1.22 em tall as far as both cell limits allow, but never shrinks
        // it. Example, different font: 36-unit square artwork, ink centered at (0.6, -0.3), cell 0
        // to 1.2 wide and -0.9 to 0.3 tall. The limits are 1.12/36 wide and 1.2/36 tall, so the
        // scale becomes 1.12/36 and the artwork is 1.12 em tall.
        scale = Math.Max(scale, Math.Min(preferred, Math.Min(widthLimit, heightLimit)));
        // The translation puts the artwork's center on the chosen center point.
        double x = center.X - (artwork.Left + artwork.Width / 2) * scale;
        double y = center.Y - (artwork.Top + artwork.Height / 2) * scale;
        return new Matrix(scale, 0, 0, scale, x, y);
    }

    /// <summary>
    /// Returns FE0E/FE0F choices keyed by the selected glyph's input index.
    /// </summary>
    private static Dictionary<int, int>? GetRequestedPresentations(GlyphRun glyphRun)
    {
        var characters = glyphRun.Characters;
        // Null means no explicit presentation choice for any glyph in the run.
        if (characters is null || characters.Count <= 1 ||
            (!characters.Contains('\uFE0E') && !characters.Contains('\uFE0F')))
        {
            return null;
        }

        var result = new Dictionary<int, int>();
        var clusters = glyphRun.ClusterMap;
        for (int index = 1; index < characters.Count; index++)
        {
            char selector = characters[index];
            if (selector is '\uFE0E' or '\uFE0F')
            {
                int baseIndex = index - 1;
                int scalar = characters[baseIndex];
                // A selector after a surrogate pair applies to the whole supplementary character.
                // For example, D83D DE00 FE0E gives base index 0 and scalar 0x1F600.
                if (char.IsLowSurrogate(characters[baseIndex]) && baseIndex > 0 &&
                    char.IsHighSurrogate(characters[baseIndex - 1]))
                {
                    baseIndex--;
                    scalar = char.ConvertToUtf32(characters[baseIndex], characters[baseIndex + 1]);
                }
                // ClusterMap turns the base character index into the glyph index of its cluster.
                // Without it, character and glyph indices are taken as equal.
                int selected = clusters is { Count: > 0 } ? clusters[baseIndex] : baseIndex;
                // 0 marks text presentation; otherwise the base scalar is stored. For example,
                // 2764 FE0F with cluster map [0, 0] yields {0: 0x2764}. A later selector on the
                // same glyph overwrites an earlier one.
                result[selected] = selector == '\uFE0E' ? 0 : scalar;
            }
        }
        return result;
    }
}
