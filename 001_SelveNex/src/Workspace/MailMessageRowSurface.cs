/*
 * Draws one mail message row of a DataGrid directly onto a single element instead of per-cell
 * controls. Column positions come from a MailRowDrawingContext obtained for the owning grid, which
 * is found by walking up to the enclosing DataGridRow. The surface repaints when the bound message
 * raises relevant property changes, caches DPI-matched flag and attachment bitmaps, and skips
 * columns outside the grid's horizontal viewport. Clicks and hover positions are mapped back to
 * columns for selection and tooltips. MailMessageSourceOrder compares rows by their position in an
 * observable source, keeping decimal ranks that are patched in place for inserts and rebuilt
 * whenever patching cannot hold.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Runtime.CompilerServices;
using Ixberex.Editor.Rendering;

namespace SelveNex.Workspace;

public sealed class MailMessageRowSurface : FrameworkElement
{
    /// <summary>
    /// The message whose PropertyChanged is currently subscribed; kept apart from DataContext so
    /// AttachMessage can unsubscribe the previous one.
    /// </summary>
    private MailMessageItem? _message;
    private DataGridRow? _row;
    private DataGrid? _grid;
    /// <summary>
    /// Filled lazily by the Context getter together with _row and _grid; once set, the visual tree
    /// is not searched again.
    /// </summary>
    private MailRowDrawingContext? _context;
    /// <summary>
    /// Resolved icon bitmaps, cleared on DPI or asset changes so the next render resolves them
    /// again.
    /// </summary>
    private BitmapSource? _flag;
    private BitmapSource? _attachment;
    /// <summary>
    /// The DPI the cached icons were resolved for; OnRender drops the cache when the current DPI
    /// differs.
    /// </summary>
    private DpiScale _iconDpi;
    /// <summary>
    /// Recreated on each render only while CaptureDrawings is true.
    /// </summary>
    private List<CellDrawing>? _drawn;

    public static readonly DependencyProperty TextBrushProperty =
        DependencyProperty.Register(nameof(TextBrush), typeof(Brush), typeof(MailMessageRowSurface),
            new FrameworkPropertyMetadata(Brushes.Black, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty LineHeightProperty =
        DependencyProperty.Register(nameof(LineHeight), typeof(double), typeof(MailMessageRowSurface),
            new FrameworkPropertyMetadata(32d, FrameworkPropertyMetadataOptions.AffectsMeasure));
    public static readonly DependencyProperty FlagAssetProperty =
        DependencyProperty.Register(nameof(FlagAsset), typeof(BitmapSource), typeof(MailMessageRowSurface),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, IconChanged));
    public static readonly DependencyProperty AttachmentAssetProperty =
        DependencyProperty.Register(nameof(AttachmentAsset), typeof(BitmapSource), typeof(MailMessageRowSurface),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, IconChanged));
    public static readonly DependencyProperty GridLinesProperty =
        DependencyProperty.Register(nameof(GridLines), typeof(DataGridGridLinesVisibility), typeof(MailMessageRowSurface),
            new FrameworkPropertyMetadata(DataGridGridLinesVisibility.Horizontal, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty SeparatorBrushProperty =
        DependencyProperty.Register(nameof(SeparatorBrush), typeof(Brush), typeof(MailMessageRowSurface),
            new FrameworkPropertyMetadata(Brushes.Transparent, FrameworkPropertyMetadataOptions.AffectsRender));

    public Brush TextBrush { get => (Brush)GetValue(TextBrushProperty); set => SetValue(TextBrushProperty, value); }
    public double LineHeight { get => (double)GetValue(LineHeightProperty); set => SetValue(LineHeightProperty, value); }
    public BitmapSource? FlagAsset { get => (BitmapSource?)GetValue(FlagAssetProperty); set => SetValue(FlagAssetProperty, value); }
    public BitmapSource? AttachmentAsset { get => (BitmapSource?)GetValue(AttachmentAssetProperty); set => SetValue(AttachmentAssetProperty, value); }
    public DataGridGridLinesVisibility GridLines { get => (DataGridGridLinesVisibility)GetValue(GridLinesProperty); set => SetValue(GridLinesProperty, value); }
    public Brush SeparatorBrush { get => (Brush)GetValue(SeparatorBrushProperty); set => SetValue(SeparatorBrushProperty, value); }
    internal IReadOnlyList<MailRowDrawingContext.Column> Cells => Context?.Columns ?? [];
    internal MailMessageItem? Message => _message;
    /// <summary>
    /// Reading Context first forces the lazy lookup so _grid and _row are populated before being
    /// returned.
    /// </summary>
    internal DataGrid? GridOwner { get { _ = Context; return _grid; } }
    internal DataGridRow? RowOwner { get { _ = Context; return _row; } }
    /// <summary>
    /// Counts every OnRender call, including those that return early without drawing.
    /// </summary>
    internal long PaintCount { get; private set; }
    internal bool CaptureDrawings { get; set; }
    internal IReadOnlyList<CellDrawing> DrawnCells => _drawn ?? [];

    public MailMessageRowSurface()
    {
        SnapsToDevicePixels = true;
        UseLayoutRounding = true;
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
        TextOptions.SetTextHintingMode(this, TextHintingMode.Animated);
        DataContextChanged += (_, _) => AttachMessage();
        // Loaded also invalidates because the grid context can only be found once the element sits
        // in the visual tree.
        Loaded += (_, _) => { AttachMessage(); InvalidateVisual(); };
        Unloaded += (_, _) => Detach();
    }

    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
    {
        base.OnDpiChanged(oldDpi, newDpi);
        // Cached icons and the context's cached text depend on DPI, so both are reset and the
        // surface re-measured.
        _flag = _attachment = null; _context?.ResetText(); InvalidateMeasure(); InvalidateVisual();
    }

    private static void IconChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var surface = (MailMessageRowSurface)d;
        surface._flag = surface._attachment = null;
    }
    private MailRowDrawingContext? Context
    {
        get
        {
            // Walks parents up to the first DataGridRow; if no DataGrid owns it, _context stays
            // null and the search is retried on the next access.
            if (_context is not null) return _context;
            for (DependencyObject? parent = VisualTreeHelper.GetParent(this); parent is not null; parent = VisualTreeHelper.GetParent(parent))
                if (parent is DataGridRow row)
                {
                    _row = row;
                    _grid = ItemsControl.ItemsControlFromItemContainer(row) as DataGrid;
                    break;
                }
            if (_grid is not null)
            {
                _context = MailRowDrawingContext.For(_grid);
                _context.Attach(this);
            }
            return _context;
        }
    }
    private void AttachMessage()
    {
        // Skipping the same instance avoids a second subscription; after Unloaded, Detach has
        // cleared _message, so Loaded subscribes again.
        if (ReferenceEquals(_message, DataContext)) return;
        Detach();
        _message = DataContext as MailMessageItem;
        if (_message is not null) _message.PropertyChanged += MessageChanged;
        InvalidateAutomation();
        InvalidateVisual();
    }
    protected override AutomationPeer OnCreateAutomationPeer() => new MailRowSurfaceAutomationPeer(this);
    internal void InvalidateAutomation() => UIElementAutomationPeer.FromElement(this)?.InvalidatePeer();
    private void MessageChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null property name means all properties changed; changes to any property not listed
        // here do not repaint.
        if (e.PropertyName is null or nameof(MailMessageItem.IsUnread) or nameof(MailMessageItem.IsFlagged)
            or nameof(MailMessageItem.HasAttachment) or nameof(MailMessageItem.Cc)
            or nameof(MailMessageItem.Sent) or nameof(MailMessageItem.To))
            InvalidateVisual();
    }
    internal void Detach()
    {
        if (_message is not null) _message.PropertyChanged -= MessageChanged;
        _message = null;
    }
    /// <summary>
    /// Width comes from the context's column layout (0 without a context); height is LineHeight,
    /// but never below 1.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) => new(Math.Max(0, Context?.Width ?? 0), Math.Max(1, LineHeight));

    protected override void OnRender(DrawingContext dc)
    {
        PaintCount++;
        // The capture list is reset before the early return, so a render without context or
        // message leaves it empty.
        if (CaptureDrawings) _drawn = [];
        var context = Context; if (context is null || DataContext is not MailMessageItem message) return;
        // A transparent fill makes the whole surface hit-testable, so mouse events arrive even
        // over empty cells.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
        var dpi = VisualTreeHelper.GetDpi(this);
        if (_iconDpi.DpiScaleX != dpi.DpiScaleX || _iconDpi.DpiScaleY != dpi.DpiScaleY) { (_flag, _attachment) = (null, null); _iconDpi = dpi; }
        // The negated offset of this surface inside the grid gives the scrolled-in left edge; for
        // example, a surface at x = -120 yields a visible range of 120 to 120 plus the grid width.
        var viewportLeft = _grid is null ? 0 : -TransformToAncestor(_grid).Transform(new Point()).X;
        var viewportRight = viewportLeft + (_grid?.ActualWidth ?? ActualWidth);
        foreach (var cell in context.Columns)
        {
            if (cell.Left + cell.Width < viewportLeft || cell.Left > viewportRight) continue;
            if (cell.Field is nameof(MailMessageItem.IsFlagged) or nameof(MailMessageItem.HasAttachment))
            {
                // An icon is drawn only when its flag is true; ??= resolves it once and reuses it
                // until the cache is cleared.
                var bitmap = cell.Field == nameof(MailMessageItem.IsFlagged)
                    ? (message.IsFlagged ? _flag ??= Resolve(FlagAsset, dpi) : null)
                    : (message.HasAttachment ? _attachment ??= Resolve(AttachmentAsset, dpi) : null);
                if (bitmap is not null)
                {
                    var bounds = IconBounds(cell, bitmap, dpi);
                    // Guidelines snap the image edges to device pixels, and the clip keeps it
                    // inside its cell; both pushes are undone by the two Pops.
                    var guidelines = new GuidelineSet([bounds.Left, bounds.Right], [bounds.Top, bounds.Bottom]);
                    dc.PushClip(new RectangleGeometry(new Rect(cell.Left, 0, cell.Width, LineHeight)));
                    dc.PushGuidelineSet(guidelines);
                    dc.DrawImage(bitmap, bounds);
                    dc.Pop(); dc.Pop();
                    if (CaptureDrawings) _drawn!.Add(new(cell.Source, MailRowDrawingContext.Value(message, cell.Field), bounds, bitmap));
                }
                continue;
            }
            var text = MailRowDrawingContext.Value(message, cell.Field);
            // 16 is 8 units of padding on each side, so columns 16 wide or narrower and empty
            // values are not drawn.
            if (text is "" || cell.Width <= 16) continue;
            var layout = context.Layout(text, cell.Width - 16, message.IsUnread, TextBrush, dpi.PixelsPerDip);
            // Centers the text vertically, e.g. LineHeight 32 and layout height 18 give y = 7;
            // taller text starts at 0.
            dc.DrawText(layout, new Point(cell.Left + 8, Math.Max(0, (LineHeight - layout.Height) / 2)));
            if (CaptureDrawings) _drawn!.Add(new(cell.Source, text, new Rect(cell.Left + 8, Math.Max(0, (LineHeight - layout.Height) / 2), cell.Width - 16, layout.Height)));
        }
        if (GridLines is DataGridGridLinesVisibility.Horizontal or DataGridGridLinesVisibility.All)
        {
            // The pen is one device pixel thick and offset half a pixel to sit on a pixel row; at
            // DpiScaleY 1.5 it is 0.667 thick at ActualHeight - 0.333.
            var pen = new Pen(SeparatorBrush, 1 / dpi.DpiScaleY);
            dc.DrawLine(pen, new Point(0, ActualHeight - 0.5 / dpi.DpiScaleY), new Point(ActualWidth, ActualHeight - 0.5 / dpi.DpiScaleY));
        }
    }
    private BitmapSource? Resolve(BitmapSource? asset, DpiScale dpi)
        => asset is null ? null : Context?.ResolveIcon(asset, dpi) ?? ExactPixelIcon.ResolveNativeBitmap(asset, dpi, 24);
    /// <summary>
    /// Centers the icon in the column and rounds its origin to device pixels; Left 100, Width 30, a
    /// 16-wide bitmap at scale 1.25 gives 107 × 1.25 = 133.75, rounded to 134, then divided by 1.25
    /// for x = 107.2.
    /// </summary>
    internal Rect IconBounds(MailRowDrawingContext.Column column, BitmapSource bitmap, DpiScale dpi)
        => new(Math.Round((column.Left + (column.Width - bitmap.Width) / 2) * dpi.DpiScaleX) / dpi.DpiScaleX,
            Math.Round((LineHeight - bitmap.Height) / 2 * dpi.DpiScaleY) / dpi.DpiScaleY,
            bitmap.Width, bitmap.Height);
    /// <summary>
    /// Resolves fresh without touching the render cache; any field other than IsFlagged returns the
    /// attachment icon.
    /// </summary>
    internal BitmapSource? IconFor(string field)
    {
        var dpi = VisualTreeHelper.GetDpi(this);
        return field == nameof(MailMessageItem.IsFlagged) ? Resolve(FlagAsset, dpi) : Resolve(AttachmentAsset, dpi);
    }
    internal sealed record CellDrawing(DataGridColumn Column, string Text, Rect Bounds, BitmapSource? Icon = null);
    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        // Context is read first so _grid and _row are looked up before being used.
        if (Context is null || _grid is null || _row is null) return;
        _grid.SelectedItem = _row.Item;
        _grid.Focus();
        var x = e.GetPosition(this).X;
        // Column ranges are half-open, so a point on a shared border belongs to the right-hand
        // column.
        var column = Cells.FirstOrDefault(c => x >= c.Left && x < c.Left + c.Width);
        if (column is not null) _grid.CurrentCell = new DataGridCellInfo(_row.Item, column.Source);
    }
    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (DataContext is not MailMessageItem message) return;
        var x = e.GetPosition(this).X;
        var column = Cells.FirstOrDefault(c => x >= c.Left && x < c.Left + c.Width);
        // The sender column shows the full Sender value rather than the displayed text.
        var tip = column?.Field == nameof(MailMessageItem.DisplaySender) ? message.Sender : MailRowDrawingContext.Value(message, column?.Field ?? "");
        // Assigning only on change avoids resetting an open tooltip; empty text removes the
        // tooltip.
        if (!Equals(ToolTip, tip)) ToolTip = string.IsNullOrEmpty(tip) ? null : tip;
    }
}
/// <summary>
/// Orders message rows by their position in the source collection and stays subscribed to its
/// changes until disposed.
/// </summary>
internal sealed class MailMessageSourceOrder : IComparer, IDisposable
{
    private readonly ObservableCollection<MailMessageItem> _source;
    /// <summary>
    /// Reference equality keeps distinct message instances apart even if they compare equal by
    /// value.
    /// </summary>
    private readonly Dictionary<MailMessageItem, decimal> _ranks = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// How many times each instance appears in the source; only the first occurrence receives a
    /// rank.
    /// </summary>
    private readonly Dictionary<MailMessageItem, int> _occurrences = new(ReferenceEqualityComparer.Instance);
    private bool _disposed;
    /// <summary>
    /// Ranks of rows removed by the latest change, so comparisons made while handling that
    /// notification still succeed; the weak table does not keep removed rows alive.
    /// </summary>
    private readonly ConditionalWeakTable<MailMessageItem, RetiredRank> _retiredRanks = new();
    internal MailMessageSourceOrder(ObservableCollection<MailMessageItem> source)
    {
        _source = source ?? throw new ArgumentNullException(nameof(source));
        Reindex();
        _source.CollectionChanged += SourceChanged;
    }
    internal bool IsReversed { get; set; }
    internal int RetiredRankCount => _retiredRanks.Count();
    public int Compare(object? x, object? y)
    {
        // Identical references return 0 before the type check, so even non-message arguments
        // compare equal to themselves.
        if (ReferenceEquals(x, y)) return 0;
        if (x is not MailMessageItem xa || y is not MailMessageItem ya) throw new ArgumentException("Message source order compares message rows only.");
        var rank = RankOf(xa).CompareTo(RankOf(ya));
        return IsReversed ? -rank : rank;
    }
    private decimal RankOf(MailMessageItem row)
    {
        if (_ranks.TryGetValue(row, out var rank)) return rank;
        if (_retiredRanks.TryGetValue(row, out var retired)) return retired.Value;
        // Rows that are neither ranked nor retired by the latest change throw instead of getting a
        // guessed position.
        throw new KeyNotFoundException("The compared message is not in the active source notification.");
    }
    private void SourceChanged(object? sender, NotifyCollectionChangedEventArgs args)
    {
        // Retired ranks live only until the next change notification.
        _retiredRanks.Clear();
        switch (args.Action)
        {
            case NotifyCollectionChangedAction.Add: AddRanks(args.NewItems!, args.NewStartingIndex); break;
            // Removing a duplicate still present elsewhere forces a rebuild; otherwise the
            // remaining ranks keep their gaps, which is fine because only relative order matters.
            case NotifyCollectionChangedAction.Remove: if (RemoveRanks(args.OldItems!)) Reindex(); break;
            case NotifyCollectionChangedAction.Replace or NotifyCollectionChangedAction.Move:
                // A move or replace retires the old rows first, so the same instance can be
                // re-added at its new index without failing the duplicate check.
                if (RemoveRanks(args.OldItems!)) Reindex(); else AddRanks(args.NewItems!, args.NewStartingIndex); break;
            // Reset and any other action rebuild all ranks from the source.
            default: Reindex(); break;
        }
    }
    private bool RemoveRanks(IList removed)
    {
        var canRebalance = false;
        foreach (MailMessageItem row in removed)
            if (_occurrences.TryGetValue(row, out var occurrences))
            {
                if (occurrences > 1) { _occurrences[row] = occurrences - 1; canRebalance = true; }
                else
                {
                    _occurrences.Remove(row);
                    // The rank is retired before removal so comparisons during this notification
                    // can still find it.
                    if (_ranks.TryGetValue(row, out var rank)) _retiredRanks.AddOrUpdate(row, new RetiredRank(rank));
                    _ranks.Remove(row);
                }
            }
        return canRebalance;
    }
    private void AddRanks(IList added, int start)
    {
        // Falls back to a rebuild for an invalid index, a range past the end, or a row that is
        // already ranked.
        if (start < 0 || start + added.Count > _source.Count || added.Cast<MailMessageItem>().Any(row => _ranks.ContainsKey(row)))
        {
            Reindex();
            return;
        }
        try
        {
            var hasPrevious = start > 0;
            var hasNext = start + added.Count < _source.Count;
            var previous = hasPrevious ? _ranks[_source[start - 1]] : decimal.Zero;
            var next = hasNext ? _ranks[_source[start + added.Count]] : previous + added.Count + decimal.One;
            // Inserting at the front mirrors appending: with the first rank 0 and two rows,
            // previous becomes -3 and the new ranks are -2 and -1.
            if (!hasPrevious && hasNext) previous = next - added.Count - decimal.One;
            // New rows are spread evenly between their neighbours; between ranks 2 and 3, two rows
            // get 2.333… and 2.666…; appending two after rank 5 gives 6 and 7.
            var step = (next - previous) / (added.Count + decimal.One);
            var lastRank = previous + step * added.Count;
            // When decimal precision runs out, the step rounds to zero or stops moving the rank,
            // and integer ranks are rebuilt.
            if (step <= decimal.Zero || previous + step <= previous || lastRank >= next) { Reindex(); return; }
            for (var i = 0; i < added.Count; i++)
            {
                var row = (MailMessageItem)added[i];
                // The same instance appearing twice in one batch cannot share a rank, so
                // everything is rebuilt.
                if (_ranks.ContainsKey(row)) { Reindex(); return; }
                _ranks.Add(row, previous + step * (i + 1));
                _occurrences.Add(row, 1);
            }
        }
        catch (OverflowException) { Reindex(); }
    }
    private void Reindex()
    {
        // Each row's first index becomes its rank; later duplicates only raise its occurrence
        // count.
        _ranks.Clear(); _occurrences.Clear();
        for (var i = 0; i < _source.Count; i++)
        {
            var row = _source[i];
            _ranks.TryAdd(row, i);
            _occurrences[row] = _occurrences.GetValueOrDefault(row) + 1;
        }
    }
    public void Dispose()
    {
        // Repeated calls do nothing after the first, which unsubscribes from the source.
        if (_disposed) return;
        _disposed = true;
        _source.CollectionChanged -= SourceChanged;
        _retiredRanks.Clear();
    }
    private sealed record RetiredRank(decimal Value);
}
