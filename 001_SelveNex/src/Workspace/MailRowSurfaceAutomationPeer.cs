/*
 * Exposes a custom-drawn mail row to UI Automation as a group of per-column data cells, so
 * assistive tools can read and select message fields that have no visual element of their own. On
 * every child query, the outer peer builds new Cell peers from the surface's current DataContext
 * and Cells list. Each Cell remembers its message and column and checks them against the surface
 * before answering. It reads text through MailRowDrawingContext.Value and acts through the owning
 * DataGrid's selection, current cell and scrolling.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace SelveNex.Workspace;

internal sealed class MailRowSurfaceAutomationPeer : FrameworkElementAutomationPeer {
  private readonly MailMessageRowSurface surface;

  public MailRowSurfaceAutomationPeer(MailMessageRowSurface surface) : base(surface) => this.surface = surface;

  /// <summary>
  /// Each cell is one column of one message and implements every pattern it advertises itself,
  /// which is why GetPattern returns this.
  /// </summary>
  private sealed class Cell :
    AutomationPeer,
    IValueProvider,
    IGridItemProvider,
    ITableItemProvider,
    ISelectionItemProvider,
    IScrollItemProvider {
    private readonly MailMessageRowSurface surface;
    private readonly MailMessageItem item;
    private readonly MailRowDrawingContext.Column column;

    public Cell(MailMessageRowSurface surface, MailMessageItem item, MailRowDrawingContext.Column column) {
      this.surface = surface;
      this.item = item;
      this.column = column;
    }

    private DataGrid Grid =>
      surface.GridOwner ?? throw new ElementNotAvailableException();

    /// <summary>
    /// Throws the standard element-gone error once the surface shows a different message or the
    /// column has left the grid. This stops a stale peer from reporting another row's data.
    /// </summary>
    private void Check() {
      if (!ReferenceEquals(surface.DataContext, item) ||
          !Grid.Columns.Contains(column.Source))
        throw new ElementNotAvailableException();
    }

    public override object? GetPattern(PatternInterface pattern) =>
      pattern is PatternInterface.Value
        or PatternInterface.GridItem or PatternInterface.TableItem
        or PatternInterface.SelectionItem or PatternInterface.ScrollItem
      ? this
      : null;

    protected override string GetNameCore() {
      Check();
      return MailRowDrawingContext.Value(item, column.Field);
    }

    /// <summary>
    /// Cells are leaves; the whole field is exposed through Name and Value.
    /// </summary>
    protected override List<AutomationPeer> GetChildrenCore() => new();
    protected override string GetAutomationIdCore() => column.Field;
    protected override string GetClassNameCore() => "DataGridCell";
    protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.DataItem;
    protected override string GetItemTypeCore() => column.Source.Header as string ?? column.Field;
    protected override string GetItemStatusCore() => item.IsUnread ? "Unread" : "Read";
    protected override string GetHelpTextCore() => "Read-only message field";
    protected override string GetAcceleratorKeyCore() => "";
    protected override string GetAccessKeyCore() => "";
    protected override AutomationPeer? GetLabeledByCore() => null;
    protected override bool IsControlElementCore() => true;
    protected override bool IsContentElementCore() => true;
    protected override bool IsEnabledCore() => Grid.IsEnabled;
    protected override bool IsKeyboardFocusableCore() => true;
    /// <summary>
    /// The cell counts as focused only when focus is inside the grid, this message is the selected
    /// item, and the grid's current cell is in this column.
    /// </summary>
    protected override bool HasKeyboardFocusCore() =>
      Grid.IsKeyboardFocusWithin && IsSelected &&
      ReferenceEquals(Grid.CurrentCell.Column, column.Source);
    protected override bool IsPasswordCore() => false;
    protected override AutomationOrientation GetOrientationCore() => AutomationOrientation.None;
    protected override bool IsRequiredForFormCore() => false;
    /// <summary>
    /// A cell is offscreen exactly when its clipped screen rectangle is empty.
    /// </summary>
    protected override bool IsOffscreenCore() => GetBoundingRectangleCore().IsEmpty;

    /// <summary>
    /// PointToScreen returns device pixels, so the column's size in device-independent units is
    /// scaled by DPI. At 150% scaling, a column 100 wide becomes 150 pixels. The result is clipped
    /// to the visible viewport.
    /// </summary>
    protected override Rect GetBoundingRectangleCore() {
      Check();
      if (!surface.IsVisible || PresentationSource.FromVisual(surface) is null)
        return Rect.Empty;
      // Position comes from the surface's current layout entry for this column, found by its
      // source column, rather than from the captured entry.
      MailRowDrawingContext.Column? current =
        surface.Cells.FirstOrDefault(c => ReferenceEquals(c.Source, column.Source));
      if (current is null)
        return Rect.Empty;
      Point origin = surface.PointToScreen(new Point(current.Left, 0));
      DpiScale dpi = VisualTreeHelper.GetDpi(surface);
      var rect = new Rect(origin, new Size(current.Width * dpi.DpiScaleX,
        surface.ActualHeight * dpi.DpiScaleY));
      FrameworkElement viewport = Grid;
      // The nearest ScrollContentPresenter ancestor is the scrolled viewport; without one, the
      // grid's own bounds are used.
      for (DependencyObject? parent = VisualTreeHelper.GetParent(surface);
           parent is not null; parent = VisualTreeHelper.GetParent(parent))
        if (parent is ScrollContentPresenter presenter) {
          viewport = presenter;
          break;
        }
      Point viewportOrigin = viewport.PointToScreen(new Point());
      var client = new Rect(viewportOrigin,
        new Size(viewport.ActualWidth * dpi.DpiScaleX,
          viewport.ActualHeight * dpi.DpiScaleY));
      // When the cell lies outside the viewport, Intersect yields Rect.Empty, which callers treat
      // as offscreen.
      rect.Intersect(client);
      return rect;
    }

    protected override Point GetClickablePointCore() {
      Rect rect = GetBoundingRectangleCore();
      // NaN coordinates mean no clickable point when nothing is visible.
      return rect.IsEmpty
        ? new Point(double.NaN, double.NaN)
        : new Point(rect.Left + rect.Width / 2, rect.Top + rect.Height / 2);
    }

    /// <summary>
    /// Selecting first makes this the grid's current cell, so keyboard focus lands on it when the
    /// grid takes focus.
    /// </summary>
    protected override void SetFocusCore() {
      Select();
      Grid.Focus();
    }

    public bool IsReadOnly => true;

    public string Value {
      get {
        Check();
        return MailRowDrawingContext.Value(item, column.Field);
      }
    }

    public void SetValue(string value) =>
      throw new InvalidOperationException("The message list is read-only.");

    public int Row {
      get {
        Check();
        // -1 when the surface has no owning row.
        return surface.RowOwner?.GetIndex() ?? -1;
      }
    }

    public int Column => Grid.Columns.IndexOf(column.Source);
    public int RowSpan => 1;
    public int ColumnSpan => 1;
    public IRawElementProviderSimple ContainingGrid =>
      ProviderFromPeer(UIElementAutomationPeer.CreatePeerForElement(Grid)!);
    public IRawElementProviderSimple[] GetRowHeaderItems() => Array.Empty<IRawElementProviderSimple>();

    /// <summary>
    /// Searches the grid's visual tree for the header bound to this column; returns no header items
    /// if none is realized.
    /// </summary>
    public IRawElementProviderSimple[] GetColumnHeaderItems() =>
      Descendants<DataGridColumnHeader>(Grid).FirstOrDefault(h => ReferenceEquals(h.Column, column.Source))
        is { } header
      ? new[] { ProviderFromPeer(UIElementAutomationPeer.CreatePeerForElement(header)!) }
      : Array.Empty<IRawElementProviderSimple>();

    public bool IsSelected => ReferenceEquals(Grid.SelectedItem, item);
    public IRawElementProviderSimple SelectionContainer => ContainingGrid;

    /// <summary>
    /// Replaces the grid's selected item and moves the current cell here.
    /// </summary>
    public void Select() {
      Check();
      Grid.SelectedItem = item;
      Grid.CurrentCell = new DataGridCellInfo(item, column.Source);
    }

    /// <summary>
    /// Adding to the selection behaves the same as Select and replaces the existing selection.
    /// </summary>
    public void AddToSelection() => Select();

    public void RemoveFromSelection() {
      Check();
      if (IsSelected)
        Grid.SelectedItem = null;
    }

    public void ScrollIntoView() {
      Check();
      Grid.ScrollIntoView(item, column.Source);
    }
  }

  protected override string GetClassNameCore() => "Message cells";
  protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Group;
  protected override string GetNameCore() => "Message details";

  /// <summary>
  /// Returns no children when the surface's DataContext is not a message.
  /// </summary>
  protected override List<AutomationPeer> GetChildrenCore() =>
    surface.DataContext is MailMessageItem item
    ? surface.Cells.Select(column => (AutomationPeer)new Cell(surface, item, column)).ToList()
    : new List<AutomationPeer>();

  /// <summary>
  /// Depth-first pre-order walk of the visual tree, recursing into every child, including children
  /// of matches.
  /// </summary>
  private static IEnumerable<T> Descendants<T>(DependencyObject root)
    where T : DependencyObject {
    for (int index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++) {
      DependencyObject child = VisualTreeHelper.GetChild(root, index);
      if (child is T typed)
        yield return typed;
      foreach (T nested in Descendants<T>(child))
        yield return nested;
    }
  }
}
