/*
 * Holds drawing state that all mail row surfaces of one DataGrid share. It builds a snapshot of
 * the visible columns, caches formatted text with least-recently-used eviction, and caches icons
 * resolved per DPI. For creates one instance per grid on first use. Surfaces register through
 * Attach and are held only weakly. Any column change marks the snapshot dirty, clears the text
 * cache and invalidates every live surface, while a horizontal scroll only repaints. Release
 * disposes the instance and forgets it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Ixberex.Editor.Rendering;

namespace SelveNex.Workspace;

internal sealed class MailRowDrawingContext : IDisposable
{
    /// <summary>
    /// The table does not keep a grid alive, so a context can be collected along with its grid even
    /// if Release is never called.
    /// </summary>
    private static readonly ConditionalWeakTable<DataGrid, MailRowDrawingContext> Contexts = new();
    internal const double FontSize = 14.666666666666666;
    /// <summary>
    /// These are the column properties that feed the Columns snapshot: size, whether the column is
    /// shown, and its order.
    /// </summary>
    private static readonly DependencyProperty[] ColumnProperties =
    {
        DataGridColumn.WidthProperty,
        DataGridColumn.VisibilityProperty,
        DataGridColumn.DisplayIndexProperty
    };

    private readonly DataGrid _grid;
    /// <summary>
    /// Surfaces are held weakly, so a row that is dropped is not kept alive here; dead entries are
    /// pruned in Attach.
    /// </summary>
    private readonly List<WeakReference<MailMessageRowSurface>> _surfaces = new();
    private readonly HashSet<DataGridColumn> _observed = new();
    /// <summary>
    /// Each entry stores its node in _lru, so a cache hit can move the node to the front without
    /// searching the list; the front of _lru is the most recently used entry and the back is the
    /// oldest.
    /// </summary>
    private readonly Dictionary<TextKey, (FormattedText Text, LinkedListNode<TextKey> Node)> _text = new();
    private readonly LinkedList<TextKey> _lru = new();
    /// <summary>
    /// Keyed by asset and both DPI scale factors, because the same asset resolves to a different
    /// bitmap at each scale.
    /// </summary>
    private readonly Dictionary<(BitmapSource Asset, double X, double Y), BitmapSource> _icons = new();
    /// <summary>
    /// Starts true so the first read of Columns builds the snapshot.
    /// </summary>
    private bool _dirty = true;
    private Column[] _columns = Array.Empty<Column>();
    /// <summary>
    /// Running total of the string lengths cached in _text, used as a second limit next to the
    /// entry count.
    /// </summary>
    private int _characters;
    private bool _disposed;
    private readonly Typeface _regular = new(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
    private readonly Typeface _bold = new(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);

    private MailRowDrawingContext(DataGrid grid)
    {
        _grid = grid;
        grid.Columns.CollectionChanged += ColumnsChanged;
        grid.ColumnReordered += ColumnReordered;
        grid.Loaded += GridLoaded;
        grid.Unloaded += GridUnloaded;
        ObserveColumns();
        // Registering on the grid catches ScrollChanged as it bubbles up from the grid's inner
        // ScrollViewer.
        grid.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(Scrolled));
    }

    internal static MailRowDrawingContext For(DataGrid grid)
    {
        return Contexts.GetValue(grid, static g => new MailRowDrawingContext(g));
    }

    internal static void Release(DataGrid grid)
    {
        // The context is disposed before it is removed, so a later For call on the same grid
        // builds a fresh one.
        if (Contexts.TryGetValue(grid, out MailRowDrawingContext context))
        {
            context.Dispose();
            Contexts.Remove(grid);
        }
    }

    internal void Attach(MailMessageRowSurface surface)
    {
        // Dead references are pruned first. The reference check then keeps a surface that attaches
        // again from being listed twice.
        _surfaces.RemoveAll(r => !r.TryGetTarget(out _));
        if (!_surfaces.Any(r => r.TryGetTarget(out MailMessageRowSurface existing) && ReferenceEquals(existing, surface)))
        {
            _surfaces.Add(new WeakReference<MailMessageRowSurface>(surface));
        }
    }

    private void ColumnsChanged(object s, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        ObserveColumns();
        Changed();
    }

    private void ColumnReordered(object s, DataGridColumnEventArgs e) => Changed();

    private void ObserveColumns()
    {
        // Columns no longer in the grid are unsubscribed first; ToArray lets them be removed from
        // _observed while looping.
        foreach (DataGridColumn column in _observed.Where(c => !_grid.Columns.Contains(c)).ToArray())
        {
            foreach (DependencyProperty property in ColumnProperties)
            {
                DependencyPropertyDescriptor
                    .FromProperty(property, typeof(DataGridColumn))
                    .RemoveValueChanged(column, ColumnChanged);
            }
            _observed.Remove(column);
        }

        foreach (DataGridColumn column in _grid.Columns)
        {
            // Add returns false for a column that is already observed, which stops a handler from
            // being subscribed twice.
            if (!_observed.Add(column))
            {
                continue;
            }
            foreach (DependencyProperty property in ColumnProperties)
            {
                DependencyPropertyDescriptor
                    .FromProperty(property, typeof(DataGridColumn))
                    .AddValueChanged(column, ColumnChanged);
            }
        }
    }

    private void ColumnChanged(object s, EventArgs e) => Changed();

    private void GridLoaded(object s, RoutedEventArgs e)
    {
        ObserveColumns();
        Changed();
    }

    private void GridUnloaded(object s, RoutedEventArgs e)
    {
        // Descriptor subscriptions are static roots, so they are dropped while the grid is
        // unloaded and restored on Loaded.
        foreach (DataGridColumn column in _observed)
        {
            foreach (DependencyProperty property in ColumnProperties)
            {
                DependencyPropertyDescriptor.FromProperty(property, typeof(DataGridColumn)).RemoveValueChanged(column, ColumnChanged);
            }
        }
        // With the set emptied, ObserveColumns in GridLoaded subscribes every column again.
        _observed.Clear();
    }

    private void Scrolled(object s, ScrollChangedEventArgs e)
    {
        // Vertical scrolling is ignored, and a horizontal scroll only repaints, because column
        // widths and order are unchanged.
        if (e.HorizontalChange == 0)
        {
            return;
        }
        foreach (WeakReference<MailMessageRowSurface> reference in _surfaces)
        {
            if (reference.TryGetTarget(out MailMessageRowSurface surface))
            {
                surface.InvalidateVisual();
            }
        }
    }

    private void Changed()
    {
        _dirty = true;
        // Cached layouts were keyed by the old column widths, so the whole text cache is dropped.
        ResetText();
        // A copy is iterated, so changes made to _surfaces during these calls do not disturb the
        // loop.
        foreach (WeakReference<MailMessageRowSurface> reference in _surfaces.ToArray())
        {
            if (reference.TryGetTarget(out MailMessageRowSurface surface))
            {
                surface.InvalidateMeasure();
                surface.InvalidateVisual();
                surface.InvalidateAutomation();
            }
        }
    }

    /// <summary>
    /// The snapshot is rebuilt only when dirty. Visible columns are taken in DisplayIndex order and
    /// each Left is the sum of the widths before it. For example, widths 120 and 200 give Lefts of
    /// 0 and 120.
    /// </summary>
    internal IReadOnlyList<Column> Columns
    {
        get
        {
            if (!_dirty)
            {
                return _columns;
            }
            List<Column> values = new();
            double left = 0;
            foreach (DataGridColumn column in _grid.Columns.Where(c => c.Visibility == Visibility.Visible).OrderBy(c => c.DisplayIndex))
            {
                // A column with no usable width yet, such as an ActualWidth of 0 before layout
                // with a MinWidth of 10, falls back to 20.
                double width = column.Width.IsAbsolute ? column.Width.Value : column.ActualWidth;
                if (!double.IsFinite(width) || width <= 0)
                {
                    width = Math.Max(20, column.MinWidth);
                }
                // The field comes from a text column's binding path, or else from SortMemberPath.
                // A template column with neither is treated as the attachment column.
                string @field = (column as DataGridTextColumn)?.Binding is System.Windows.Data.Binding binding
                    ? binding.Path.Path
                    : column.SortMemberPath;
                if (string.IsNullOrEmpty(@field) && column is DataGridTemplateColumn)
                {
                    @field = nameof(MailMessageItem.HasAttachment);
                }
                values.Add(new Column(column, @field, left, width));
                left += width;
            }
            _columns = values.ToArray();
            _dirty = false;
            return _columns;
        }
    }

    /// <summary>
    /// This is the right edge of the last visible column, so 120 and 200 give 320.
    /// </summary>
    internal double Width => Columns.Count == 0 ? 0 : Columns[^1].Left + Columns[^1].Width;

    /// <summary>
    /// Unknown or empty field names yield an empty string. Boolean fields map to a label when true
    /// and to an empty string when false.
    /// </summary>
    internal static string Value(MailMessageItem row, string field) => field switch
    {
        nameof(MailMessageItem.Sender) => row.Sender,
        nameof(MailMessageItem.DisplaySender) => row.DisplaySender,
        nameof(MailMessageItem.Address) => row.Address,
        nameof(MailMessageItem.Subject) => row.Subject,
        nameof(MailMessageItem.Received) => row.Received,
        nameof(MailMessageItem.Size) => row.Size,
        nameof(MailMessageItem.Category) => row.Category,
        nameof(MailMessageItem.To) => row.To,
        nameof(MailMessageItem.Cc) => row.Cc,
        nameof(MailMessageItem.Sent) => row.Sent,
        nameof(MailMessageItem.Mailbox) => row.Mailbox,
        nameof(MailMessageItem.Folder) => row.Folder,
        nameof(MailMessageItem.ReadStatus) => row.ReadStatus,
        nameof(MailMessageItem.IsFlagged) => row.IsFlagged ? "Flagged" : "",
        nameof(MailMessageItem.HasAttachment) => row.HasAttachment ? "Has attachments" : "",
        _ => ""
    };

    internal FormattedText Layout(string value, double width, bool bold, Brush brush, double dpi)
    {
        // The key holds every input that shapes the layout, so changing any one of them, such as
        // brush or DPI, gives a separate entry.
        TextKey key = new(value, width, bold, brush, dpi);
        if (_text.TryGetValue(key, out (FormattedText Text, LinkedListNode<TextKey> Node) cached))
        {
            _lru.Remove(cached.Node);
            _lru.AddFirst(cached.Node);
            return cached.Text;
        }
        // Builds a single line with character ellipsis; MaxTextWidth is at least 1, so a zero or
        // negative width still gives a valid layout.
        FormattedText text = new(value, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, bold ? _bold : _regular, FontSize, brush, dpi)
        {
            MaxTextWidth = Math.Max(1, width),
            MaxLineCount = 1,
            Trimming = TextTrimming.CharacterEllipsis
        };
        // Strings over 8192 characters are laid out but never cached.
        if (value.Length <= 8192)
        {
            LinkedListNode<TextKey> node = _lru.AddFirst(key);
            _text.Add(key, (text, node));
            _characters += value.Length;
            // Oldest entries are evicted until there are at most 4096 entries and 262144
            // characters. The entry just added keeps the list non-empty, so Last cannot be null
            // here.
            while (_text.Count > 4096 || _characters > 262144)
            {
                LinkedListNode<TextKey> oldest = _lru.Last!;
                _characters -= oldest.Value.Value.Length;
                _text.Remove(oldest.Value);
                _lru.RemoveLast();
            }
        }
        return text;
    }

    internal void ResetText()
    {
        _text.Clear();
        _lru.Clear();
        _characters = 0;
    }

    internal int CachedLayouts => _text.Count;
    internal int CachedCharacters => _characters;

    /// <summary>
    /// When the cache reaches 8 entries it is cleared entirely before the new icon is added, rather
    /// than evicting one entry.
    /// </summary>
    internal BitmapSource ResolveIcon(BitmapSource asset, DpiScale dpi)
    {
        (BitmapSource asset, double x, double y) key = (asset, dpi.DpiScaleX, dpi.DpiScaleY);
        if (_icons.TryGetValue(key, out BitmapSource cached))
        {
            return cached;
        }
        BitmapSource resolved = ExactPixelIcon.ResolveNativeBitmap(asset, dpi, 24, null);
        if (_icons.Count >= 8)
        {
            _icons.Clear();
        }
        _icons.Add(key, resolved);
        return resolved;
    }

    public void Dispose()
    {
        // A second call does nothing.
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        _grid.Columns.CollectionChanged -= ColumnsChanged;
        _grid.ColumnReordered -= ColumnReordered;
        _grid.Loaded -= GridLoaded;
        _grid.Unloaded -= GridUnloaded;
        // A new delegate for the same method and target compares equal, so it removes the handler
        // added in the constructor.
        _grid.RemoveHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(Scrolled));
        foreach (DataGridColumn column in _observed)
        {
            foreach (DependencyProperty property in ColumnProperties)
            {
                DependencyPropertyDescriptor.FromProperty(property, typeof(DataGridColumn)).RemoveValueChanged(column, ColumnChanged);
            }
        }
        foreach (WeakReference<MailMessageRowSurface> reference in _surfaces)
        {
            if (reference.TryGetTarget(out MailMessageRowSurface surface))
            {
                // Live surfaces are detached before the lists are cleared.
                surface.Detach();
            }
        }
        _observed.Clear();
        _surfaces.Clear();
        _icons.Clear();
        ResetText();
    }

    /// <summary>
    /// Left is the x offset measured from the start of the first visible column.
    /// </summary>
    internal sealed record Column(DataGridColumn Source, string Field, double Left, double Width);
    private readonly record struct TextKey(string Value, double Width, bool Bold, Brush Brush, double Dpi);
}
