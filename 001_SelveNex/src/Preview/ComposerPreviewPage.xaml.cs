/*
 * Runs the reference-notes side panel of the composer preview page. It loads notes from the
 * attached controller's ReferenceNotes store and autosaves edits 650 ms after typing stops. Each
 * save sends the last known revision, and a "draft_notes_conflict" reply pauses autosave until the
 * user retries or discards. One semaphore serializes load, save and discard. After each await the
 * code checks that the controller it started with is still attached, and drops the result if not.
 * The panel docks left or right of the composer and sizes itself to the layout.
 */
using Ixberex.Editor.Email.Composer;
using SelveNex.Composition;
using SelveNex.Providers;
using SelveNex.Shell;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace SelveNex.Preview;

public partial class ComposerPreviewPage
{
    /// <summary>
    /// Capacity 1 and not reentrant, so a method holding it must release it before calling another
    /// method that takes it.
    /// </summary>
    private readonly SemaphoreSlim _referenceNotesGate = new(1, 1);
    private const double NotesMinimumWidth = 194;
    private const double NotesDividerWidth = 7;
    private const double ComposerMinimumWidthWithNotes = 536;
    /// <summary>
    /// Width the user last dragged the panel to; it is capped by the computed maximum each time it
    /// is applied.
    /// </summary>
    private double _referenceNotesWidth = 248;
    private DispatcherTimer? _referenceNotesTimer;
    /// <summary>
    /// Set only when the controller exposes ReferenceNotes; null disables the panel. It is compared
    /// by reference after every await to spot a swapped controller.
    /// </summary>
    private ComposerPreviewController? _referenceNotesOwner;
    /// <summary>
    /// Text last read from or confirmed by the store; the dirty check compares against it.
    /// </summary>
    private string _savedReferenceNotes = string.Empty;
    private bool _referenceNotesLoaded;
    private bool _referenceNotesOnLeft;
    private bool _referenceNotesActionInProgress;
    /// <summary>
    /// Keeps ReferenceNotesNeedSave true while a read or write is in flight, even if the editor
    /// text already matches the saved text.
    /// </summary>
    private bool _referenceNotesWriting;
    /// <summary>
    /// Set by a conflict reply; TextChanged then stops scheduling autosaves until retry or discard
    /// clears it.
    /// </summary>
    private bool _referenceNotesConflict;
    /// <summary>
    /// Revision sent with each SaveAsync and replaced from every read or save result.
    /// </summary>
    private long _referenceNotesRevision;
    internal event EventHandler? ReferenceNotesPresentationChanged;

    internal bool ReferenceNotesAvailable =>
        _referenceNotesOwner is
        { Workspace.TerminalState: Ixberex.Editor.Email.Composer.EmailDraftTerminalState.Active }
        && !_referenceNotesActionInProgress;

    internal bool ReferenceNotesVisible => ReferenceNotesPanel.Visibility == Visibility.Visible;

    internal bool ReferenceNotesNeedSave =>
        _referenceNotesWriting
        || ReferenceNotesDirty;

    /// <summary>
    /// Requires a finished load, so whatever the editor shows before loading never counts as
    /// unsaved edits.
    /// </summary>
    private bool ReferenceNotesDirty =>
        _referenceNotesLoaded
        && !string.Equals(
            ReferenceNotesEditor.Text,
            _savedReferenceNotes,
            StringComparison.Ordinal);

    /// <summary>
    /// Resets all per-draft note state for a new controller or none. The dock side and remembered
    /// width are kept.
    /// </summary>
    private void AttachReferenceNotes(ComposerPreviewController? owner)
    {
        // Stops any pending autosave first, so a queued tick cannot run against the new owner.
        _referenceNotesTimer?.Stop();
        _referenceNotesOwner = owner?.ReferenceNotes is null
            ? null
            : owner;
        _referenceNotesActionInProgress = false;
        _referenceNotesLoaded = false;
        _referenceNotesConflict = false;
        _referenceNotesRevision = 0;
        _savedReferenceNotes = string.Empty;
        ReferenceNotesEditor.Clear();
        // Turning undo off and on again clears the undo stack, so the previous draft's text cannot
        // be undone back into this one.
        ReferenceNotesEditor.IsUndoEnabled = false;
        ReferenceNotesEditor.IsUndoEnabled = true;
        // Hides the panel; because loaded is now false, the next toggle reads the notes again.
        SetReferenceNotesVisibility(false);
        UpdateReferenceNotesEditor();
    }

    internal async Task ToggleReferenceNotesAsync()
    {
        if(ReferenceNotesVisible)
        {
            await HideReferenceNotesAsync();
        }
        else if(ReferenceNotesAvailable && _referenceNotesOwner is { } owner)
        {
            // The panel is shown before loading so the "Opening notes…" status is visible while
            // the read runs.
            SetReferenceNotesVisibility(true);
            await LoadReferenceNotesAsync(owner);
            // Focuses only if the same owner is still attached, the panel is still open and
            // loading succeeded (which enables the editor).
            if(ReferenceEquals(_referenceNotesOwner, owner)
                && ReferenceNotesVisible
                && ReferenceNotesEditor.IsEnabled)
            {
                ReferenceNotesEditor.Focus();
            }
        }
    }

    private async Task LoadReferenceNotesAsync(ComposerPreviewController owner)
    {
        await _referenceNotesGate.WaitAsync();
        try
        {
            // A second toggle or a retry after a successful load returns here without reading
            // again.
            if(!ReferenceEquals(_referenceNotesOwner, owner) || _referenceNotesLoaded)
            {
                return;
            }
            SetReferenceNotesStatus("Opening notes…");
            var note = await owner.ReferenceNotes!.ReadAsync(CancellationToken.None);
            if(!ReferenceEquals(_referenceNotesOwner, owner))
            {
                return;
            }
            _savedReferenceNotes = note.Text;
            _referenceNotesRevision = note.Revision;
            // The load is not undoable. TextChanged fires on this assignment while loaded is still
            // false, so no autosave starts.
            ReferenceNotesEditor.IsUndoEnabled = false;
            ReferenceNotesEditor.Text = note.Text;
            ReferenceNotesEditor.IsUndoEnabled = true;
            _referenceNotesLoaded = true;
            UpdateReferenceNotesEditor();
            SetReferenceNotesStatus(owner.IsPreview
                ? "Preview only"
                : "Saved on this PC");
        }
        catch(Exception)
        {
            // Loaded stays false, so the editor stays disabled and Retry goes back to loading.
            if(ReferenceEquals(_referenceNotesOwner, owner))
            {
                SetReferenceNotesStatus(
                    "Couldn’t open notes",
                    canRetry: true);
            }
        }
        finally
        {
            _referenceNotesGate.Release();
        }
    }

    internal Task<bool> SaveReferenceNotesAsync() =>
        SaveReferenceNotesAsync(false);

    /// <summary>
    /// Returns false when the text could not be stored, so callers such as hiding can keep the
    /// panel open.
    /// </summary>
    private async Task<bool> SaveReferenceNotesAsync(bool replaceAfterConflict)
    {
        _referenceNotesTimer?.Stop();
        var owner = _referenceNotesOwner;
        // Exits before waiting on the gate when there is nothing to write. A save already writing
        // keeps NeedSave true, so this call then waits its turn.
        if(owner is null || !ReferenceNotesNeedSave)
        {
            return true;
        }
        await _referenceNotesGate.WaitAsync();
        try
        {
            // The controller changed while this call was waiting; its notes are no longer this
            // page's concern.
            if(!ReferenceEquals(_referenceNotesOwner, owner))
            {
                return true;
            }
            // After a conflict, a plain save refuses. A retry first reads the latest revision and
            // adopts it as the baseline, so the loop below overwrites it with the editor text.
            if(_referenceNotesConflict && ReferenceNotesDirty)
            {
                if(!replaceAfterConflict)
                {
                    return false;
                }
                _referenceNotesWriting = true;
                var latest = await owner.ReferenceNotes!.ReadAsync(
                    CancellationToken.None);
                _savedReferenceNotes = latest.Text;
                _referenceNotesRevision = latest.Revision;
                _referenceNotesConflict = false;
            }
            // Loops because the editor stays editable during the await. For example, "ab" is saved
            // while the user types "c"; the returned "ab" differs from "abc", so a second write
            // follows.
            while(ReferenceNotesDirty)
            {
                _referenceNotesWriting = true;
                var text = ReferenceNotesEditor.Text;
                SetReferenceNotesStatus("Saving…");
                await owner.EnsureReferenceNotesDraftSavedAsync();
                var saved = await owner.ReferenceNotes!.SaveAsync(
                    text,
                    _referenceNotesRevision,
                    CancellationToken.None);
                if(!ReferenceEquals(_referenceNotesOwner, owner))
                {
                    return true;
                }
                // The baseline comes from the store's returned text, not from the local copy.
                _referenceNotesRevision = saved.Revision;
                _savedReferenceNotes = saved.Text;
            }
            if(ReferenceEquals(_referenceNotesOwner, owner))
            {
                SetReferenceNotesStatus(owner.IsPreview
                    ? "Preview only"
                    : "Saved on this PC");
            }
            return true;
        }
        catch(SelveNex.Providers.ProviderMailboxException exception)
            when(exception.Code == "draft_notes_conflict")
        {
            // Sets the conflict flag without clearing the edits, so the user can retry (which
            // overwrites) or discard.
            _referenceNotesConflict = true;
            SetReferenceNotesStatus(
                "Notes changed elsewhere. Retry to save this copy.",
                canRetry: true);
            return false;
        }
        catch(Exception)
        {
            // The failed text stays in the editor; Retry and Discard are offered because the notes
            // were loaded.
            if(ReferenceEquals(_referenceNotesOwner, owner))
            {
                SetReferenceNotesStatus(
                    "Couldn’t save notes",
                    canRetry: true);
            }
            return false;
        }
        finally
        {
            // Runs on every exit, including the early returns, so the gate and the writing flag
            // never stay held.
            _referenceNotesWriting = false;
            _referenceNotesGate.Release();
        }
    }

    /// <summary>
    /// Waits for any in-progress load, save or discard to finish by taking and releasing the gate
    /// at once. Unsaved edits are not written.
    /// </summary>
    internal async Task QuiesceReferenceNotesAsync()
    {
        _referenceNotesTimer?.Stop();
        await _referenceNotesGate.WaitAsync();
        _referenceNotesGate.Release();
    }

    internal void ShowReferenceNotesSaveFailure()
    {
        SetReferenceNotesVisibility(true);
        ReferenceNotesEditor.Focus();
    }

    /// <summary>
    /// Once the draft is sending, sent or being discarded, the notes are fully detached; otherwise
    /// only the editor state is refreshed and listeners are told availability changed.
    /// </summary>
    internal void SetReferenceNotesActionInProgress(bool active)
    {
        _referenceNotesActionInProgress = active;
        if(_referenceNotesOwner?.Workspace.TerminalState
            is Ixberex.Editor.Email.Composer.EmailDraftTerminalState.Sending
                or Ixberex.Editor.Email.Composer.EmailDraftTerminalState.Sent
                or Ixberex.Editor.Email.Composer.EmailDraftTerminalState.Discarding
                or Ixberex.Editor.Email.Composer.EmailDraftTerminalState.Discarded)
        {
            AttachReferenceNotes(null);
        }
        else
        {
            UpdateReferenceNotesEditor();
            ReferenceNotesPresentationChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Enabled follows loading and read-only follows availability, so loaded notes stay readable
    /// but locked during an action.
    /// </summary>
    private void UpdateReferenceNotesEditor()
    {
        ReferenceNotesEditor.IsEnabled = _referenceNotesLoaded;
        ReferenceNotesEditor.IsReadOnly = !ReferenceNotesAvailable;
    }

    private void SetReferenceNotesStatus(
        string status,
        bool canRetry = false)
    {
        ReferenceNotesStatus.Text = status;
        RetryReferenceNotesButton.Visibility = canRetry
            ? Visibility.Visible
            : Visibility.Collapsed;
        // Discard appears only when notes were loaded; before a load there are no edits to throw
        // away.
        DiscardReferenceNoteEditsButton.Visibility = canRetry && _referenceNotesLoaded
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void SetReferenceNotesVisibility(bool visible)
    {
        ReferenceNotesPanel.Visibility = visible
            ? Visibility.Visible
            : Visibility.Collapsed;
        ReferenceNotesDivider.Visibility = ReferenceNotesPanel.Visibility;
        // Uses 12 on all sides with notes open and 24 horizontally without.
        ComposerViewportContent.Margin = visible
            ? new Thickness(12)
            : new Thickness(24, 12, 24, 12);
        ApplyReferenceNotesDock();
        ReferenceNotesPresentationChanged?.Invoke(this, EventArgs.Empty);
    }

    private void ApplyReferenceNotesDock()
    {
        // Zeroes all four side columns first, so switching sides collapses the previous side
        // before the chosen one is widened.
        LeftNotesColumn.MinWidth = RightNotesColumn.MinWidth = 0;
        LeftNotesColumn.Width = RightNotesColumn.Width = new GridLength(0);
        LeftNotesDividerColumn.Width = RightNotesDividerColumn.Width = new GridLength(0);
        if (!ReferenceNotesVisible)
        {
            return;
        }
        // Columns 0 and 1 hold panel and divider on the left, columns 4 and 3 on the right; the
        // divider always sits between panel and composer.
        Grid.SetColumn(ReferenceNotesPanel, _referenceNotesOnLeft ? 0 : 4);
        Grid.SetColumn(ReferenceNotesDivider, _referenceNotesOnLeft ? 1 : 3);
        ReferenceNotesPanel.Margin = _referenceNotesOnLeft
            ? new Thickness(12, 12, 0, 12)
            : new Thickness(0, 12, 12, 12);
        (_referenceNotesOnLeft ? LeftNotesDividerColumn : RightNotesDividerColumn).Width =
            new GridLength(NotesDividerWidth);
        UpdateReferenceNotesWidth();
        var label = _referenceNotesOnLeft
            ? "Dock notes on the right"
            : "Dock notes on the left";
        // The arrow points to the side the button moves the panel to.
        DockReferenceNotesButton.Content = _referenceNotesOnLeft ? "→" : "←";
        DockReferenceNotesButton.ToolTip = label;
        System.Windows.Automation.AutomationProperties.SetName(
            DockReferenceNotesButton,
            label);
    }

    private ColumnDefinition ReferenceNotesColumn =>
        _referenceNotesOnLeft ? LeftNotesColumn : RightNotesColumn;

    private void UpdateReferenceNotesWidth()
    {
        if(ReferenceNotesPanel is null || !ReferenceNotesVisible)
        {
            return;
        }
        // Example: layout 1200 and drawer 200 give 993, and 993 − 536 = 457 is clamped to 440.
        // Layout 900 gives 157, which is raised to 194. Before the layout has a width, 440 is
        // used.
        var available = ComposerLayout.ActualWidth - DrawerColumn.Width.Value - NotesDividerWidth;
        var max = available > 0
            ? Math.Clamp(
                available - ComposerMinimumWidthWithNotes,
                NotesMinimumWidth,
                440)
            : 440;
        var column = ReferenceNotesColumn;
        column.MaxWidth = max;
        column.MinWidth = NotesMinimumWidth;
        // Shows the remembered width unless it exceeds the current maximum.
        column.Width = new GridLength(Math.Min(max, _referenceNotesWidth));
    }

    private void ComposerLayout_SizeChanged(object sender, SizeChangedEventArgs args) =>
        UpdateReferenceNotesWidth();

    private void ReferenceNotesDivider_DragCompleted(
        object sender,
        System.Windows.Controls.Primitives.DragCompletedEventArgs args)
    {
        // Records the dragged width only for a finished drag that left a pixel width; it is
        // reapplied on resize and on dock changes.
        if(!args.Canceled && ReferenceNotesColumn.Width.IsAbsolute)
        {
            _referenceNotesWidth = ReferenceNotesColumn.Width.Value;
        }
    }

    private void DockReferenceNotesButton_Click(object sender, RoutedEventArgs args)
    {
        _referenceNotesOnLeft = !_referenceNotesOnLeft;
        ApplyReferenceNotesDock();
    }

    private void ReferenceNotesEditor_TextChanged(
        object sender,
        System.Windows.Controls.TextChangedEventArgs args)
    {
        if(!_referenceNotesLoaded)
        {
            return;
        }
        // The timer is created once, on the first edit after loading, and then reused.
        if(_referenceNotesTimer is null)
        {
            _referenceNotesTimer = new DispatcherTimer(
                DispatcherPriority.Background,
                Dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(650)
            };
            _referenceNotesTimer.Tick += ReferenceNotesTimer_Tick;
        }
        // Restarting on every change debounces saving until 650 ms pass with no typing.
        _referenceNotesTimer.Stop();
        if(_referenceNotesConflict)
        {
            return;
        }
        if(ReferenceNotesDirty)
        {
            SetReferenceNotesStatus("Changes to save…");
            _referenceNotesTimer.Start();
        }
        else if(_referenceNotesOwner is { } owner)
        {
            SetReferenceNotesStatus(owner.IsPreview
                ? "Preview only"
                : "Saved on this PC");
        }
    }

    private async void ReferenceNotesTimer_Tick(object? sender, EventArgs args) =>
        await SaveReferenceNotesAsync();

    /// <summary>
    /// Once notes are loaded, Retry saves and replaces a conflicting copy; otherwise it reads the
    /// notes again.
    /// </summary>
    private async void RetryReferenceNotesButton_Click(object sender, RoutedEventArgs args)
    {
        var owner = _referenceNotesOwner;
        if(owner is null)
        {
            return;
        }
        if(_referenceNotesLoaded)
        {
            await SaveReferenceNotesAsync(replaceAfterConflict: true);
        }
        else
        {
            await LoadReferenceNotesAsync(owner);
        }
    }

    private async void DiscardReferenceNoteEditsButton_Click(
        object sender,
        RoutedEventArgs args)
    {
        var owner = _referenceNotesOwner;
        // Blocked while a draft action runs, because the editor is then read-only.
        if(owner is null || _referenceNotesActionInProgress)
        {
            return;
        }
        _referenceNotesTimer?.Stop();
        await _referenceNotesGate.WaitAsync();
        try
        {
            if(!ReferenceEquals(_referenceNotesOwner, owner))
            {
                return;
            }
            // Clearing loaded makes TextChanged ignore the restore and disables the editor until
            // the reload below finishes.
            _referenceNotesLoaded = false;
            _referenceNotesConflict = false;
            ReferenceNotesEditor.IsUndoEnabled = false;
            ReferenceNotesEditor.Text = _savedReferenceNotes;
            ReferenceNotesEditor.IsUndoEnabled = true;
            UpdateReferenceNotesEditor();
        }
        finally
        {
            _referenceNotesGate.Release();
        }
        // Called after the gate is released, since this method takes the gate itself; it reads the
        // store's current notes and revision.
        await LoadReferenceNotesAsync(owner);
    }

    private async Task HideReferenceNotesAsync()
    {
        var owner = _referenceNotesOwner;
        // Stays open if saving failed or the owner changed, so unsaved or conflicting text is not
        // hidden.
        if(!await SaveReferenceNotesAsync() || !ReferenceEquals(_referenceNotesOwner, owner))
        {
            return;
        }
        SetReferenceNotesVisibility(false);
        owner?.FocusActiveEditor();
    }

    private async void HideReferenceNotesButton_Click(object sender, RoutedEventArgs args) =>
        await HideReferenceNotesAsync();

    /// <summary>
    /// Allowed only once and only before the page is closed; PreparingLabel replaces the preview
    /// status text only when set.
    /// </summary>
    internal void Configure(IMailComposerSessionFactory sessions)
    {
        ArgumentNullException.ThrowIfNull(sessions);
        if(_sessions is not null || _closed)
        {
            throw new InvalidOperationException("Composer services can only be configured once.");
        }
        _sessions = sessions;
        if(sessions.PreparingLabel is not null)
        {
            PreviewStatusText.Text = sessions.PreparingLabel;
        }
    }

    internal Task InsertAiReplyAsync(string text)
    {
        // Returns a faulted task instead of throwing, so callers see the error when they await it.
        if(_controller is null || _closed)
        {
            return Task.FromException(
                new InvalidOperationException("The draft is still opening."));
        }
        return _controller.InsertAiReplyAsync(text);
    }
}
