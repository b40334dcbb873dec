/*
 * Provides the preview's rich text editor and a link helper. ComposerRichTextBox replaces the
 * selection highlight with a VisualBrush over its own DrawingVisual. That drawing holds a
 * SelectionFill rectangle over the visible area with the visible glyph runs redrawn in
 * SelectionTextBrush. It is installed at full opacity, so selected text shows in those colors.
 * Layout, scroll, text, DPI and property changes queue one repaint. Any state that forbids
 * painting restores the default brush. ComposerRichTextFormatting turns a typed address into an
 * http, https or mailto hyperlink.
 */
using SelveNex.Composition;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using System;

namespace SelveNex.Preview;

internal sealed record ComposerPreviewScenarioItem(ComposerPreviewScenario Scenario, string DisplayName);

public sealed class ComposerRichTextBox : RichTextBox
{
    /// <summary>
    /// While this is null, PaintSelection clears the custom paint and the standard selection look
    /// applies.
    /// </summary>
    public static readonly DependencyProperty SelectionFillProperty =
        DependencyProperty.Register(
            nameof(SelectionFill),
            typeof(Brush),
            typeof(ComposerRichTextBox));

    /// <summary>
    /// Maps _selectionDrawing one to one onto content coordinates: Viewbox and Viewport always get
    /// the same absolute rectangle and nothing stretches.
    /// </summary>
    private readonly VisualBrush _paint;
    private DispatcherOperation? _paintOperation;
    private bool _selectionPaintInstalled;
    private readonly DrawingVisual _selectionDrawing = new();

    public ComposerRichTextBox()
    {
        _paint = new VisualBrush(_selectionDrawing)
        {
            AutoLayoutContent = false,
            ViewboxUnits = BrushMappingMode.Absolute,
            ViewportUnits = BrushMappingMode.Absolute,
            Stretch = Stretch.None,
            AlignmentX = AlignmentX.Left,
            AlignmentY = AlignmentY.Top,
        };
        DataObject.AddPastingHandler(this, ComposerPasteTheme.UseDraftForeground);
        Loaded += (_, _) => QueueSelectionPaint();
        Unloaded += (_, _) => ClearSelectionPaint();
        SizeChanged += (_, _) => QueueSelectionPaint();
        TextChanged += (_, _) => QueueSelectionPaint();
        // Once installed, the paint covers the whole visible area and the selection shape only
        // clips it, so moving a selection needs no redraw. Only a first selection or an empty one,
        // which leads to clearing, queues work.
        SelectionChanged += (_, _) =>
        {
            if (!_selectionPaintInstalled || Selection.IsEmpty)
            {
                QueueSelectionPaint();
            }
        };
        // handledEventsToo is true so scrolling still repaints when an inner handler marks the
        // event handled, since a scroll moves the area the drawing must cover.
        AddHandler(ScrollViewer.ScrollChangedEvent,
            new ScrollChangedEventHandler((_, _) => QueueSelectionPaint()), true);
    }

    public Brush? SelectionFill
    {
        get => (Brush?)GetValue(SelectionFillProperty);
        set => SetValue(SelectionFillProperty, value);
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        QueueSelectionPaint();
    }

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // _paint is checked because property changes can arrive during base construction, before
        // the constructor body assigns it.
        if (_paint is not null &&
            (e.Property == SelectionFillProperty
            || e.Property == TextBoxBase.SelectionTextBrushProperty
            || e.Property == TextBoxBase.IsSelectionActiveProperty
            || e.Property == IsVisibleProperty
            || e.Property == IsEnabledProperty))
        {
            QueueSelectionPaint();
        }
    }

    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
    {
        base.OnDpiChanged(oldDpi, newDpi);
        QueueSelectionPaint();
    }

    private void QueueSelectionPaint()
    {
        // Custom paint applies only to a loaded, visible, enabled box with an active, non-empty
        // selection outside high contrast; otherwise the standard selection brush is restored.
        if (!IsLoaded || !IsVisible || !IsEnabled || !IsSelectionActive ||
            Selection.IsEmpty || SystemParameters.HighContrast)
        {
            ClearSelectionPaint();
            return;
        }
        // ??= folds a burst of events into one pending paint at Render priority.
        _paintOperation ??= Dispatcher.BeginInvoke(
            () => PaintSelection(retryAfterLayout: true),
            DispatcherPriority.Render);
    }

    private void ClearSelectionPaint()
    {
        _paintOperation?.Abort();
        _paintOperation = null;
        if (!_selectionPaintInstalled)
        {
            return;
        }
        _selectionPaintInstalled = false;
        // Removing the local values lets styles or defaults supply the selection brush and opacity
        // again; the empty RenderOpen below wipes the old drawing.
        ClearValue(TextBoxBase.SelectionBrushProperty);
        ClearValue(TextBoxBase.SelectionOpacityProperty);
        using (_selectionDrawing.RenderOpen())
        {
        }
    }

    private void PaintSelection(bool retryAfterLayout)
    {
        // Reset first so a new paint can be scheduled later, including the retry below.
        _paintOperation = null;
        // Needs both brushes, the template's content host with Visual content, and a presenter of
        // positive size that contains that content; any missing piece clears the paint.
        if (SelectionFill is not { } fill ||
            SelectionTextBrush is not { } ink ||
            Template?.FindName("PART_ContentHost", this) is not ScrollViewer { Content: Visual source } host ||
            host.Template.FindName("PART_ScrollContentPresenter", host)
                is not ScrollContentPresenter { RenderSize.Width: > 0, RenderSize.Height: > 0 } presenter ||
            !source.IsDescendantOf(presenter))
        {
            ClearSelectionPaint();
            return;
        }

        // If the presenter is not arranged yet, try once more at Loaded priority, which runs after
        // layout; that second attempt paints with whatever layout it finds.
        if (retryAfterLayout && !presenter.IsArrangeValid)
        {
            _paintOperation = Dispatcher.BeginInvoke(
                () => PaintSelection(retryAfterLayout: false),
                DispatcherPriority.Loaded);
            return;
        }

        // Maps the presenter's visible rectangle into content coordinates. Example: a 400 by 300
        // presenter scrolled down 200 gives a viewport from (0,200) to (400,500), so only that
        // band is drawn.
        Rect viewport = presenter.TransformToDescendant(source)
            ?.TransformBounds(new Rect(presenter.RenderSize)) ?? Rect.Empty;
        if (viewport.IsEmpty)
        {
            ClearSelectionPaint();
            return;
        }
        // The fill is drawn first so the recolored glyphs land on top of it.
        using (DrawingContext draw = _selectionDrawing.RenderOpen())
        {
            // A recolored physical glyph run is what keeps text selection a
            // text selection instead of a seamless copy of the background.
            draw.DrawRectangle(fill, null, viewport);
            DrawVisibleInk(draw, source, source, viewport, ink);
        }
        _paint.Viewbox = viewport;
        _paint.Viewport = viewport;
        // Local values are set once; later paints only refresh the drawing behind the installed
        // brush.
        if (!_selectionPaintInstalled)
        {
            _selectionPaintInstalled = true;
            SetValue(TextBoxBase.SelectionOpacityProperty, 1.0d);
            SetValue(TextBoxBase.SelectionBrushProperty, _paint);
        }
    }

    /// <summary>
    /// Depth-first walk that paints each visual's own drawing in root coordinates, leaving out
    /// adorner layers and everything under them.
    /// </summary>
    private static void DrawVisibleInk(
        DrawingContext target,
        Visual source,
        Visual root,
        Rect viewport,
        Brush ink)
    {
        if (source is AdornerLayer)
        {
            return;
        }

        GeneralTransform toRoot = source == root
            ? Transform.Identity
            : source.TransformToAncestor(root);
        Rect bounds = VisualTreeHelper.GetDescendantBounds(source);
        // A non-affine transform, or descendant bounds outside the viewport, prunes the whole
        // subtree.
        if (toRoot is not Transform transform ||
            !viewport.IntersectsWith(transform.TransformBounds(bounds)))
        {
            return;
        }

        // The transform is pushed for this visual's own drawing, and the viewport is mapped back
        // through the inverse for local culling. It is popped before the children, which each
        // compute their own transform to root.
        if (VisualTreeHelper.GetDrawing(source) is { } drawing &&
            transform.Inverse is { } inverse)
        {
            target.PushTransform(transform);
            PaintInk(target, drawing, inverse.TransformBounds(viewport), ink);
            target.Pop();
        }

        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(source); i++)
            if (VisualTreeHelper.GetChild(source, i) is Visual child)
                DrawVisibleInk(target, child, root, viewport, ink);
    }

    /// <summary>
    /// Glyph runs take the ink brush, images are drawn unchanged and groups recurse; any other
    /// kind, such as a geometry, is skipped, so only the fill shows there.
    /// </summary>
    private static void PaintInk(DrawingContext target, Drawing source, Rect viewport, Brush ink)
    {
        if (!viewport.IntersectsWith(source.Bounds))
        {
            return;
        }
        switch (source)
        {
            case GlyphRunDrawing { GlyphRun: { } glyphs }:
                target.DrawGlyphRun(ink, glyphs);
                break;
            case ImageDrawing image:
                target.DrawDrawing(image);
                break;
            case DrawingGroup group:
                Transform local = group.Transform ?? Transform.Identity;
                if (local.Inverse is not { } fromLocal)
                {
                    break;
                }
                // The transform is pushed before the clip so the clip applies in the group's local
                // space; pops run in reverse order.
                target.PushTransform(local);
                if (group.ClipGeometry is { } clip)
                {
                    target.PushClip(clip);
                }
                Rect localViewport = fromLocal.TransformBounds(viewport);
                foreach (Drawing child in group.Children)
                {
                    PaintInk(target, child, localViewport, ink);
                }
                if (group.ClipGeometry is not null)
                {
                    target.Pop();
                }
                target.Pop();
                break;
        }
    }
}

internal static class ComposerRichTextFormatting
{
    /// <summary>
    /// A rejected address does nothing. With no selection, a link whose text is the absolute URI is
    /// placed at the next insertion position after the caret; otherwise the selected range is
    /// wrapped. The Hyperlink constructors place the element in the document themselves.
    /// </summary>
    internal static void ApplyLink(RichTextBox editor, string address)
    {
        ArgumentNullException.ThrowIfNull(editor);
        if (!TryNormalizeAddress(address, out Uri uri))
        {
            return;
        }

        TextSelection selection = editor.Selection;
        try
        {
            if (selection.IsEmpty)
            {
                TextPointer? insertion = editor.CaretPosition.GetInsertionPosition(LogicalDirection.Forward);
                if (insertion is not null)
                {
                    Hyperlink link = new(new Run(uri.AbsoluteUri), insertion) { NavigateUri = uri };
                }
            }
            else
            {
                Hyperlink link = new(selection.Start, selection.End) { NavigateUri = uri };
            }
        }
        catch (InvalidOperationException)
        {
            // If WPF refuses the link with InvalidOperationException, the address goes in as plain
            // text at the caret.
            editor.CaretPosition.InsertTextInRun(uri.AbsoluteUri);
        }
    }

    internal static bool TryNormalizeAddress(string? value, out Uri uri)
    {
        uri = null!;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        string candidate = value.Trim();
        if (!candidate.Contains(':', StringComparison.Ordinal))
        {
            candidate = "https://" + candidate;
        }

        if (!Uri.TryCreate(candidate, UriKind.Absolute, out Uri? created) ||
            created.Scheme is not ("http" or "https" or "mailto"))
        {
            return false;
        }

        uri = created;
        return true;
    }
}
