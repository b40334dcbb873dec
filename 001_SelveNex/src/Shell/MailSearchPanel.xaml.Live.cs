/*
 * Keeps a finished local search live while the panel is visible. A two-second timer and directory
 * header events queue one coalesced check. That check appends newly arrived matches from a header
 * delta and, when the store's content revision moves, reruns the whole query. The rerun's
 * de-duplicated, sorted view is swapped in only if nothing changed meanwhile. Folder-removal
 * reviews act as masks: a pending preview hides matching rows locally, and user actions trigger a
 * chunked lookup of hits the store now hides. Async steps hold the current live token source and
 * recheck it after each await, so a reset search drops stale work.
 */
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using SelveNex.Intelligence;
using SelveNex.LocalStore;
using SelveNex.Providers;
using SelveNex.Scrolling;
using SelveNex.Workspace;
using Hit = SelveNex.Intelligence.RetainedSearchHit;

namespace SelveNex.Shell;

public partial class MailSearchPanel
{
    /// <summary>
    /// Mailbox and request that live checks rerun; both are null while no search is live, which
    /// makes every live step return at its guard.
    /// </summary>
    private ProviderMailbox? _liveBox;
    private RetainedSearchRequest? _liveQuery;
    /// <summary>
    /// Header and retained revisions of the store last matched by a full result; a full rerun is
    /// skipped while the store still reports both.
    /// </summary>
    private (long Headers, long Originals)? _observedRevision;

    /// <summary>
    /// Live search needs the mailbox directory; without one the index settings button stays
    /// disabled and no live handlers are attached.
    /// </summary>
    private void InitializeLiveSearch()
    {
        IndexSettings.IsEnabled = _directory is not null;
        if (_directory is null) return;
        Loaded += LiveLoaded; Unloaded += LiveUnloaded;
        _liveTimer.Tick += LiveTimerTick;
        _directory.UserActionHeadersChanged += LiveActionChanged;
        _directory.LocalHeadersChanged += LiveHeadersChanged;
        FolderRemovalCommand.SearchVisibilityChanged += EmptySearchVisibilityChanged;
    }
    private void LiveLoaded(object sender, RoutedEventArgs e)
    {
        // Checking at once on load catches changes that arrived while the panel was unloaded and
        // the timer was stopped.
        _liveTimer.Start(); QueueLiveCheck();
    }
    private void LiveUnloaded(object sender, RoutedEventArgs e) => _liveTimer.Stop();
    private void LiveTimerTick(object? sender, EventArgs e) => QueueLiveCheck();
    private void LiveHeadersChanged(object? sender, EventArgs e) => QueueLiveCheck();
    /// <summary>
    /// The hidden-hit recheck may be requested from any thread. The interlocked flag lets only the
    /// first caller post work until the posted callback clears it, so a burst of events yields one
    /// RemoveHiddenHitsAsync run.
    /// </summary>
    private void LiveActionChanged(object? sender, EventArgs e)
    {
        if (Interlocked.Exchange(ref _hideQueued, 1) != 0 || Dispatcher.HasShutdownStarted)
            return;
        _ = Dispatcher.BeginInvoke(DispatcherPriority.DataBind, () =>
        {
            // Clearing the flag before starting lets events raised during the run queue one
            // further pass.
            Interlocked.Exchange(ref _hideQueued, 0);
            _ = RemoveHiddenHitsAsync();
        });
    }
    /// <summary>
    /// Starts live tracking for a run. Old live work is cancelled first, and masks from accepted
    /// reviews or other mailboxes are dropped. A fresh token source linked to the directory
    /// lifetime is created, so disposing the panel also cancels live work.
    /// </summary>
    private void BeginLiveSearch(ProviderMailbox box, RetainedSearchRequest request)
    {
        ResetLiveSearch();
        if (_directory is null) return;
        foreach (var hidden in _reviewMasks
            .Where(p => p.Value.Accepted || p.Value.Review.Mailbox.Id != box.Id)
            .Select(p => p.Key).ToArray()) _reviewMasks.Remove(hidden);
        _liveBox = box;
        _liveQuery = request;
        _liveWork = CancellationTokenSource.CreateLinkedTokenSource(
            _directoryLifetime.Token);
    }
    /// <summary>
    /// Takes the store revision from the first page only. Delta reading then starts from its
    /// header sequence, so mail arriving during the search is not missed.
    /// </summary>
    private void SetInitialSearchRevision(RetainedSearchPage page)
    {
        // For example, a first page starting at account revision 40 and retained revision 9
        // records (40, 9) and resumes deltas after header sequence 40; later pages change nothing
        // because the revision is already set.
        if (_observedRevision is null && page.StartingRevision is { } revision)
            _deltaSequence = (_observedRevision = (revision.AccountRevision, revision.RetainedRevision)).Value.Headers;
    }
    private void ResetLiveSearch()
    {
        // Nulling the query and delta sequence makes any queued delta read or refresh return at
        // its guard; cancelling _liveWork stops those already running, whose reference checks also
        // fail once the field is replaced.
        _liveBox = null; _liveQuery = null; _observedRevision = null; _deltaSequence = null; _forceCheck = false;
        _liveWork?.Cancel(); _liveWork?.Dispose(); _liveWork = null;
    }
    private void QueueLiveCheck(bool force = false)
    {
        // The force flag is only written on the dispatcher thread, where it is read; an off-thread
        // forced request still queues an ordinary check.
        if (force && Dispatcher.CheckAccess()) _forceCheck = true;
        // Coalesces requests: while one callback is pending, further calls return, so the timer,
        // header events and forced checks never stack dispatcher work.
        if (Interlocked.Exchange(ref _checkQueued, 1) != 0 || Dispatcher.HasShutdownStarted)
            return;
        _ = Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            Interlocked.Exchange(ref _checkQueued, 0);
            // A hidden or disposed panel skips the work; the next timer tick or header event
            // queues it again.
            if (!_disposed && IsVisible)
            {
                // Both tasks run unawaited and each has its own reentrancy flag, so a check posted
                // while one is still running only starts the other.
                _ = PublishLocalArrivalsAsync();
                _ = RefreshLiveMatchesAsync();
            }
        });
    }
    private async Task PublishLocalArrivalsAsync()
    {
        // A header sequence to resume from exists only after the first page or a full refresh
        // supplied one.
        if (_readingDelta || _directory is null || _liveWork is not { } work ||
            _deltaSequence is not { } after || _liveBox is not { } box ||
            _liveQuery is not { } query) return;
        _readingDelta = true;
        var token = work.Token;
        try
        {
            // Reads at most four delta batches per check, yielding between them, so a large burst
            // of arrivals is spread over several timer ticks instead of holding the dispatcher.
            for (var batch = 0; batch < 4; batch++)
            {
                var delta = await _directory.ReadSearchHeaderDeltaAsync(
                    box, query, after, token);
                // The live search may have been reset or replaced during the await, in which case
                // these hits belong to another query.
                if (!ReferenceEquals(_liveWork, work) || _disposed || !IsVisible) return;
                // The store can report that deltas alone can't bring the results up to date; the
                // flag makes the next refresh rerun the full query even if the revision looks
                // unchanged.
                if (delta.NeedsRefresh) _forceCheck = true;
                _deltaSequence = delta.Through;
                if (delta.Hits.Count > 0)
                {
                    // Anchoring keeps the row in view fixed while recent hits are inserted at
                    // sorted positions above it.
                    _scroll.CaptureAnchor();
                    foreach (var hit in delta.Hits) AddResult(hit, true);
                    EmptyState.Visibility = _results.Count == 0
                        ? Visibility.Visible : Visibility.Collapsed;
                    UpdateMatchStatus(_localSearchComplete);
                }
                // Stops when the store has no more or the sequence failed to advance, which would
                // re-read the same batch; e.g. after 100 with Through 100 ends the loop.
                if (!delta.More || delta.Through <= after) break;
                after = delta.Through;
                await Dispatcher.Yield(DispatcherPriority.Background);
            }
        }
        catch (OperationCanceledException) { }
        catch { if (ReferenceEquals(_liveWork, work)) _forceCheck = true; }
        finally { _readingDelta = false; }
    }
    /// <summary>
    /// Decides whether a hit lies in a folder a removal review is previewing. Header hits compare
    /// connection and folder, then apply the scope's uid and epoch test. Saved originals must be in
    /// this mailbox's source namespace and carry an id shaped v=epoch;u=uid;f=folder. For
    /// "v=7;u=42;f=INBOX" the marks are 3 and 8, the folder slice is INBOX, epoch parses as 7 and
    /// uid as 42. Ids failing a position check or parse, such as one with an empty uid, are not
    /// hidden.
    /// </summary>
    private static bool InEmptyReview(Hit hit, FolderRemovalReview review)
    {
        if (review.PreviewScope is not { } scope) return false;
        if (hit.Source is { } source)
            return source.ConnectionId == review.Mailbox.ConnectionId &&
                source.Folder == review.Folder && scope.Hides(source.Uid, source.Epoch);
        if (hit.OriginalSource is not
            { SourceNamespace: var space, SourceId: var id } ||
            space != WorkMailEndpoint.SourceNamespace(review.Mailbox)) return false;
        var uidMark = id.IndexOf(";u=", StringComparison.Ordinal);
        var folderMark = id.IndexOf(";f=", StringComparison.Ordinal);
        return id.StartsWith("v=", StringComparison.Ordinal) && uidMark > 2 &&
            folderMark > uidMark + 3 &&
            id.AsSpan(folderMark + 3).SequenceEqual(review.Folder.AsSpan()) &&
            uint.TryParse(id.AsSpan(2, uidMark - 2), out var epoch) &&
            uint.TryParse(id.AsSpan(uidMark + 3, folderMark - uidMark - 3), out var uid) &&
            scope.Hides(uid, epoch);
    }

    /// <summary>
    /// Applies a folder-removal review event to the live results. A null decision is a preview: its
    /// mask is stored as tentative and the current snapshot is filtered, on the thread pool above
    /// 300 rows. True or false means the review finished, so the mask is marked accepted or removed
    /// and a forced full refresh rebuilds the results instead.
    /// </summary>
    private async void EmptySearchVisibilityChanged(FolderRemovalReview review, bool? accepted)
    {
        if (!Dispatcher.CheckAccess())
        {
            // The event may be raised on another thread; re-entering on the dispatcher keeps the
            // mask dictionary and UI state on one thread.
            _ = Dispatcher.BeginInvoke(() => EmptySearchVisibilityChanged(review, accepted)); return;
        }
        // Reviews for a mailbox other than the live one, by id or connection, don't affect these
        // results; with no live search the null id never matches.
        if (_disposed || _liveBox?.Id != review.Mailbox.Id ||
            _liveBox.ConnectionId != review.Mailbox.ConnectionId) return;
        // The version lets a later review event discard this filtering if it finishes first.
        var version = ++_maskVersion;
        if (accepted == false) _reviewMasks.Remove(review.ReviewId);
        else _reviewMasks[review.ReviewId] = (review, accepted.GetValueOrDefault());
        if (accepted.HasValue) { QueueLiveCheck(true); return; }
        var masks = _reviewMasks.Values.Select(m => m.Review).ToArray();
        // Rows and sort settings are captured before the await so the background filter works on
        // one consistent snapshot.
        var rows = _sortSnapshot;
        var member = _sortMember;
        var descending = _sortDescending;
        LiveView view;
        if (rows.Count <= 300)
        {
            view = PrepareLiveView(rows.Where(h => !masks.Any(r => InEmptyReview(h, r))),
                member, descending);
        }
        else
        {
            view = await Task.Run(() => PrepareLiveView(rows.Where(h => !masks.Any(r => InEmptyReview(h, r))),
                member, descending));
        }
        // The view is applied only if no other review event arrived and no added hit or other
        // published view replaced the snapshot meanwhile.
        if (!_disposed && version == _maskVersion && ReferenceEquals(rows, _sortSnapshot))
        {
            PresentLiveView(view, Results.SelectedItem as Hit);
            UpdateMatchStatus(_localSearchComplete);
        }
    }
    /// <summary>
    /// Asks the directory which shown hits it now hides, 128 per call, and republishes the snapshot
    /// without them. A call made while a pass runs just sets _hideAgain, and the finally block
    /// requeues one further pass, so lookups never overlap. If the sort or snapshot moved while the
    /// filtered view was built, it is discarded and the pass repeats.
    /// </summary>
    private async Task RemoveHiddenHitsAsync()
    {
        if (_disposed || !IsVisible || _directory is not { } directory ||
            _liveBox is not { } box || _liveQuery is not { } query ||
            _liveWork is not { } work || _sortSnapshot.Count == 0) return;
        if (_hideChecking) { _hideAgain = true; return; }
        _hideChecking = true;
        var snapshot = _sortSnapshot;
        var token = work.Token;
        try
        {
            var hidden = new HashSet<Guid>();
            for (var offset = 0; offset < snapshot.Count; offset += 128)
            {
                // For 300 hits this queries ranges of 128, 128 and 44.
                var chunk = snapshot.GetRange(offset,
                    Math.Min(128, snapshot.Count - offset));
                hidden.UnionWith(await directory.HiddenSearchHitsAsync(
                    box, chunk, query, token));
                if (!ReferenceEquals(_liveWork, work)) return;
            }
            if (!ReferenceEquals(_liveWork, work) || hidden.Count == 0) return;
            // Filtering uses the current snapshot, which can hold hits added since the lookup
            // began; those stay, since only looked-up ids can be in the hidden set.
            var revision = _sortGeneration; var present = _sortSnapshot;
            var member = _sortMember; var descending = _sortDescending;
            var view = await Task.Run(() => PrepareLiveView(
                present.Where(h => !hidden.Contains(h.Id)), member, descending), token);
            if (ReferenceEquals(_liveWork, work) && revision == _sortGeneration &&
                ReferenceEquals(present, _sortSnapshot))
            {
                PresentLiveView(view, Results.SelectedItem as Hit);
                UpdateMatchStatus(_localSearchComplete);
            }
            else _hideAgain = true;
        }
        catch (OperationCanceledException) { }
        catch { _forceCheck = true; }
        finally
        {
            _hideChecking = false;
            // Requeuing goes through LiveActionChanged so it shares the same coalescing flag as
            // outside requests.
            if (_hideAgain && !_disposed)
            {
                _hideAgain = false; LiveActionChanged(null, EventArgs.Empty);
            }
        }
    }
    /// <summary>
    /// Reruns the live query in full when the store's content revision changed or a check was
    /// forced, and replaces the shown results with the outcome. It waits out a running foreground
    /// search, captures mask and sort state up front, pages through every cursor on the thread pool
    /// and applies only tentative review masks. The result is published only if the revision read
    /// before and after matches and masks, sort and live search are unchanged; otherwise the
    /// observed revision stays old so the next check retries.
    /// </summary>
    private async Task RefreshLiveMatchesAsync()
    {
        if (_checking || _request is not null || _directory is null ||
            _liveBox is not { } box || _liveQuery is not { } query ||
            _liveWork is not { } work) return;
        _checking = true;
        var token = work.Token;
        var maskVersion = _maskVersion;
        var tentative = _reviewMasks.Values.Where(m => !m.Accepted)
            .Select(m => m.Review).ToArray();
        var member = _sortMember;
        var descending = _sortDescending;
        var order = _sortGeneration;
        try
        {
            var revision = await _directory.SearchContentRevisionAsync(box, token);
            // Unchanged header and retained revisions mean the shown results are still current,
            // unless a delta, review or settings change forced the check.
            if (!ReferenceEquals(_liveWork, work) ||
                (!_forceCheck && _observedRevision is { } observed &&
                 observed.Originals == revision.Originals &&
                 observed.Headers == revision.Headers)) return;
            // Cleared before searching so a force requested during this run survives for the next
            // check.
            _forceCheck = false;
            var (view, examined, unavailable, unavailableFiles) = await Task.Run(async () =>
            {
                var hits = new List<Hit>();
                var examined = 0;
                var unavailable = 0;
                var unavailableFiles = 0;
                RetainedSearchCursor? cursor = null;
                do
                {
                    var page = await _search.SearchAsync(box.Id, query, cursor, token)
                        .ConfigureAwait(false);
                    hits.AddRange(page.Hits);
                    examined += page.Examined;
                    unavailable += page.UnavailableBodies;
                    unavailableFiles += page.UnavailableAttachments;
                    // A repeating cursor would loop forever; the exception lands in the general
                    // catch below.
                    if (page.Next is not null && page.Next == cursor) throw new
                        InvalidOperationException();
                    cursor = page.Next;
                } while (cursor is not null);
                return (
                    PrepareLiveView(hits.Where(h => !tentative.Any(r => InEmptyReview(h, r))),
                        member, descending),
                    examined, unavailable, unavailableFiles);
            }, token);
            if (!ReferenceEquals(_liveWork, work) || _sortGeneration != order ||
                _maskVersion != maskVersion || !IsVisible) return;
            // A second revision read catches mail that changed while pages were being read; such a
            // result is dropped rather than recorded against a revision it doesn't reflect.
            var final = await _directory.SearchContentRevisionAsync(box, token);
            if (final != revision || !ReferenceEquals(_liveWork, work) ||
                _maskVersion != maskVersion) return;
            _observedRevision = revision;
            // Only fills the delta start when none exists, so an existing delta position is kept.
            _deltaSequence ??= revision.Headers;
            // Accepted masks were not applied when filtering this result, so they're dropped now
            // that a full result replaces the view; tentative ones stay for later arrivals.
            foreach (var accepted in _reviewMasks.Where(p => p.Value.Accepted)
                .Select(p => p.Key).ToArray()) _reviewMasks.Remove(accepted);
            _examined = examined; _unavailableBodies = unavailable;
            // A full rerun covers every page, so no cursor remains and the More button is hidden.
            _unavailableAttachments = unavailableFiles; _next = null;
            PresentLiveView(view, Results.SelectedItem as Hit);
            _localSearchComplete = true;
            UpdateMatchStatus(true);
            MoreButton.IsEnabled = false; MoreButton.Visibility = Visibility.Collapsed;
        }
        catch (OperationCanceledException) { }
        catch (SearchChangedException) { _forceCheck = true; }
        catch
        {
            // Other failures keep the current rows and only report on the status line, unless the
            // live search has since been replaced.
            if (ReferenceEquals(_liveWork, work))
                SearchStatus.Text =
                    "Saved results are visible. Mail will retry checking for changes.";
        }
        finally { _checking = false; }
    }
    /// <summary>
    /// Builds a replacement result set: hits are kept only if their id, header source and original
    /// source are all new, then sorted. Because &amp;= doesn't short-circuit, a rejected duplicate
    /// still records its other keys, as AddResult does. The id-unique list feeds the immutable
    /// snapshot, the bound collection and the lookup used to restore selection.
    /// </summary>
    private static LiveView PrepareLiveView(IEnumerable<Hit> hits, string member,
        bool descending)
    {
        var bound = new List<Hit>();
        var ids = new HashSet<Guid>();
        var headers = new HashSet<RetainedSearchSource>();
        var originals = new HashSet<RetainedSearchOriginalSource>();
        foreach (var hit in hits)
        {
            var added = ids.Add(hit.Id);
            if (hit.Source is { } source) added &= headers.Add(source);
            if (hit.OriginalSource is { } original) added &= originals.Add(original);
            if (added) bound.Add(hit);
        }
        bound.Sort((a, b) => CompareHits(a, b, member, descending));
        return new LiveView([.. bound], new ObservableCollection<Hit>(bound),
            ids, headers, originals, bound.ToDictionary(h => h.Id));
    }
    private void PresentLiveView(LiveView view, Hit? selected)
    {
        // _publishingSort makes Result_Changed ignore the selection changes caused by swapping
        // ItemsSource, so the preview isn't reloaded for a row restored below.
        _scroll.CaptureAnchor(); _publishingSort = true;
        try
        {
            _sortSnapshot = view.Hits; _results = view.Bound;
            _visibleIds = view.Ids; _visibleHeaders = view.Headers;
            _visibleOriginals = view.Originals; _recentPrefixCount = 0;
            _resultsAreSorted = true; Results.ItemsSource = _results;
            // Selection is matched by id in the new view; a hit that was filtered out leaves
            // nothing selected and the preview is reset.
            if (selected is not null) Results.SelectedItem = view.ById.GetValueOrDefault(selected.Id);
            if (Results.SelectedItem is null) ResetPreview();
            EmptyState.Visibility = _results.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            UpdateSortIndicators();
        }
        finally { _publishingSort = false; }
    }

    /// <summary>
    /// Fills the index summary when the options expander opens. The text is written only if the
    /// same mailbox is still selected, since the user may switch during the two awaits. With
    /// indexing off only the status shows; otherwise the mode and status are joined by a middle
    /// dot.
    /// </summary>
    private async void SearchOptions_Expanded(object sender, RoutedEventArgs e)
    {
        if (_directory is null || SearchMailbox.SelectedItem is not ProviderMailbox box)
            return;
        try
        {
            var settings = await _directory.GetSearchIndexSettingsAsync(
                box, _directoryLifetime.Token);
            var status = await _directory.GetSearchIndexStatusAsync(
                box, _directoryLifetime.Token);
            if (!_disposed && Equals(SearchMailbox.SelectedItem, box))
                IndexSummary.Text = settings.Mode == LocalSearchIndexMode.Off
                    ? status : settings.Mode + " · " + status;
        }
        catch (OperationCanceledException) { }
        catch
        {
            if (!_disposed) IndexSummary.Text =
                "Index status is temporarily unavailable.";
        }
    }

    private void IndexSettings_Click(object sender, RoutedEventArgs e)
    {
        if (_directory is null || SearchMailbox.SelectedItem is not ProviderMailbox box)
            return;
        var window = new MailSearchSettingsWindow(_directory, box)
        {
            Owner = Window.GetWindow(this)
        };
        // Accepted settings force a full live refresh even if the store revision hasn't moved; the
        // summary is reloaded whether or not the dialog was accepted.
        if (window.ShowDialog() == true) QueueLiveCheck(true);
        SearchOptions_Expanded(sender, e);
    }

    /// <summary>
    /// Cancels live work and detaches the handlers InitializeLiveSearch attached, so the timer and
    /// directory events stop calling into a disposed panel.
    /// </summary>
    private void DisposeLiveSearch()
    {
        ResetLiveSearch();
        _liveTimer.Stop(); _liveTimer.Tick -= LiveTimerTick;
        Loaded -= LiveLoaded; Unloaded -= LiveUnloaded;
        if (_directory is null) return;
        _directory.UserActionHeadersChanged -= LiveActionChanged;
        _directory.LocalHeadersChanged -= LiveHeadersChanged;
        FolderRemovalCommand.SearchVisibilityChanged -= EmptySearchVisibilityChanged;
    }
}
