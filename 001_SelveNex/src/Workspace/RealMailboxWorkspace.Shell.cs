/*
 * Holds the mailbox workspace's shared state and its startup and mailbox-refresh flow, plus the
 * entry points for composing and opening messages in their own windows. InitializeAsync serializes
 * callers through a semaphore; the first successful open stores the shared manager, starts its
 * rule engine, subscribes to its events, creates a progress timer and refreshes the mailbox list
 * in opening mode. RefreshProfilesAsync then either re-sorts the still-valid folder or navigates
 * to a chosen mailbox, and manager ConnectionsChanged events rerun it on the dispatcher. Awaited
 * work compares a snapshot of _generation, which StartSelection increments, to notice that a newer
 * selection replaced it.
 */
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Windows.Threading;
using SelveNex.Composition;
using SelveNex.Providers;

namespace SelveNex.Workspace;
internal sealed partial class RealMailboxWorkspace : IRealMailboxWorkspace, IMailboxDataSource, IAsyncDisposable
{
    private readonly IProviderMailboxManagerFactory _factory;
    private readonly IMailFolderSortPreferencesStore _sortPreferences;
    private ProviderMailboxManager? _manager;
    private ProviderMailbox? _selected;
    /// <summary>
    /// Token source for the current selection's work; StartSelection cancels and replaces it each
    /// time, linking the new one to the caller's token and _lifetime.
    /// </summary>
    private CancellationTokenSource? _selection;
    private ProviderPageCursor? _next;
    private string? _before;
    private bool _hasMore;
    private bool _disposed;
    /// <summary>
    /// Coalesce overlapping profile refreshes: a call that arrives mid-refresh only sets
    /// _profilesAgain, and the running refresh starts one more pass when it finishes.
    /// </summary>
    private bool _profilesRefreshing, _profilesAgain;
    /// <summary>
    /// Selection generation; code that awaits keeps a copy and stops publishing once this has moved
    /// on.
    /// </summary>
    private int _generation;
    private Guid? _startingRetention;
    private DispatcherTimer? _progress;
    private MailMessageItem? _activeReadingRow;
    private MailMessageItem? _manualUnreadRow;
    private long _nextBodyRequest, _displayedReadOperation;
    private long _displayedBodyBytes;
    private int _progressPosted;
    private long _lastUserActionRevision;
    private bool _headersDirty;
    private int _headersPosted;
    private DateTimeOffset _lastHeaderRefresh;
    private bool _progressReading;
    private ProviderMailbox? _orderOwner;
    private string? _orderFolder;
    private int _projectionVersion;
    private CancellationTokenSource? _folderPreparation;
    private Task? _selectedFolderFirstPageTask;
    private bool _publishingFirstFolderPage;
    private int _folderPreparationVersion;
    private bool _preparingSelectedFolder;
    private int? _selectedExpectedMessages;
    private string? _folderPreparationIssue;
    private DateTimeOffset? _folderPreparationIssueAt;
    private int _coverageRequest;
    private bool _listRefreshDeferred;
    private TaskCompletionSource? _listRefreshReleased;
    private bool _showAllMailboxes;
    private int _mailboxGroupsGeneration;
    private bool _mailboxGroupDelayPending;
    private long _mailboxGroupsRevision;
    private DateTimeOffset _nextMailboxGroupsRefresh;
    private Guid? _mainMailboxId;
    private bool _presentationRefreshing, _presentationAgain;
    private string? _mailboxPresentationIssue;
    private ProviderMailbox? _mainInboxMailbox;
    private MailboxFolderNode? _mainInboxFolder;
    private int _inboxUnreadRefreshPosted;
    private bool _inboxUnreadRefreshing, _inboxUnreadRefreshAgain;
    internal const int NavigationViewLimit = 8;
    private bool _localPreview;
    private LocalFolderHeaderSnapshot? _navigationRuleSnapshot;
    private bool _navigating;
    private long _supersededPreviewRevision;
    private long _publishedPreviewRevision;
    private LocalFolderSortIndex? _sortIndex;
    private int _sortOffset;
    private string? _sortNotice;
    private int _explicitSortOperations;
    private bool _explicitRefreshPending;
    private CancellationTokenSource? _startupReadCheck;
    private bool _openSavedInbox;
    private readonly TimeProvider _clock;
    private DateTimeOffset? _hiddenAt;
    private CancellationTokenSource? _trayReadRefresh;
    private DateTimeOffset _openedSavedAt;
    private ProviderMailbox? _startupUsingSavedFlags;
    private (ProviderMailbox Mailbox, string Folder)? _startupNoticeScope;
    private bool _unreadBrowsing;
    private bool _projectedUnreadBrowsing;
    private (ProviderMailbox Mailbox, string Folder)? _unreadCheck;
    private (ProviderMailbox Mailbox, string Folder, int Generation)? _attemptedUnreadCheck;

    /// <summary>
    /// Returns null unless a manager exists and the row's id is in _rows. The manager, mailbox and
    /// header are captured now, so the window keeps acting on this message even if the workspace
    /// later selects another mailbox.
    /// </summary>
    public MailMessageWindowSession? CreateMessageWindowSession(MailMessageItem row)
    {
        if (_manager is null
            || !_rows.TryGetValue(row.Id, out var found)) return null;
        var m = _manager; var box = found.Mailbox; var h = found.Header;
        return new MailMessageWindowSession(row.Id, row.Subject,
            row.ReceivedDetail,
            t => m.OpenMessageAsync(box, h, t), async t =>
        {
            t.ThrowIfCancellationRequested();
            // No mark-read while a read for this id is already pending, or when the user
            // explicitly marked this row unread.
            if (_pendingMessageReads.ContainsKey(row.Id)
                || ReferenceEquals(row, _manualUnreadRow)) return;
            // While the mailbox is still selected and the id still maps to it, marking goes
            // through the workspace so the live row and its revisions update; otherwise only the
            // captured header is marked through the manager.
            if (!_disposed && _selected == box && _rows.TryGetValue(row.Id, out var current)
                && current.Mailbox == box)
            {
                if (!ReferenceEquals(current.Row, _manualUnreadRow))
                    await MarkDisplayedRowReadAsync(current.Row, box, current.Header);
            }
            else await m.MarkDisplayedReadAsync(box, h);
        },
        new ProviderMessageCommands(m, box, h,
            async (_, t) =>
            {
                // After a message command, a re-sort happens only while the same mailbox is
                // selected and the message's folder is the one shown; the sort defaults to
                // Received with the flag set to true when none is active.
                if (_disposed || _selected != box) return;
                _displayedReadRevisions.Remove(row.Id);
                if (FolderPath == h.Folder) await SortCoreAsync(
                    Sort ?? new MailFolderSort(
                        MailFolderSortField.Received, true),
                    true, t);
            }, (admission, t) =>
                    RefreshAfterFolderRemovalAsync(
                        box.Id, h.Folder, t, admission),
            () => _rows.TryGetValue(row.Id, out var current)
                && current.Mailbox == box
                    ? current.Row.IsUnread : row.IsUnread,
            (unread, t) =>
                SetMessageReadStateAsync(row, box, h, unread, t),
            () => _rows.TryGetValue(row.Id, out var current)
                && current.Mailbox == box
                    ? current.Row.IsFlagged : row.IsFlagged,
            (flagged, t) =>
                SetMessageFollowUpAsync(
                    row, box, h, flagged, t)));
    }

    public bool CanCompose => _selected is not null && _manager is not null;
    public MailDraftAccess? DraftAccess => _manager is { } manager
        && _selected is { } box
        ? new MailDraftAccess(box.DisplayLabel,
            t => manager.DraftsAsync(box, t),
            (id, t) => ProviderComposerDrafts.RestoreAsync(
                manager, box, id, t),
            (id, t) => manager.ReadOutgoingAsync(box, id, t),
            box.ConnectionId,
            t => manager.OutgoingDraftsAsync(box, t),
            (id, t) => manager.ReturnOutgoingToDraftAsync(box, id, t)) : null;
    public bool CanChangeServer => _selected is { } b
        && _manager?.CanAct(b) == true;
    /// <summary>
    /// ReferenceEquals rejects a stale row object that shares the id of a row replaced since it was
    /// handed out.
    /// </summary>
    public bool CanFlagMessage(MailMessageItem row) => _manager is { } m
        && _rows.TryGetValue(row.Id, out var found) && ReferenceEquals(found.Row, row)
        && m.CanQueueFollowUp(found.Mailbox);
    public bool CanDeleteMessage(MailMessageItem row) => _manager is { } m
        && _rows.TryGetValue(row.Id, out var found) && ReferenceEquals(found.Row, row)
        && m.CanQueueMessageDelete(found.Mailbox, found.Header);
    public Task<IMailComposerSessionFactory> NewComposerAsync(
        CancellationToken token)
    {
        // New and restored composers need a manager and a selected mailbox, and throw a
        // "connect_required" ProviderMailboxException otherwise.
        if (_manager is null || _selected is not { } box)
            throw new ProviderMailboxException("connect_required");
        return ProviderComposerDrafts.CreateAsync(_manager, box, null,
            MailMessageAction.Reply, token);
    }

    public Task<IReadOnlyList<MailDraftInfo>> SavedDraftsAsync(
        CancellationToken token)
    {
        // Unlike composing, listing drafts without a connection returns an empty list instead of
        // throwing.
        if (_manager is null || _selected is not { } box)
            return Task.FromResult<IReadOnlyList<MailDraftInfo>>(
                Array.Empty<MailDraftInfo>());
        return _manager.DraftsAsync(box, token);
    }

    public Task<IMailComposerSessionFactory> RestoreDraftAsync(
        string id, CancellationToken token)
    {
        if (_manager is null || _selected is not { } box)
            throw new ProviderMailboxException("connect_required");
        return ProviderComposerDrafts.RestoreAsync(_manager, box, id, token);
    }

    /// <summary>
    /// Captured at construction, so the instance must be built on the thread whose dispatcher later
    /// runs refreshes and the progress timer.
    /// </summary>
    private readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Single-entry gate so concurrent InitializeAsync calls cannot both open a manager.
    /// </summary>
    private readonly SemaphoreSlim _initializing = new(1, 1);
    /// <summary>
    /// Message id to its mailbox, header and displayed row; StartSelection clears it when the view
    /// is cleared.
    /// </summary>
    private Dictionary<string, (ProviderMailbox Mailbox, ProviderHeader Header,
        MailMessageItem Row)> _rows = [];
    public ObservableCollection<MailMessageItem> Messages { get; }
        = new MailMessageBatchCollection();
    public ObservableCollection<MailboxChoice> Mailboxes { get; } = [];
    public IReadOnlyList<MailboxFolderNode> FolderTree { get; private set; } = [];
    public string Status { get; private set; } = "Loading saved mailboxes…";
    public bool IsCheckingStartupInbox { get; private set; } = true;
    public string PageSummary { get; private set; } = "";
    public string RetentionSummary { get; private set; } = "";
    private ProviderFolder[] _folderInventory = [];
    private readonly Dictionary<string, long> _bodyRequests = [];
    private readonly Dictionary<string,long> _displayedReadRevisions=new(),_displayedReadOperations=new();
    private readonly Queue<MailMessageItem> _displayedBodies = [];
    private readonly ConditionalWeakTable<FolderRemovalReview, PreparedEmptyOrder> _preparedEmptyOrders = [];
    private readonly Dictionary<Guid,EmptyPreview> _emptyPreviews=[];

    internal RealMailboxWorkspace(IProviderMailboxManagerFactory factory,
        IMailFolderSortPreferencesStore? sortPreferences = null,
        TimeProvider? clock = null)
    {
        ArgumentNullException.ThrowIfNull(factory);
        // Rejects factories that do not share an application-owned manager.
        if (!factory.SharesManager)
            throw new ArgumentException("The main workspace requires an " +
                "application-owned mailbox manager.", nameof(factory));
        _factory = factory; _clock = clock ?? TimeProvider.System; _sortPreferences = sortPreferences
            ?? new MemoryMailFolderSortPreferencesStore();
    }
    public event EventHandler? Changed;
    /// <summary>
    /// Always empty.
    /// </summary>
    public IReadOnlyList<MailFolderItem> Folders => [];
    private IReadOnlyList<MailMessageItem> _unmaskedOrder = [];
    private long _orderRevision = -1;
    private readonly Dictionary<string,string> _checkedFolderMemberships=new(StringComparer.Ordinal);
    private readonly Dictionary<string, FollowUpEdit> _followUpEdits = [];
    private bool _mailboxGroupsDirty = true;
    private readonly ObservableCollection<MailboxFolderGroup> _mailboxGroups = [];
    private Guid[] _mailboxOrder = [];
    private long _mailboxPresentationRevision = -1;
    private readonly Dictionary<string, PendingMessageRead> _pendingMessageReads = [];
    private readonly Dictionary<(Guid Mailbox, string Folder), PendingMessageReadFolder> _pendingMessageReadFolders = [];
    private readonly Dictionary<string, (bool Unread, long Revision)> _manualReadRevisions = [];
    private readonly LinkedList<NavigationView> _navigationViews = new();
    private readonly Dictionary<(Guid Mailbox, string Folder), PendingFolderRead> _pendingFolderReads = [];
    private readonly SemaphoreSlim _sortBuild = new(1, 1);
    private long _sortRevision = -1;
    /// <summary>
    /// Found by id in Mailboxes, so it is null if the selected mailbox has no entry there.
    /// </summary>
    public MailboxChoice? SelectedMailbox => _selected is null ? null : Mailboxes.FirstOrDefault(b => b.Id == _selected.Id);
    /// <summary>The folder shown; the manager's rule engine is told each change (rules that run after a visit).</summary>
    public string? FolderPath { get => _folderPath; private set { _folderPath = value; _manager?.ObserveDisplayedFolder(_selected, value); } }
    private string? _folderPath;
    public string DisplayName => "Your mail";
    public MailFetchProgress? FetchProgress { get; private set; }
    /// <summary>
    /// Without a selection or manager, reports the CPU-based default from
    /// MailDownloadConcurrency.ForCpu instead of a per-mailbox limit.
    /// </summary>
    public int DownloadWorkerLimit => _selected is { } mailbox && _manager is not null
        ? _manager.FolderWorkerLimit(mailbox)
        : MailDownloadConcurrency.ForCpu(Environment.ProcessorCount);
    public void SetDownloadWorkerLimit(int limit)
    {
        if (_selected is { } mailbox) _manager?.SetFolderWorkerLimit(mailbox, limit);
    }
    public bool IsLoading { get; private set; }
    public bool IsConnected => _selected is not null && _manager?.Connected(_selected) == true;
    public bool CanGetMail => _selected is not null && (IsConnected
        || _manager?.CanRecoverConnection(_selected) == true);
    public GetMailActionFeedback? GetMailFeedback { get; private set; }
    /// <summary>
    /// Paging is offered only outside unread browsing, while more pages remain and no load is
    /// running.
    /// </summary>
    public bool HasMore => !_unreadBrowsing && _hasMore && !IsLoading;
    /// <summary>
    /// True during a startup retention for this mailbox or while the manager reports a folder being
    /// retained.
    /// </summary>
    public bool IsRetaining => _selected is not null
        && (_startingRetention == _selected.Id
            || _manager?.RetainingFolder(_selected) is not null);
    public bool CanPauseGetMail => IsRetaining || _selected is not null
        && _manager?.AutomaticSyncRunning(_selected) == true;

    /// <summary>
    /// Does nothing after disposal. The presentation issue is appended only when Status does not
    /// already end with it, so repeated notifications add it once.
    /// </summary>
    private void Notify()
    {
        if (_disposed) return;
        ApplyEmptyPreviewToNewNodes();
        CheckUnreadCoverage();
        if (_mailboxPresentationIssue is not null && !Status.EndsWith(
            _mailboxPresentationIssue, StringComparison.Ordinal))
            Status = $"{Status} {_mailboxPresentationIssue}";
        Changed?.Invoke(this, EventArgs.Empty);
    }
    /// <summary>
    /// Cancellation, including while waiting for the gate, ends quietly; the gate is released only
    /// after it was acquired.
    /// </summary>
    public async Task InitializeAsync(CancellationToken token)
    {
        try
        {
            await _initializing.WaitAsync(token);
            try { await InitializeCoreAsync(token); }
            finally { _initializing.Release(); }
        }
        catch (OperationCanceledException) { }
    }
    private async Task InitializeCoreAsync(CancellationToken token)
    {
        if (_disposed) return;
        // Records whether this call does the initial open; the finally block uses it to end the
        // startup inbox check once.
        bool firstOpen = _manager is null;
        try
        {
            // Later calls do not reopen the manager; they refresh only when the mailbox list or
            // folder tree is still empty.
            if (_manager is not null)
            {
                if (Mailboxes.Count == 0 || FolderTree.Count == 0)
                    await RefreshProfilesAsync(token);
                return;
            }
            var manager = await _factory.OpenAsync(token);
            token.ThrowIfCancellationRequested();
            // If disposal happened during the open, the manager is neither stored nor subscribed.
            if (_disposed) return;
            _manager = manager;
            _manager.StartRuleEngine();
            _manager.ConnectionsChanged += ConnectionsChanged;
            _manager.RetentionChanged += RetentionChanged;
            _manager.LocalHeadersChanged += HeadersChanged;
            _manager.InboxUnreadObservationChanged +=
                InboxUnreadObservationChanged;
            _manager.UserActionHeadersChanged += UserActionHeadersChanged;
            _manager.PresentationChanged += MailboxPresentationChanged;
            // Background-priority timer on the captured dispatcher, ticking every 250 ms into
            // ProgressTick.
            _progress = new DispatcherTimer(DispatcherPriority.Background, _dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(250)
            };
            _progress.Tick += ProgressTick;
            await RefreshProfilesAsync(token, true);
        }
        catch (OperationCanceledException) { }
        catch (SelveNex.Archives.PortableArchiveException)
        {
            Status = "Create or unlock your local archive through File → Local archive, then add your mailbox. Existing files are preserved.";
            Notify();
        }
        catch
        {
            Status = "Saved mailboxes could not be opened. Existing files are preserved. Use Mailboxes to retry.";
            Notify();
        }
        finally
        {
            // Ends the startup inbox state only for the first open, while it is still pending,
            // with no tray read refresh holding it, and not after disposal.
            if (firstOpen && IsCheckingStartupInbox
                && _trayReadRefresh is null && !_disposed)
            {
                FinishStartupInbox();
                Notify();
            }
        }
    }

    private async Task RefreshProfilesAsync(CancellationToken token,
        bool opening = false)
    {
        if (_manager is null || _disposed) return;
        // Runs one refresh at a time; the call that arrives mid-refresh is replayed from the
        // finally block.
        if (_profilesRefreshing) { _profilesAgain = true; return; }
        _profilesRefreshing = true;
        // Snapshot used below to detect that a selection started during the awaits.
        int selectionGeneration = _generation;
        try
        {
        var profiles = await _manager.MailboxesAsync(token);
        token.ThrowIfCancellationRequested();
        var presentation = await ReadMailboxPresentationAsync(token);
        token.ThrowIfCancellationRequested();
        profiles = ApplyMailboxPresentation(profiles, presentation);
        // On opening, the main mailbox (or the first one if main is absent) gets its inbox checked
        // before anything else; the refresh stops if a selection began meanwhile.
        if (opening && profiles.Count != 0)
        {
            var startup = profiles.FirstOrDefault(
                b => b.Id == MainMailboxId) ?? profiles[0];
            await CheckStartupInboxAsync(startup, token);
            token.ThrowIfCancellationRequested();
            if (_disposed || selectionGeneration != _generation) return;
        }
        PruneNavigationViews(profiles);
        // The selected mailbox was removed: the view is cleared and the generation is read again,
        // so the later comparisons use the state after the clear.
        if (_selected is not null && !profiles.Contains(_selected))
        {
            ClearRemovedMailboxView();
            selectionGeneration = _generation;
        }
        var prior = _selected?.Id;
        string? priorFolder = FolderPath;
        await RefreshMailboxGroupsAsync(token, profiles,
            force: true);
        // With no mailboxes left, the status wording depends on whether removed mailboxes still
        // hold downloaded mail.
        if (profiles.Count == 0)
        {
            var removed = await _manager.RemovedMailboxesAsync(token);
            token.ThrowIfCancellationRequested();
            ClearRemovedMailboxView();
            Status = removed.Count > 0
                ? "Add a mailbox to see its folders. Previously downloaded mail remains available through Search mail."
                : "Add your first mailbox to see your folders and messages here.";
            Notify();
            return;
        }
        // A newer selection or a navigation in progress owns the view, so this refresh only
        // notifies.
        if (selectionGeneration != _generation) { Notify(); return; }
        if (_navigating) { Notify(); return; }
        // If the selected mailbox remains and its shown folder still exists and can open, the
        // folder is re-sorted in place (active sort, else saved preference, else Received) instead
        // of navigating away.
        if (_selected is { } selected && profiles.Contains(selected)
            && priorFolder is not null)
        {
            string folder = priorFolder;
            var folders = await _manager.FoldersAsync(selected, token);
            if (selectionGeneration != _generation) { Notify(); return; }
            if (folders.Any(f => f.Path == folder && f.CanOpen))
            {
                ApplyFolderInventory(folders);
                await SortCoreAsync(Sort ?? _sortPreferences.Load(
                    selected.Id, folder) ?? new MailFolderSort(
                        MailFolderSortField.Received, true),
                        true, token, null, false, true);
                StartSelectedFolderPreparation(selected, folder);
                QueueProgress();
                return;
            }
        }
        // Picks the previous mailbox if still listed, else the main mailbox if listed, else the
        // first. Example: previous removed, main present, so main is chosen.
        Guid first = prior is { } retained && profiles.Any(b => b.Id == retained)
            ? retained
            : _mainMailboxId is { } main
                && profiles.Any(b => b.Id == main) ? main : profiles[0].Id;
        // The previous folder is passed only when the same mailbox is reselected; a different
        // mailbox starts with no preferred folder.
        await SelectMailboxCoreAsync(first, token, prior == first
            ? priorFolder : null);
        }
        finally
        {
            _profilesRefreshing = false;
            // The replayed pass goes through ConnectionsChanged so it runs on the dispatcher with
            // its own error handling.
            if (_profilesAgain && !_disposed)
            {
                _profilesAgain = false;
                ConnectionsChanged(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>
    /// async void event handler: the refresh is marshalled onto the dispatcher, failures become a
    /// status message, and cancellation or InvalidOperationException is swallowed so no exception
    /// escapes the handler.
    /// </summary>
    private async void ConnectionsChanged(object? sender, EventArgs e)
    {
        if (_disposed) return;
        try
        {
            await _dispatcher.InvokeAsync(async () =>
            {
                try { await RefreshProfilesAsync(_lifetime.Token); }
                catch (OperationCanceledException) { }
                catch
                {
                    Status = "Mailbox list could not refresh. Choose a mailbox or retry.";
                    Notify();
                }
            }).Task.Unwrap();
        }
        catch (OperationCanceledException) { }
        catch (InvalidOperationException) { }
    }
    /// <summary>
    /// Cancels and disposes the previous selection, links a new one to the caller and _lifetime,
    /// and increments both generations so older work stops publishing. It also ends navigation mode
    /// and, by default, clears the shown order and _rows.
    /// </summary>
    private CancellationToken StartSelection(CancellationToken token,
        bool clearExisting = true, bool notify = true,
        bool showLoading = true)
    {
        _selection?.Cancel(); _selection?.Dispose();
        _selection = CancellationTokenSource.CreateLinkedTokenSource(
            token, _lifetime.Token);
        _generation++; _mailboxGroupsGeneration++; _navigating = false;
        if (clearExisting)
        {
            PublishMessageOrder([], true, -1);
            _rows.Clear();
        }
        IsLoading = showLoading;
        if (notify) Notify();
        return _selection.Token;
    }
    /// <summary>
    /// A user's mailbox choice first ends the saved-inbox startup view, then navigates with no
    /// preferred folder.
    /// </summary>
    public Task SelectMailboxAsync(Guid id, CancellationToken token)
    {
        OpenSavedInboxNow();
        return SelectMailboxCoreAsync(id, token, null);
    }

    private Task SelectMailboxCoreAsync(Guid id, CancellationToken token,
        string? preferredFolder)
    {
        return NavigateMailboxAsync(id, preferredFolder, token);
    }
}
