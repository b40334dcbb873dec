/*
 * Hosts the mail search panel: the user picks a mailbox, an optional folder scope and up to twelve
 * field filters. RunAsync pages through the local search on the thread pool, streaming hits into a
 * bound collection. A parallel recent-mail refresh inserts new matches at their sorted position. A
 * generation counter, bumped by criteria changes, runs and disposal, lets each awaited step
 * discard output from a superseded search. Once paging completes the results are sorted off the
 * dispatcher and the live partial keeps them current.
 */
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using SelveNex.Intelligence;
using SelveNex.Providers;
using SelveNex.Reading;
using SelveNex.Scrolling;
using Hit = SelveNex.Intelligence.RetainedSearchHit;

namespace SelveNex.Shell;

public partial class MailSearchPanel : UserControl, IDisposable
{
    /// <summary>
    /// One ready-to-publish result set: the immutable snapshot, the bound collection in the same
    /// order, the dedup key sets and an id lookup for restoring selection.
    /// </summary>
    private sealed record LiveView(
        ImmutableList<Hit> Hits,
        ObservableCollection<Hit> Bound,
        HashSet<Guid> Ids,
        HashSet<RetainedSearchSource> Headers,
        HashSet<RetainedSearchOriginalSource> Originals,
        Dictionary<Guid, Hit> ById);

    /// <summary>
    /// One row of the folder picker; a chosen path that can no longer be opened is still listed,
    /// labelled unavailable, so it can be unchosen.
    /// </summary>
    private sealed class FolderChoice(string path, bool selected, bool available)
    {
        public string Path { get; } = path;
        public string Label => available ? Path : Path + " · unavailable";
        public bool IsChosen { get; set; } = selected;
    }

    /// <summary>
    /// Item-template converter that marks removed mailboxes as retained; it captures the removed
    /// set, so SetMailboxes builds a new one when that set changes.
    /// </summary>
    private sealed class RetainedMailboxLabel(HashSet<Guid> removed) : IValueConverter
    {
        public object Convert(object value, Type target, object parameter, CultureInfo culture) =>
            value is ProviderMailbox box
                ? box.DisplayLabel + (removed.Contains(box.Id) ? " · Retained" : "")
                : "";
        public object ConvertBack(object value, Type target, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }

    private const string ContentCoverage =
        "Bodies, MIME headers and filenames can be searched once the original is saved.";
    /// <summary>
    /// Runs the paged queries; when it is also a ProviderMailboxManager it becomes _directory,
    /// enabling folder scopes, live updates and index settings.
    /// </summary>
    private readonly IRetainedMailSearch _search;
    /// <summary>
    /// Optional recent-mail checker; it gets a callback for batches of new hits and returns how
    /// current the check was. It defaults to the directory's own.
    /// </summary>
    private readonly Func<Guid, RetainedSearchRequest, Func<IReadOnlyList<Hit>, Task>, CancellationToken,
        Task<MailboxSearchFreshness>>? _refreshRecentMatches;
    private readonly MessageTableScrollController _scroll;
    /// <summary>
    /// Foreground page search, recent-mail check and folder-list load; each is cleared only by the
    /// run that set it, found by reference comparison.
    /// </summary>
    private CancellationTokenSource? _request, _refreshRequest, _folderLoad;
    private RetainedSearchCursor? _next;
    /// <summary>
    /// _generation identifies the current search; _recentPrefixCount counts recent hits kept sorted
    /// at the top of results not yet sorted.
    /// </summary>
    private int _generation, _examined, _unavailableBodies, _unavailableAttachments, _recentPrefixCount;
    /// <summary>
    /// _resultsAreSorted means _results follows the current sort order, which decides where
    /// AddResult inserts recent hits.
    /// </summary>
    private bool _publishingSort, _resultsAreSorted, _localSearchComplete;
    /// <summary>
    /// Changes with every sort request and sort run so views and sorts built under an older order
    /// are dropped.
    /// </summary>
    private int _sortGeneration, _selectionGeneration;
    private bool _disposed;
    private string? _freshnessNote;
    private DateTimeOffset? _lastCheckedAt;
    private ProviderMailboxManager? _directory;
    private bool _directoryRefreshing, _directoryAgain;
    /// <summary>
    /// Folder scope per mailbox id and connection id, stored sorted and distinct; no entry means
    /// all folders.
    /// </summary>
    private readonly Dictionary<(Guid, Guid), string[]> _folderScopes = [];
    private FolderChoice[] _folderChoices = [];

    internal IReadOnlyList<string> SelectedFolderPaths =>
        SearchMailbox.SelectedItem is ProviderMailbox box &&
        _folderScopes.TryGetValue((box.Id, box.ConnectionId), out var paths)
            ? paths
            : [];

    /// <summary>
    /// Normalizes the chosen paths and stores them for the selected mailbox. For b, a, b it stores
    /// a, b. An unchanged scope returns without invalidating, an empty choice removes the entry,
    /// and a null or empty name throws ArgumentException.
    /// </summary>
    internal void SetFolderScope(IReadOnlyList<string> paths)
    {
        if (SearchMailbox.SelectedItem is not ProviderMailbox box) return;
        var normalized = paths.Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal).ToArray();
        if (normalized.Any(string.IsNullOrEmpty))
            throw new ArgumentException("Choose a named folder.", nameof(paths));
        if (SelectedFolderPaths.SequenceEqual(normalized, StringComparer.Ordinal)) return;
        if (normalized.Length == 0)
            _folderScopes.Remove((box.Id, box.ConnectionId));
        else _folderScopes[(box.Id, box.ConnectionId)] = normalized;
        // A new scope changes the query, so shown results are cleared.
        UpdateFolderScopeLabel(); Invalidate();
    }

    private void UpdateFolderScopeLabel()
    {
        var paths = SelectedFolderPaths;
        FolderScopeButton.SetResourceReference(BackgroundProperty,
            paths.Count == 0 ? "SurfaceBrushElevated" : "SelectionBrush");
        FolderScopeButton.SetResourceReference(ForegroundProperty,
            paths.Count == 0 ? "TextPrimaryBrush" : "SelectionForegroundBrush");
        FolderScopeLabel.Text = paths.Count switch
        {
            0 => "All folders", 1 => paths[0], _ => $"{paths.Count:N0} folders"
        };
        FolderScopeButton.ToolTip = paths.Count == 0
            ? "Choose folders to search in this mailbox"
            : string.Join(Environment.NewLine, paths);
        FolderScopeButton.IsEnabled =
            SearchMailbox.SelectedItem is ProviderMailbox && _directory is not null;
        AutomationProperties.SetHelpText(FolderScopeButton, FolderScopeLabel.Text);
    }

    /// <summary>
    /// Loads the folder list when the scope popup opens. Each open cancels the previous load, whose
    /// token is linked to the panel lifetime. The list is the openable folders plus any chosen
    /// paths, with INBOX first in any letter case and the rest by case-insensitive current-culture
    /// name.
    /// </summary>
    private async void FolderScope_Opened(object? sender, EventArgs e)
    {
        if (_directory is null || SearchMailbox.SelectedItem is not ProviderMailbox box)
            return;
        _folderLoad?.Cancel();
        using var pending = CancellationTokenSource.CreateLinkedTokenSource(
            _directoryLifetime.Token);
        _folderLoad = pending;
        _folderChoices = [];
        FolderFilter.Clear();
        FolderFilter.Focus();
        FolderChoices.ItemsSource = null;
        FolderChoiceStatus.Text = "Loading saved folders…";
        FolderChoiceStatus.Visibility = Visibility.Visible;
        ApplyFolderScope.IsEnabled = false;
        var selected = SelectedFolderPaths.ToHashSet(StringComparer.Ordinal);
        try
        {
            var folders = await _directory.FoldersAsync(box, pending.Token);
            var choices = await Task.Run(() =>
            {
                var available = folders.Where(folder => folder.CanOpen)
                    .Select(folder => folder.Path)
                    .ToHashSet(StringComparer.Ordinal);
                return available.Union(selected, StringComparer.Ordinal)
                    .OrderByDescending(path => path.Equals("INBOX",
                        StringComparison.OrdinalIgnoreCase))
                    .ThenBy(path => path, StringComparer.CurrentCultureIgnoreCase)
                    .Select(path => new FolderChoice(
                        path, selected.Contains(path), available.Contains(path)))
                    .ToArray();
            }, pending.Token);
            // Choices from a load that was cancelled, by closing or reopening the popup, are
            // dropped.
            pending.Token.ThrowIfCancellationRequested();
            _folderChoices = choices;
            ShowMatchingFolders();
        }
        catch (OperationCanceledException) when (pending.IsCancellationRequested) { }
        catch
        {
            // A failure after the popup closed or reopened isn't reported; a reopened load reports
            // its own outcome.
            if (pending.IsCancellationRequested) return;
            FolderChoiceStatus.Text =
                "Saved folders couldn’t be loaded. Reopen the folder list to try again.";
            FolderChoiceStatus.Visibility = Visibility.Visible;
        }
        finally { if (ReferenceEquals(_folderLoad, pending)) _folderLoad = null; }
    }

    /// <summary>
    /// Filters by case-insensitive substring; Apply looks at choices across the whole list, so a
    /// filter that hides a chosen folder doesn't disable it.
    /// </summary>
    private void ShowMatchingFolders()
    {
        var filter = FolderFilter.Text.Trim();
        var matches = filter.Length == 0 ? _folderChoices :
            [.. _folderChoices.Where(folder =>
                folder.Path.Contains(filter, StringComparison.OrdinalIgnoreCase))];
        FolderChoices.ItemsSource = matches;
        FolderChoiceStatus.Text = filter.Length == 0
            ? "No saved folders in this mailbox." : "No matching folder.";
        FolderChoiceStatus.Visibility =
            matches.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        ApplyFolderScope.IsEnabled = _folderChoices.Any(folder => folder.IsChosen);
    }
    private void FolderFilter_Changed(object sender, RoutedEventArgs e)
    {
        // The null check covers the handler firing before the list control is assigned; with no
        // loaded choices there's nothing to filter.
        if (FolderChoices is not null && _folderChoices.Length != 0) ShowMatchingFolders();
    }
    private void FolderChoice_Click(object sender, RoutedEventArgs e) =>
        ApplyFolderScope.IsEnabled = _folderChoices.Any(folder => folder.IsChosen);
    private void FolderScope_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        // Handling Escape closes only the popup and returns focus to its button.
        e.Handled = true; FolderScopeButton.IsChecked = false; FolderScopeButton.Focus();
    }
    private void FolderScope_Closed(object? sender, EventArgs e) => _folderLoad?.Cancel();
    private void ApplyFolderScope_Click(object sender, RoutedEventArgs e)
    {
        SetFolderScope([.. _folderChoices.Where(choice => choice.IsChosen)
            .Select(choice => choice.Path)]);
        FolderScopeButton.IsChecked = false; Phrase.Focus();
    }
    private void ResetFolderScope_Click(object sender, RoutedEventArgs e)
    {
        SetFolderScope([]); FolderScopeButton.IsChecked = false; Phrase.Focus();
    }

    /// <summary>
    /// Ticks every two seconds at background priority while the panel is loaded, queueing a live
    /// check.
    /// </summary>
    private readonly DispatcherTimer _liveTimer = new(DispatcherPriority.Background)
    {
        Interval = TimeSpan.FromSeconds(2)
    };
    /// <summary>
    /// Folder-removal review masks keyed by review id; Accepted stays false while the review is
    /// only a preview.
    /// </summary>
    private readonly Dictionary<Guid, (FolderRemovalReview Review, bool Accepted)> _reviewMasks = [];
    /// <summary>
    /// Added field filters in display order; the inputs' text is read when a search starts.
    /// </summary>
    private readonly List<(MailSearchField Field, TextBox Input)> _fields = [];
    private ObservableCollection<Hit> _results = [];
    /// <summary>
    /// Ids of removed mailboxes, labelled Retained in the picker and previewed from saved copies.
    /// </summary>
    private HashSet<Guid> _visibleIds = [], _removedMailboxes = [];
    private HashSet<RetainedSearchSource> _visibleHeaders = [];
    private HashSet<RetainedSearchOriginalSource> _visibleOriginals = [];
    /// <summary>
    /// Every hit accepted into the current results, in arrival order or the last published view's
    /// order; sorts and live filtering start from it.
    /// </summary>
    private ImmutableList<Hit> _sortSnapshot = [];
    private string _sortMember = nameof(Hit.ReceivedAt);
    private bool _sortDescending = true;
    private CancellationTokenSource? _liveWork;
    private long _maskVersion;
    /// <summary>
    /// Header sequence after which the next delta read starts; null until a first page or a full
    /// refresh supplies one.
    /// </summary>
    private long? _deltaSequence;
    private bool _readingDelta, _forceCheck, _checking, _hideChecking, _hideAgain;
    /// <summary>
    /// 0/1 flags switched with Interlocked so only one live check and one hidden-hit pass are
    /// queued at a time.
    /// </summary>
    private int _checkQueued, _hideQueued;
    /// <summary>
    /// Cancelled on disposal; folder loads, directory refreshes, index reads and live work use it
    /// or tokens linked to it.
    /// </summary>
    private readonly CancellationTokenSource _directoryLifetime = new();
    internal MailSearchPanel(
        IRetainedMailSearch search,
        Func<Guid, RetainedSearchRequest, Func<IReadOnlyList<Hit>, Task>, CancellationToken,
            Task<MailboxSearchFreshness>>? refreshRecentMatches = null,
        IMailHtmlReader? previewReader = null)
    {
        _search = search;
        InitializeComponent();
        Results.ItemsSource = _results; UpdateSortIndicators();
        InitializePreview(previewReader);
        FramePacedGridSplitter.AddObserver(SearchPreviewDivider, SetPreviewResizing);
        if (search is ProviderMailboxManager directory)
        {
            // The directory is assigned before InitializeLiveSearch, which wires live events only
            // when one exists.
            _directory = directory; directory.ConnectionsChanged += DirectoryChanged;
            refreshRecentMatches ??= directory.RefreshRecentSearchMatchesAsync;
        }
        _refreshRecentMatches = refreshRecentMatches;
        InitializeLiveSearch();
        UpdateCoverage();
        SizeChanged += (_, e) =>
        {
            if (e.HeightChanged)
                CriteriaViewport.MaxHeight = Math.Clamp(e.NewSize.Height - 280, 40, 165);
        };
        // Rows are keyed by hit id for scroll anchoring; items that aren't hits get no key.
        _scroll = new(Results, item => item is Hit hit ? hit.Id.ToString("N") : null);

        foreach (var field in new[] {
            MailSearchField.From, MailSearchField.To, MailSearchField.Cc,
            MailSearchField.Bcc, MailSearchField.Correspondent, MailSearchField.Subject,
            MailSearchField.Body, MailSearchField.AttachmentName, MailSearchField.After,
            MailSearchField.Before })
        {
            var add = new Button { Content = "+ " + Label(field), Margin = new(0,0,5,4), Padding = new(8,3,8,3) };
            add.Click += (_, _) => AddField(field);
            FieldButtons.Children.Add(add);
        }
        // Fields whose numeric value is above 9 go into the More fields menu instead of getting
        // their own button; with none, no menu is added.
        var extended = Enum.GetValues<MailSearchField>().Where(field => (int)field > 9).ToArray();
        if (extended.Length != 0)
        {
            var more = new Button { Content = "More fields…", Margin = new(0,0,5,4), Padding = new(8,3,8,3) };
            var menu = new ContextMenu { PlacementTarget = more, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
            foreach (var field in extended)
            {
                var item = new MenuItem { Header = Label(field) };
                item.Click += (_, _) => AddField(field);
                menu.Items.Add(item);
            }
            more.Click += (_, _) => menu.IsOpen = true;
            FieldButtons.Children.Add(more);
        }
    }
    /// <summary>
    /// Updates the mailbox list. The item template is rebuilt only when the removed set changes,
    /// since its converter holds that set. An identical list keeps the selection untouched.
    /// Otherwise the currently selected id, else the given one, is reselected, falling back to the
    /// first mailbox.
    /// </summary>
    internal void SetMailboxes(IReadOnlyList<ProviderMailbox> boxes, Guid? selected, IReadOnlySet<Guid>? removed = null)
    {
        var hidden = removed is null ? [] : removed.ToHashSet();
        if (!_removedMailboxes.SetEquals(hidden) || SearchMailbox.ItemTemplate is null)
        {
            _removedMailboxes = hidden; SearchMailbox.DisplayMemberPath = "";
            var text = new FrameworkElementFactory(typeof(TextBlock));
            text.SetBinding(TextBlock.TextProperty, new Binding(".")
            { Converter = new RetainedMailboxLabel(hidden) });
            SearchMailbox.ItemTemplate = new DataTemplate { VisualTree = text };
        }
        if (SearchMailbox.ItemsSource is IReadOnlyList<ProviderMailbox> current &&
            current.SequenceEqual(boxes)) return;
        var old = (SearchMailbox.SelectedItem as ProviderMailbox)?.Id ?? selected;
        SearchMailbox.ItemsSource = boxes;
        SearchMailbox.SelectedItem = boxes.FirstOrDefault(b => b.Id == old) ?? boxes.FirstOrDefault();
    }
    /// <summary>
    /// Connection changes may be raised off the dispatcher; the refresh is posted onto it at
    /// background priority.
    /// </summary>
    private void DirectoryChanged(object? sender, EventArgs args)
    {
        if (!_disposed)
            _ = Dispatcher.BeginInvoke(DispatcherPriority.Background, () => _ = RefreshRetainedDirectoryAsync());
    }

    /// <summary>
    /// Reloads retained and removed mailboxes. A refresh requested while one runs only sets
    /// _directoryAgain, and the loop repeats while such requests arrived during a pass, so later
    /// changes are picked up without overlapping calls.
    /// </summary>
    internal async Task RefreshRetainedDirectoryAsync()
    {
        if (_disposed || _directory is null) return;
        if (_directoryRefreshing) { _directoryAgain = true; return; }
        _directoryRefreshing = true;
        try
        {
            do
            {
                _directoryAgain = false;
                var boxes = await _directory.RetainedMailboxesAsync(_directoryLifetime.Token);
                var removed = await _directory.RemovedMailboxesAsync(_directoryLifetime.Token);
                if (!_disposed)
                    SetMailboxes(boxes,
                        (SearchMailbox.SelectedItem as ProviderMailbox)?.Id,
                        removed.Select(box => box.Id).ToHashSet());
            }
            while (!_disposed && _directoryAgain);
        }
        catch (OperationCanceledException) { }
        catch
        {
            if (!_disposed)
                SearchStatus.Text = "The retained mailbox list could not refresh. Existing search results are preserved.";
        }
        finally { _directoryRefreshing = false; }
    }
    internal event Action? DockRequested;
    internal event Action? HideRequested;
    internal void SetDetached(bool detached, string dockTarget = "mailbox browser")
    {
        DockButton.Content = detached ? "Dock" : "Detach";
        AutomationProperties.SetName(DockButton, detached
            ? "Dock search in " + dockTarget : "Detach search into a non-modal window");
    }
    internal bool IsRetainedMailbox(Guid id) => _removedMailboxes.Contains(id);
    /// <summary>
    /// Selects the mailbox with this id if the picker lists it, otherwise returns false.
    /// </summary>
    internal bool ChooseMailbox(Guid id)
    {
        if (SearchMailbox.Items.OfType<ProviderMailbox>().SingleOrDefault(b => b.Id == id)
            is not ProviderMailbox box) return false;
        SearchMailbox.SelectedItem = box; return true;
    }
    internal event Action<Guid, Hit>? OpenResultRequested;

    private static string Label(MailSearchField field) => field switch
    {
        MailSearchField.After => "After (UTC)",
        MailSearchField.Before => "Before (UTC)",
        MailSearchField.AttachmentName => "Filename",
        MailSearchField.AttachmentText => "Attachment text",
        MailSearchField.AttachmentType => "Attachment type",
        MailSearchField.AttachmentExtension => "File extension",
        MailSearchField.AttachmentSize => "Attachment size",
        MailSearchField.AttachmentPresence => "Has attachment",
        MailSearchField.ReplyTo => "Reply-to",
        MailSearchField.ReadState => "Read status",
        MailSearchField.FlagState => "Flag status",
        MailSearchField.InReplyTo => "In-reply-to",
        MailSearchField.ReturnPath => "Return path",
        MailSearchField.MessageId => "Message ID",
        MailSearchField.SentDate => "Date sent",
        MailSearchField.ReceivedDate => "Date received",
        MailSearchField.Larger => "Larger than",
        MailSearchField.Smaller => "Smaller than",
        MailSearchField.Exists => "Has field",
        MailSearchField.Header => "MIME header",
        _ => field.ToString()
    };

    /// <summary>
    /// Adds a filter row with its own remove button; at twelve fields it refuses and returns null.
    /// Adding or removing a row invalidates the results, and Enter in the new input runs the
    /// search.
    /// </summary>
    internal TextBox? AddField(MailSearchField field)
    {
        if (_fields.Count >= 12)
        {
            SearchStatus.Text = "Up to 12 fields can be combined. Remove one to add another.";
            return null;
        }
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(0,0,8,4) };
        row.Children.Add(new TextBlock { Text = Label(field), VerticalAlignment = VerticalAlignment.Center, Margin = new(0,0,5,0) });
        var input = new TextBox { Width = 150, Height = 30, MaxLength = 512, Padding = new(6,3,6,3) };
        AutomationProperties.SetName(input, Label(field) + " search filter");
        input.ToolTip = field switch
        {
            MailSearchField.After or MailSearchField.Before => "UTC received date, YYYY-MM-DD. After includes that date. Before excludes it.",
            MailSearchField.Size or MailSearchField.Larger or MailSearchField.Smaller => "Enter a size such as 5MB.",
            MailSearchField.Header => "Enter the header name and value, for example X-Ticket=317.",
            MailSearchField.Exists => "Enter a field name, for example cc.",
            MailSearchField.ReadState => "Enter read or unread.",
            MailSearchField.FlagState => "Enter flagged or unflagged.",
            MailSearchField.AttachmentPresence => "Enter attachment.",
            _ => "Search this field for the entered text. All added filters must match."
        };
        input.TextChanged += Criteria_Changed; input.KeyDown += Phrase_KeyDown;
        row.Children.Add(input);
        var remove = new Button { Content = "×", Padding = new(6,2,6,2) };
        AutomationProperties.SetName(remove, "Remove " + Label(field));
        remove.Click += (_, _) => { Fields.Children.Remove(row); _fields.RemoveAll(f => ReferenceEquals(f.Input, input)); Invalidate(); };
        row.Children.Add(remove);
        Fields.Children.Add(row); _fields.Add((field, input)); Invalidate();
        input.Focus();
        return input;
    }

    private void Criteria_Changed(object sender, RoutedEventArgs e)
    {
        // The null check covers change events raised before the status text exists.
        if (SearchStatus is null) return;
        // A mailbox change also closes the folder popup, shows that mailbox's scope and reloads
        // the index summary if the options are open.
        if (sender == SearchMailbox)
        {
            FolderScopeButton.IsChecked = false;
            UpdateFolderScopeLabel();
            if (SearchOptions.IsExpanded) SearchOptions_Expanded(sender, e);
        }
        Invalidate();
    }

    /// <summary>
    /// Discards the current search after a criteria change. The generation bump makes pending page,
    /// sort and refresh continuations drop their output, and live tracking stays off until the next
    /// run.
    /// </summary>
    private void Invalidate()
    {
        ResetLiveSearch();
        _generation++;
        _request?.Cancel();
        _refreshRequest?.Cancel(); _refreshRequest = null;
        ClearResults();
        _freshnessNote = null; _lastCheckedAt = null;
        UpdateCoverage();
        MoreButton.IsEnabled = false; MoreButton.Visibility = Visibility.Collapsed;
        SearchProgress.Visibility = Visibility.Collapsed;
        SearchButton.IsEnabled = true; StopButton.IsEnabled = false;
        EmptyState.Visibility = Visibility.Visible;
        EmptyHint.Text = "Press Search or Enter to find messages across the selected mailbox.";
        SearchStatus.Text = "Criteria changed. Press Search or Enter. Added fields are combined with AND.";
    }
    private async void Search_Click(object sender, RoutedEventArgs e) => await RunAsync(false);
    private async void More_Click(object sender, RoutedEventArgs e) => await RunAsync(true);
    private async void Phrase_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) { e.Handled = true; await RunAsync(false); }
    }
    private void Stop_Click(object sender, RoutedEventArgs e)
    {
        // Stop keeps the results found so far; a cancelled RunAsync keeps its cursor, so More can
        // resume.
        ResetLiveSearch();
        _request?.Cancel(); _refreshRequest?.Cancel();
    }
    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        Fields.Children.Clear(); _fields.Clear(); Phrase.Clear(); IncludeDeleted.IsChecked = false;
        // Resetting the scope invalidates only when a scope was set; the explicit call covers an
        // already empty scope.
        SetFolderScope([]); Invalidate();
    }
    private string MatchSummary => _results.Count == 1 ? "1 match" : $"{_results.Count:N0} matches";
    private void UpdateCoverage()
    {
        // Shows a checking note while a recent-mail check runs, otherwise the last freshness note.
        var refresh = _refreshRequest is null
            ? _freshnessNote ?? ""
            : "Checking for new mail… ";
        var last = _lastCheckedAt is { } checkedAt
            ? $"Last successful check {checkedAt.ToLocalTime():g}. " : "";
        CoverageStatus.Text = refresh + last + ContentCoverage;
    }
    private void ClearResults()
    {
        _next = null; _examined = _unavailableBodies = _unavailableAttachments = _recentPrefixCount = 0;
        _localSearchComplete = _resultsAreSorted = false;
        _results.Clear();
        _visibleIds.Clear(); _visibleHeaders.Clear(); _visibleOriginals.Clear();
        _sortSnapshot = [];
        ResetPreview();
    }
    /// <summary>
    /// Adds one hit unless a review mask hides it or its id, header source or original source was
    /// already seen. Non-recent hits append in page order. Recent hits go to their sorted position
    /// by binary search, over the whole list once sorted, otherwise only within the recent prefix,
    /// which grows by one. The search finds the upper bound, so a hit equal to existing ones goes
    /// after them; with a prefix of 2, a hit sorting between them lands at index 1.
    /// </summary>
    private void AddResult(Hit hit, bool recent)
    {
        if (_reviewMasks.Values.Any(mask => InEmptyReview(hit, mask.Review)))
            return;
        var added = _visibleIds.Add(hit.Id);
        if (hit.Source is { } source) added &= _visibleHeaders.Add(source);
        if (hit.OriginalSource is { } original) added &= _visibleOriginals.Add(original);
        if (!added) return;
        // The snapshot grows for every accepted hit, so a later sort or live filter includes it.
        _sortSnapshot = _sortSnapshot.Add(hit);
        if (!recent) { _results.Add(hit); return; }
        var low = 0; var high = _resultsAreSorted ? _results.Count : _recentPrefixCount;
        while (low < high)
        {
            var mid = low + (high - low) / 2;
            if (CompareHits(_results[mid], hit, _sortMember, _sortDescending) <= 0) low = mid + 1;
            else high = mid;
        }
        _results.Insert(low, hit);
        if (!_resultsAreSorted) _recentPrefixCount++;
    }
    /// <summary>
    /// The coverage sentences appear only when some bodies or attachments couldn't be searched.
    /// </summary>
    private void UpdateMatchStatus(bool complete)
    {
        SearchStatus.Text = $"{MatchSummary} · {_examined:N0} local records examined. " +
            (complete ? "Local search complete." : "Searching remaining folders and saved message contents…") +
            (_unavailableBodies > 0 ? $" Body search coverage is incomplete: {_unavailableBodies:N0} saved message bodies could not be searched." : "") +
            (_unavailableAttachments > 0 ? $" Attachment text coverage is incomplete for {_unavailableAttachments:N0} attachment(s).": "");
    }
    /// <summary>
    /// Runs the recent-mail refresher beside the first page search. Each batch it reports is
    /// marshalled to the dispatcher and awaited, and added only while this search and refresh are
    /// current. Afterwards the freshness note and last check time are stored. Stop and progress
    /// stay on only while the foreground search still runs.
    /// </summary>
    private async Task RefreshRecentMatchesAsync(ProviderMailbox box, RetainedSearchRequest request, int generation)
    {
        if (_refreshRecentMatches is not { } refresh) return;
        using var pending = new CancellationTokenSource();
        // Requires this search generation and this refresh, so a newer search or refresh makes
        // every later write skip.
        bool IsCurrent() => !_disposed && generation == _generation &&
            ReferenceEquals(_refreshRequest, pending);
        _refreshRequest = pending;
        UpdateCoverage();
        try
        {
            var freshness = await Task.Run(() => refresh(box.Id, request, hits =>
                Dispatcher.InvokeAsync(() =>
                {
                    if (_disposed || generation != _generation || !ReferenceEquals(_refreshRequest, pending) ||
                        pending.IsCancellationRequested) return;
                    // A user at the top with nothing selected and not scrolling gets anchoring
                    // suspended and the view pinned to the top so arrivals show; otherwise the
                    // current row is anchored so inserts above don't move it.
                    var reading = _scroll.IsAttached && !_scroll.IsUserScrolling &&
                        _scroll.CurrentOffset < 0.5 && Results.SelectedItem is null;
                    using (reading ? _scroll.SuspendAnchoring() : null)
                    {
                        if (!reading) _scroll.CaptureAnchor();
                        var before = _results.Count;
                        foreach (var hit in hits) AddResult(hit, true);
                        if (reading && _results.Count != before) _scroll.RestorePixelOffset(0);
                        EmptyState.Visibility =
                            _results.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                        if (_localSearchComplete) UpdateMatchStatus(true);
                    }
                }, DispatcherPriority.Background, pending.Token).Task, pending.Token),
                pending.Token);
            if (IsCurrent() && !pending.IsCancellationRequested)
            {
                _lastCheckedAt = freshness.LastCheckedAt;
                _freshnessNote = freshness.IsCurrent
                    ? "Recent headers checked in saved folders. "
                    : "Saved mail and any new matches found so far. " +
                      (freshness.UnavailableReason ?? "Checking for new mail could not finish.") + " ";
            }
        }
        catch (OperationCanceledException) when (pending.IsCancellationRequested)
        {
            if (IsCurrent()) _freshnessNote = "New mail check stopped. ";
        }
        catch
        {
            if (IsCurrent())
                _freshnessNote =
                    "Saved mail and any new matches found so far. Checking for new mail could not finish. ";
        }
        finally
        {
            // Only the refresh that still owns _refreshRequest clears it and restores the buttons.
            if (ReferenceEquals(_refreshRequest, pending))
            {
                _refreshRequest = null;
                if (!_disposed && generation == _generation)
                {
                    UpdateCoverage();
                    StopButton.IsEnabled = _request is not null;
                    SearchProgress.Visibility = _request is not null
                        ? Visibility.Visible : Visibility.Collapsed;
                }
            }
        }
    }
    /// <summary>
    /// Runs a new search, or with more continues from the saved cursor. Pages are fetched on the
    /// thread pool until the cursor runs out, and hits are appended with periodic yields. The final
    /// page triggers the sort. Cancellation and generation checks after each await let Stop, a
    /// criteria change or a newer run end this loop without touching newer results.
    /// </summary>
    internal async Task RunAsync(bool more)
    {
        if (_disposed || SearchMailbox.SelectedItem is not ProviderMailbox box)
        { SearchStatus.Text = "Choose a mailbox to search local mail."; return; }
        if (more && _next is null) return;
        RetainedSearchRequest request;
        try
        {
            // Invalid criteria surface as an ArgumentException, whose message is shown instead of
            // searching.
            request = new RetainedSearchRequest(Phrase.Text, [.. _fields.Select(f => new MailSearchFilter(f.Field, f.Input.Text))],
                IncludeDeleted.IsChecked == true,
                [.. SelectedFolderPaths]).Snapshot();
        }
        catch (ArgumentException error) { SearchStatus.Text = error.Message; return; }
        // Live tracking restarts on every run, including More, so the store revision is taken from
        // the first page this run receives.
        BeginLiveSearch(box, request);
        var cursor = more ? _next : null;
        _refreshRequest?.Cancel(); _refreshRequest = null;
        if (!more) { _freshnessNote = null; _lastCheckedAt = null; ClearResults(); }
        _request?.Cancel();
        using var pending = new CancellationTokenSource();
        _request = pending;
        _resultsAreSorted = _localSearchComplete = false;
        var generation = ++_generation;
        SearchButton.IsEnabled = MoreButton.IsEnabled = false;
        StopButton.IsEnabled = true; MoreButton.Visibility = Visibility.Collapsed;
        SearchProgress.Visibility = Visibility.Visible;
        SearchStatus.Text = "Searching saved mail…";
        EmptyHint.Text = "Searching this mailbox’s local headers and saved messages…";
        EmptyState.Visibility = _results.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        UpdateCoverage();
        try
        {
            while (true)
            {
                var pageTask = Task.Run(() => _search.SearchAsync(
                    box.Id, request, cursor, pending.Token), pending.Token);
                // The recent-mail check starts once, beside the first page of a new search, after
                // that page's task is already running.
                if (!more && cursor is null)
                    _ = RefreshRecentMatchesAsync(box, request, generation);
                var page = await pageTask;
                pending.Token.ThrowIfCancellationRequested();
                if (_disposed || generation != _generation) return;
                SetInitialSearchRevision(page);
                _examined += page.Examined;
                _unavailableBodies += page.UnavailableBodies;
                _unavailableAttachments += page.UnavailableAttachments;
                for (var index = 0; index < page.Hits.Count; index++)
                {
                    AddResult(page.Hits[index], false);
                    // Yields after the first hit of an empty list so it shows at once, then every
                    // 32 hits, e.g. after indexes 31 and 63, keeping the dispatcher responsive on
                    // large pages.
                    if ((index == 0 && _results.Count == 1) || (index + 1) % 32 == 0)
                    {
                        await Dispatcher.Yield(DispatcherPriority.Background);
                        pending.Token.ThrowIfCancellationRequested();
                        if (_disposed || generation != _generation) return;
                    }
                }
                EmptyState.Visibility = _results.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                _next = page.Next;
                UpdateMatchStatus(_next is null);
                if (_next is null)
                {
                    _localSearchComplete = true;
                    EmptyHint.Text = "No matches in the locally available mail. Check the mailbox or broaden your fields; undownloaded bodies cannot be searched.";
                    await ApplySortAsync(generation);
                }
                else
                {
                    // A cursor equal to the one just used would fetch the same page forever.
                    if (page.Next == cursor) throw new InvalidOperationException("Search did not advance.");
                    cursor = page.Next;
                    await Dispatcher.Yield(DispatcherPriority.Background);
                    continue;
                }
                break;
            }
        }
        catch (OperationCanceledException)
        {
            // Hits found so far are kept; _next still holds the cursor of the unfinished page when
            // one exists, so More re-reads it and AddResult skips the hits already shown.
            if (!_disposed && generation == _generation)
            {
                SearchStatus.Text = _results.Count == 0
                    ? "Search stopped before any results were found. Coverage is incomplete."
                    : "Search stopped · " + MatchSummary + " found so far. Coverage is incomplete.";
                EmptyHint.Text = "Search stopped before all local records were checked.";
            }
        }
        catch (SearchChangedException changed)
        {
            if (!_disposed && generation == _generation)
            {
                _localSearchComplete = false;
                _next = null;
                SearchStatus.Text = changed.Message + " Refreshing saved results…";
                EmptyHint.Text = "Mail changed during this search.";
                // The forced check is posted to the dispatcher, so it runs after the finally below
                // has cleared _request, which RefreshLiveMatchesAsync waits on.
                QueueLiveCheck(force: true);
            }
        }
        catch
        {
            if (!_disposed && generation == _generation)
            {
                _localSearchComplete = false;
                _next = null;
                SearchStatus.Text = "Search could not finish. This is not a no-results response. Results found so far are preserved.";
                EmptyHint.Text = "Search could not finish. Try again.";
            }
        }
        finally
        {
            // Only the run that owns _request clears it; a newer run has already replaced it.
            if (ReferenceEquals(_request, pending)) _request = null;
            if (!_disposed && generation == _generation)
            {
                SearchButton.IsEnabled = true;
                StopButton.IsEnabled = _refreshRequest is not null;
                MoreButton.IsEnabled = _next is not null;
                MoreButton.Visibility = _next is not null ? Visibility.Visible : Visibility.Collapsed;
                SearchProgress.Visibility = _refreshRequest is not null
                    ? Visibility.Visible : Visibility.Collapsed;
            }
        }
    }
    private void UpdateSortIndicators()
    {
        foreach (var column in Results.Columns)
            column.SortDirection = column.SortMemberPath == _sortMember
                ? _sortDescending ? ListSortDirection.Descending : ListSortDirection.Ascending
                : null;
    }
    private async void Results_Sorting(object sender, DataGridSortingEventArgs e)
    {
        // Handling the event keeps the DataGrid from sorting the bound collection itself; the
        // panel's own sort sets the column indicators.
        e.Handled = true;
        await SortResultsAsync(e.Column.SortMemberPath);
    }

    /// <summary>
    /// Accepts only the five sortable columns. Clicking the current column flips direction; a new
    /// column starts descending only for ReceivedAt, so Subject first sorts ascending. While a
    /// search is still paging, the sort waits for its completion.
    /// </summary>
    internal async Task SortResultsAsync(string? member)
    {
        if (member is not (nameof(Hit.Sender) or nameof(Hit.Subject) or
            nameof(Hit.ReceivedAt) or nameof(Hit.FolderDisplay) or nameof(Hit.Attachments))) return;
        _sortDescending = member == _sortMember ? !_sortDescending : member == nameof(Hit.ReceivedAt);
        _sortMember = member; _sortGeneration++; UpdateSortIndicators();
        // Until the sort is applied, recent hits are ordered only among themselves at the top.
        _resultsAreSorted = false; _recentPrefixCount = 0;
        if (_request is not null) return;
        await ApplySortAsync(_generation);
    }
    /// <summary>
    /// Orders hits for the given column, swapping operands when descending. Ties go to the higher
    /// Sequence first in either direction, then to Id, giving a total order that binary insertion
    /// and full sorts agree on. A missing ReceivedAt sorts as the oldest.
    /// </summary>
    private static int CompareHits(Hit left, Hit right, string member, bool descending)
    {
        var first = descending ? right : left; var second = descending ? left : right;
        int compared = member switch
        {
            nameof(Hit.Sender) => StringComparer.OrdinalIgnoreCase.Compare(first.Sender, second.Sender),
            nameof(Hit.Subject) => StringComparer.OrdinalIgnoreCase.Compare(first.Subject, second.Subject),
            nameof(Hit.FolderDisplay) => StringComparer.OrdinalIgnoreCase.Compare(first.FolderDisplay, second.FolderDisplay),
            nameof(Hit.Attachments) => first.Attachments.CompareTo(second.Attachments),
            _ => (first.ReceivedAt ?? DateTimeOffset.MinValue).CompareTo(second.ReceivedAt ?? DateTimeOffset.MinValue)
        };
        if (compared != 0) return compared;
        var recency = right.Sequence.CompareTo(left.Sequence);
        return recency == 0 ? left.Id.CompareTo(right.Id) : recency;
    }
    /// <summary>
    /// Publishes the sorted results. Up to 64 rows already in order are just marked sorted.
    /// Otherwise the snapshot is sorted on the thread pool along with the selected row's new index.
    /// The result is dropped if the search changed, and redone if the user selected another row or
    /// hits were added meanwhile. A newer sort request redoes it only while a search runs, since
    /// otherwise that request sorts on its own.
    /// </summary>
    private async Task ApplySortAsync(int generation)
    {
        if (_results.Count <= 64 &&
            !Enumerable.Range(1, Math.Max(_results.Count - 1, 0)).Any(i =>
                CompareHits(_results[i - 1], _results[i], _sortMember, _sortDescending) > 0))
        {
            _resultsAreSorted = true; _recentPrefixCount = 0; return;
        }
        var snapshot = _sortSnapshot;
        var member = _sortMember;
        var descending = _sortDescending;
        var sortGeneration = ++_sortGeneration;
        var selectionGeneration = _selectionGeneration;
        var selectedId = (Results.SelectedItem as Hit)?.Id;
        var sorted = await Task.Run(() =>
        {
            var hits = snapshot.Order(Comparer<Hit>.Create(
                (left, right) => CompareHits(left, right, member, descending))).ToArray();
            var selectedIndex = selectedId is { } id
                ? Array.FindIndex(hits, hit => hit.Id == id) : -1;
            return (hits, selectedIndex);
        });
        if (_disposed || generation != _generation) return;
        if (sortGeneration != _sortGeneration)
        {
            if (_request is not null) await ApplySortAsync(generation);
            return;
        }
        if (selectionGeneration != _selectionGeneration || !ReferenceEquals(snapshot, _sortSnapshot))
        {
            await ApplySortAsync(generation);
            return;
        }
        // Suppresses Result_Changed so replacing the collection and restoring the selection by
        // index doesn't reload the preview.
        _publishingSort = true;
        try
        {
            _scroll.CaptureAnchor();
            _results = new ObservableCollection<Hit>(sorted.hits);
            _resultsAreSorted = true; _recentPrefixCount = 0; Results.ItemsSource = _results;
            Results.SelectedIndex = sorted.selectedIndex; UpdateSortIndicators();
        }
        finally { _publishingSort = false; }
    }
    internal void OpenSelectedResult()
    {
        if (!_disposed && SearchMailbox.SelectedItem is ProviderMailbox box &&
            Results.SelectedItem is Hit hit) OpenResultRequested?.Invoke(box.Id, hit);
    }
    private void OpenMessage_Click(object sender, RoutedEventArgs e) => OpenSelectedResult();
    private void Result_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Only double-clicks on a result row open it; clicks on headers or empty space are left
        // unhandled.
        if (e.ChangedButton != MouseButton.Left ||
            e.OriginalSource is not DependencyObject source ||
            ItemsControl.ContainerFromElement(Results, source) is not DataGridRow
            { Item: Hit }) return;
        e.Handled = true; OpenSelectedResult();
    }
    private void Results_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || Results.SelectedItem is not Hit) return;
        e.Handled = true; OpenSelectedResult();
    }
    private void Dock_Click(object sender, RoutedEventArgs e) => DockRequested?.Invoke();
    private void Hide_Click(object sender, RoutedEventArgs e) => HideRequested?.Invoke();

    /// <summary>
    /// Disposal cancels the directory lifetime, which also stops live work and folder loads linked
    /// to it, and bumps the generation so any search step that resumes later drops its results.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        if (_directory is not null)
            _directory.ConnectionsChanged -= DirectoryChanged;
        FolderScopeButton.IsChecked = false;
        _directoryLifetime.Cancel();
        _generation++;
        DisposeLiveSearch();
        _request?.Cancel(); _refreshRequest?.Cancel(); DisposePreview();
        _scroll.Dispose();
    }
}
