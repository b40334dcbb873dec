/*
 * Manages the lifecycle of the preview page's composer controller. Loading or picking a scenario
 * builds a controller, while unloading or shutdown tears it down. _scenarioGate lets only one
 * build or reset touch _controller at a time. _scenarioGeneration and _scenarioCancellation let a
 * newer request tell an older one to stop, and _closed stops all work after shutdown. A build
 * saves and releases the previous controller, prepares the session factory, then creates, hosts
 * and initializes the new controller before wiring reference notes. The same class also drives the
 * find panel, the viewport width and the controls drawer.
 */
using SelveNex.Composition;
using SelveNex.Providers;
using SelveNex.Shell;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SelveNex.Preview;

public partial class ComposerPreviewPage
{
    /// <summary>
    /// The gate has one slot, so builds and resets take turns replacing or disposing _controller.
    /// </summary>
    private readonly SemaphoreSlim _scenarioGate = new(1, 1);
    private ComposerPreviewController? _controller;
    private bool _loaded;
    private IMailComposerSessionFactory? _sessions;
    /// <summary>
    /// Holds the token of the build now running; each new build or reset cancels it so a stale
    /// build gives up its await sooner.
    /// </summary>
    private CancellationTokenSource? _scenarioCancellation;
    /// <summary>
    /// Raised by every build and reset; a call keeps the value it set and stops once the field no
    /// longer matches it.
    /// </summary>
    private long _scenarioGeneration;
    /// <summary>
    /// Set by ShutdownAsync; once true, loads and builds return early and late controller events
    /// are dropped.
    /// </summary>
    private bool _closed;
    private Task? _shutdownTask;

    public ComposerPreviewPage()
    {
        InitializeComponent();
        ScenarioSelector.ItemsSource = new[]
        {
            new ComposerPreviewScenarioItem(ComposerPreviewScenario.BeautifulDraft, "Beautiful draft"),
            new ComposerPreviewScenarioItem(ComposerPreviewScenario.FreshBlank, "Fresh blank"),
            new ComposerPreviewScenarioItem(ComposerPreviewScenario.PreparingDraft, "Preparing draft"),
            new ComposerPreviewScenarioItem(ComposerPreviewScenario.Autosaving, "Autosaving / saved"),
            new ComposerPreviewScenarioItem(ComposerPreviewScenario.OfflineDraftSafe, "Offline, draft safe"),
            new ComposerPreviewScenarioItem(ComposerPreviewScenario.InvalidRecipient, "Invalid recipient"),
            new ComposerPreviewScenarioItem(ComposerPreviewScenario.AttachmentStaging, "Attachment staging"),
            new ComposerPreviewScenarioItem(ComposerPreviewScenario.AttachmentFailed, "Attachment failed"),
            new ComposerPreviewScenarioItem(ComposerPreviewScenario.SendFailed, "Send failed"),
            new ComposerPreviewScenarioItem(ComposerPreviewScenario.Sent, "Sent"),
            new ComposerPreviewScenarioItem(ComposerPreviewScenario.Scheduled, "Scheduled"),
            new ComposerPreviewScenarioItem(ComposerPreviewScenario.Discarded, "Discarded")
        };
        // Selecting index 0 raises SelectionChanged during construction, but _loaded is still
        // false, so no build starts until Loaded.
        ScenarioSelector.SelectedIndex = 0;
    }

    public string CurrentSubject => _controller?.View.Subject ?? "New message";

    /// <summary>
    /// A null controller counts as having no draft to save.
    /// </summary>
    internal bool NeedsSaveBeforeClose =>
        ReferenceNotesNeedSave
        || _controller?.NeedsDraftSave == true;

    /// <summary>
    /// With no controller there is nothing to save, so the close is allowed to proceed.
    /// </summary>
    internal Task<bool> SaveDraftBeforeCloseAsync() =>
        _controller?.SaveDraftBeforeCloseAsync()
        ?? Task.FromResult(true);
    public event EventHandler<string>? SubjectChanged;
    internal event EventHandler<string>? MessageSent;
    internal event Action<IMailComposerSessionFactory>? FactoryPrepared;

    internal void FocusPrimaryField() => _controller?.View.FocusSubject();

    /// <summary>
    /// The _loaded guard stops a second Loaded event from building again while a controller already
    /// exists.
    /// </summary>
    private async void ComposerPreviewPage_Loaded(object sender, RoutedEventArgs args)
    {
        if(_loaded || _closed)
        {
            return;
        }
        _loaded = true;
        await BuildScenarioAsync(ComposerPreviewScenario.BeautifulDraft);
    }

    /// <summary>
    /// Clearing _loaded stops selection changes from building, and a later Loaded rebuilds the
    /// default scenario unless the page was shut down.
    /// </summary>
    private async void ComposerPreviewPage_Unloaded(object sender, RoutedEventArgs args)
    {
        _loaded = false;
        await ResetControllerAsync();
    }

    /// <summary>
    /// _closed is set before the reset, so a running build stops at its next check and the reset
    /// disposes the controller whatever the generation.
    /// </summary>
    internal Task ShutdownAsync()
    {
        _closed = true;
        _loaded = false;
        // Shutdown runs only once. Repeated calls return the same task.
        return _shutdownTask ??= ResetControllerAsync();
    }

    private async Task ResetControllerAsync()
    {
        // Bumping the generation makes any scenario build still in progress abandon its result.
        var generation = ++_scenarioGeneration;
        _scenarioCancellation?.Cancel();
        // This wait takes no token, so a reset always waits for the gate rather than being
        // skipped.
        await _scenarioGate.WaitAsync();
        try
        {
            // A newer build may have replaced the controller while this call waited on the gate.
            // Only the latest reset, or a shutdown, disposes it.
            if(_closed || generation == _scenarioGeneration)
            {
                await ReleaseControllerAsync(disposing: true);
            }
        }
        catch(Exception)
        {
            // Failures are shown rather than rethrown, so Unloaded and ShutdownAsync still
            // complete.
            PreviewStatusText.Text = "Composer cleanup could not complete.";
        }
        finally
        {
            _scenarioGate.Release();
        }
    }

    /// <summary>
    /// Returns true only when the notes were saved. Without disposing, a false result means the
    /// current controller was left in place.
    /// </summary>
    private async Task<bool> ReleaseControllerAsync(bool disposing = false)
    {
        // When disposing, save failures do not block teardown. Otherwise an unsaved draft or
        // unsaved notes cancel the switch.
        if(!disposing && !await SaveDraftBeforeCloseAsync())
        {
            return false;
        }
        // Notes are saved even when disposing, so their contents are written before the controller
        // that owns them goes away.
        var notesSaved = await SaveReferenceNotesAsync();
        if(!notesSaved && !disposing)
        {
            return false;
        }
        var previous = _controller;
        _controller = null;
        // Notes are detached from the controller before it is disposed.
        AttachReferenceNotes(null);
        if(previous is not null)
        {
            // Callbacks are unhooked before disposal, so the old controller cannot reach into
            // notes that now belong to nobody.
            previous.SaveReferenceNotesBeforeAction = null;
            previous.QuiesceReferenceNotesForDiscard = null;
            previous.TerminalBusyChanged -= SetReferenceNotesActionInProgress;
            previous.StatusChanged -= Controller_StatusChanged;
            previous.MessageSent -= Controller_MessageSent;
            previous.FindRequested -= Controller_FindRequested;
            previous.SubjectChanged -= Controller_SubjectChanged;
            try
            {
                await previous.DisposeAsync();
            }
            finally
            {
                // Clearing here and again below removes the view even when DisposeAsync throws,
                // and also when there was no previous controller.
                ComposerHost.Children.Clear();
            }
        }
        ComposerHost.Children.Clear();
        return notesSaved;
    }

    /// <summary>
    /// Cancels any earlier build and waits for the gate. It then saves and releases the current
    /// controller, prepares the factory, and creates and initializes a controller for the scenario.
    /// Notes, subject and status are wired last.
    /// </summary>
    internal async Task BuildScenarioAsync(ComposerPreviewScenario scenario)
    {
        if(_closed)
        {
            return;
        }
        // Without a session factory no controller can be built, so only the status line changes.
        if(_sessions is null)
        {
            PreviewStatusText.Text = "Composer services are not configured.";
            return;
        }
        // For example, if build A takes generation 5 and build B then takes 6, A sees the mismatch
        // after its wait and returns without touching anything.
        var generation = ++_scenarioGeneration;
        _scenarioCancellation?.Cancel();
        // Each build owns its token. A newer build cancels it, and the finally block clears the
        // shared field only if it still points at this one.
        using var cancellation = new CancellationTokenSource();
        _scenarioCancellation = cancellation;
        var entered = false;
        try
        {
            // When a newer build cancels this one while it is queued, the wait throws before
            // entering, so entered stays false and the finally block releases nothing.
            await _scenarioGate.WaitAsync(cancellation.Token);
            entered = true;
            cancellation.Token.ThrowIfCancellationRequested();
            // Checked after every await: a newer scenario or a shutdown makes this build stop
            // without touching the current controller.
            if(generation != _scenarioGeneration || _closed)
            {
                return;
            }
            // If the old draft or notes could not be saved, the old controller stays and this
            // build stops.
            if(!await ReleaseControllerAsync())
            {
                return;
            }
            cancellation.Token.ThrowIfCancellationRequested();
            if(_sessions.PreparingLabel is not null)
            {
                // Yields so the preparing label can render before PrepareAsync may block the
                // dispatcher.
                await System.Windows.Threading.Dispatcher.Yield(
                    System.Windows.Threading.DispatcherPriority.Background);
            }
            cancellation.Token.ThrowIfCancellationRequested();
            var prepareStarted = Stopwatch.GetTimestamp();
            var sessions = await _sessions.PrepareAsync(cancellation.Token);
            if(_sessions.PreparingLabel is not null)
            {
                LocalUiDiagnostics.RecordSlow(
                    LocalUiDiagnostics.Code.ReplyPreparation,
                    prepareStarted);
            }
            cancellation.Token.ThrowIfCancellationRequested();
            if(generation != _scenarioGeneration || _closed)
            {
                return;
            }
            // The prepared factory replaces the field, so later builds call PrepareAsync on the
            // prepared instance.
            _sessions = sessions;
            // Listeners get the prepared factory before a session is created from it.
            FactoryPrepared?.Invoke(sessions);
            var session = sessions.Create(scenario);
            try
            {
                _controller = new ComposerPreviewController(session, scenario);
            }
            catch
            {
                // The controller did not take ownership of the session, so it is disposed here
                // before rethrowing.
                await session.DisposeAsync();
                throw;
            }
            // Handlers are attached before InitializeAsync, so status and subject changes raised
            // during initialization reach the page.
            _controller.StatusChanged += Controller_StatusChanged;
            _controller.MessageSent += Controller_MessageSent;
            _controller.FindRequested += Controller_FindRequested;
            _controller.SubjectChanged += Controller_SubjectChanged;
            // The view is hosted before initialization, and a later ReleaseControllerAsync removes
            // it if this build fails.
            ComposerHost.Children.Add(_controller.View);
            // If a newer build cancels initialization, this controller is left in _controller and
            // view, and the newer build releases it once it holds the gate.
            await _controller.InitializeAsync(cancellation.Token);
            cancellation.Token.ThrowIfCancellationRequested();
            if(generation != _scenarioGeneration || _closed)
            {
                return;
            }
            // Notes are wired only once initialization succeeds and this build is still current.
            _controller.SaveReferenceNotesBeforeAction =
                SaveReferenceNotesAsync;
            _controller.QuiesceReferenceNotesForDiscard =
                QuiesceReferenceNotesAsync;
            _controller.TerminalBusyChanged += SetReferenceNotesActionInProgress;
            AttachReferenceNotes(_controller);
            // Raised once after wiring, so listeners see the subject of the newly built scenario.
            SubjectChanged?.Invoke(this, CurrentSubject);
            // A preview controller shows a fixed label for the default scenario and the selector's
            // text for the others; a non-preview controller shows "Draft".
            PreviewStatusText.Text = _controller.IsPreview
                ? (scenario == ComposerPreviewScenario.BeautifulDraft
                    ? "PREVIEW HOST · Nothing will be sent"
                    : $"PREVIEW HOST · {ScenarioSelector.Text}")
                : "Draft";
        }
        catch(OperationCanceledException) when(cancellation.IsCancellationRequested)
        {
        }
        catch(Exception)
        {
            // A stale build's failure does not overwrite the status of the build that replaced it.
            if(generation == _scenarioGeneration && !_closed)
            {
                PreviewStatusText.Text = "Could not prepare the composer. Please try again.";
            }
            // Cleanup happens only when the gate is held. Otherwise another build owns the
            // controller.
            if(entered)
            {
                try
                {
                    await ReleaseControllerAsync();
                }
                catch(Exception)
                {
                    PreviewStatusText.Text = "Composer cleanup could not complete.";
                }
            }
        }
        finally
        {
            // Clearing the field only when it still holds this token keeps a newer build's token
            // reachable, so a later reset can still cancel that build.
            if(ReferenceEquals(_scenarioCancellation, cancellation))
            {
                _scenarioCancellation = null;
            }
            if(entered)
            {
                _scenarioGate.Release();
            }
        }
    }

    private void Controller_MessageSent(object? sender, string message)
    {
        // Events from a controller that was already replaced, or that arrive after shutdown, are
        // dropped.
        if(!_closed && ReferenceEquals(_controller, sender))
        {
            MessageSent?.Invoke(this, message);
        }
    }

    private void Controller_StatusChanged(object? sender, string message) =>
        PreviewStatusText.Text = message;

    private void Controller_SubjectChanged(object? sender, string subject) =>
        SubjectChanged?.Invoke(this, subject);

    private void Controller_FindRequested(object? sender, EventArgs args)
    {
        FindPanel.Visibility = Visibility.Visible;
        FindTextBox.Focus();
        FindTextBox.SelectAll();
    }

    /// <summary>
    /// Builds run only while the page is loaded; BuildScenarioAsync reports its own failures in the
    /// status line.
    /// </summary>
    private async void ScenarioSelector_SelectionChanged(
        object sender,
        System.Windows.Controls.SelectionChangedEventArgs args)
    {
        if(_loaded && ScenarioSelector.SelectedItem is ComposerPreviewScenarioItem item)
        {
            await BuildScenarioAsync(item.Scenario);
        }
    }

    private void ViewportSelector_SelectionChanged(
        object sender,
        System.Windows.Controls.SelectionChangedEventArgs args)
    {
        // This handler can run during InitializeComponent, through the XAML SelectedIndex, before
        // ComposerFrame exists.
        if(ComposerFrame is null
            || ViewportSelector.SelectedItem is not ComboBoxItem item
            || item.Tag is not string value)
        {
            return;
        }
        // Tags other than "Fit" that do not parse as a number leave the frame unchanged.
        if(value == "Fit")
        {
            // NaN clears the fixed width, so the frame stretches with the viewport again.
            ComposerFrame.Width = double.NaN;
            ComposerFrame.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            ComposerViewport.HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled;
            ComposerViewport.PanningMode = System.Windows.Controls.PanningMode.None;
            ComposerViewport.ScrollToHorizontalOffset(0);
        }
        else if(double.TryParse(value, out var width))
        {
            // A numeric tag becomes a fixed frame width, centred, with horizontal scrolling and
            // panning enabled so the wider frame stays reachable.
            ComposerFrame.Width = width;
            ComposerFrame.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            ComposerViewport.HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto;
            ComposerViewport.PanningMode = System.Windows.Controls.PanningMode.Both;
        }
    }

    private void PreviewControlsButton_Click(object sender, RoutedEventArgs args)
    {
        var visible = PreviewDrawer.Visibility != Visibility.Visible;
        PreviewDrawer.Visibility = visible
            ? Visibility.Visible
            : Visibility.Collapsed;
        // The drawer column is 286 units wide when open and collapses to zero when the drawer is
        // hidden.
        DrawerColumn.Width = visible
            ? new GridLength(286)
            : new GridLength(0);
        // Opening or closing the drawer changes the width available to the notes, so their maximum
        // is clamped again.
        UpdateReferenceNotesWidth();
    }

    /// <summary>
    /// With no controller the search does nothing.
    /// </summary>
    private void FindButton_Click(object sender, RoutedEventArgs args) =>
        _controller?.FindNext(FindTextBox.Text);

    private void CloseFindButton_Click(object sender, RoutedEventArgs args)
    {
        FindPanel.Visibility = Visibility.Collapsed;
        FindTextBox.Clear();
        // Focus goes back to the editor the controller reports as active, so typing resumes where
        // it was.
        _controller?.FocusActiveEditor();
    }

    /// <summary>
    /// Marking the key handled keeps Enter and Escape from also reaching the text box or the
    /// window.
    /// </summary>
    private void FindTextBox_PreviewKeyDown(object sender, KeyEventArgs args)
    {
        if(args.Key == Key.Enter)
        {
            FindButton_Click(sender, args);
            args.Handled = true;
        }
        else if(args.Key == Key.Escape)
        {
            CloseFindButton_Click(sender, args);
            args.Handled = true;
        }
    }
}
