/*
 * A WPF panel that links one responder conversation to a task on an HTTPS status service,
 * refreshes that task's reported state, or unlinks it. On load it reads a workspace snapshot to
 * restore any saved binding and the latest stored status fact. Linking validates the address, task
 * ID and optional token, then reads the task off the UI thread. The token is saved only after that
 * read returns the requested task, and then the binding and observed snapshot are recorded.
 * Refresh and Unlink reuse the saved binding, a shared _busy flag lets only one operation run at a
 * time, and Dispose cancels pending work so later results are dropped.
 */
using System.Windows;
using System.Windows.Controls;
using SelveNex.Responders;

namespace SelveNex.Shell;

internal partial class StatusEndpointLinkPanel : UserControl, IDisposable
{
    private readonly IResponderWorkspace _workspace;
    private readonly Guid _conversationId;
    private readonly IStatusEndpointAccess _access;
    private readonly Func<Uri, Guid, string, CancellationToken, Task> _saveAccess;
    private readonly Func<Uri, IStatusEndpointAccess, IStatusEndpointReader> _readerFactory;
    /// <summary>
    /// Every background read, save and workspace call passes this token, so cancelling it in
    /// Dispose abandons them all.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// The link as this panel currently knows it; null disables Refresh and Unlink in
    /// UpdateButtons.
    /// </summary>
    private ResponderWorkBinding? _binding;
    /// <summary>
    /// Set while a link, refresh or unlink runs; each entry point returns early while it is set.
    /// </summary>
    private bool _busy;
    private bool _disposed;
    private bool _initialized;
    /// <summary>
    /// Recomputed by SetNotifyAvailability from the conversation's authorization and mode.
    /// </summary>
    private bool _notifyAllowed;

    internal StatusEndpointLinkPanel(
        IResponderWorkspace workspace,
        Guid conversationId,
        IStatusEndpointAccess access,
        Func<Uri, Guid, string, CancellationToken, Task> saveAccess,
        Func<Uri, IStatusEndpointAccess, IStatusEndpointReader>? readerFactory = null)
    {
        _workspace = workspace;
        _conversationId = conversationId;
        _access = access;
        _saveAccess = saveAccess;
        // Without an injected factory, each operation builds a StatusEndpointReader for the chosen
        // origin and access grant.
        _readerFactory = readerFactory ?? ((origin, grant) => new StatusEndpointReader(origin, grant, null));
        InitializeComponent();
        // _initialized is set only after a successful load, so a failed load is retried on a later
        // Loaded event.
        Loaded += Panel_Loaded;
    }

    private async void Panel_Loaded(object sender, RoutedEventArgs e)
    {
        if (!_initialized)
        {
            await InitializeAsync();
        }
    }

    internal async Task InitializeAsync()
    {
        try
        {
            // The snapshot is fetched on a thread-pool thread, and the await resumes on the
            // dispatcher, so the controls below are updated from the UI thread.
            var snapshot = await Task.Run(() => _workspace.SnapshotAsync(_lifetime.Token), _lifetime.Token);
            // The panel may have been disposed while the snapshot was loading.
            if (_disposed)
            {
                return;
            }

            // SingleOrDefault throws if two conversations share the ID, and that lands in the
            // general catch with the load error.
            var conversation = snapshot.Conversations.SingleOrDefault(c => c.Id == _conversationId);
            // Availability is settled first, so a saved NotifyWhenReady tick is shown only when
            // notification is still allowed.
            SetNotifyAvailability(conversation);
            _initialized = true;
            _binding = conversation?.WorkBinding;
            if (_binding is not null)
            {
                Origin.Text = _binding.Origin;
                TaskId.Text = _binding.TaskId.ToString("D");
                NotifyWhenReady.IsChecked = _notifyAllowed && _binding.NotifyWhenReady;
                Feedback.Text = "A task is linked. Refresh to inspect its latest reported result.";
                // Only the most recent stored status fact is displayed.
                var last = conversation?.WorkStatus?.LastOrDefault();
                if (last is not null)
                {
                    ShowFact(last);
                }
            }
            UpdateButtons();
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            // Cancellation from Dispose ends silently; any other failure shows a message unless
            // the panel is gone.
            if (!_disposed)
            {
                SetError("The saved task connection could not be loaded.");
            }
        }
    }

    private void Input_Changed(object sender, RoutedEventArgs e)
    {
        if (sender is System.Windows.Controls.Control input)
        {
            // Resets a border that validation turned to DangerBrush back to the normal border once
            // the user edits the field.
            input.SetResourceReference(System.Windows.Controls.Control.BorderBrushProperty, "BorderStrongBrush");
        }
    }

    private bool ReadTarget(out Uri origin, out Guid task)
    {
        // The address must be absolute https with no user info, query or fragment, and its path
        // must be exactly "/", so a host with or without a trailing slash passes while any extra
        // segment fails.
        if (!Uri.TryCreate(Origin.Text.Trim(), UriKind.Absolute, out var parsed) ||
            parsed.Scheme != Uri.UriSchemeHttps ||
            parsed.UserInfo.Length != 0 ||
            parsed.Query.Length != 0 ||
            parsed.Fragment.Length != 0 ||
            parsed.AbsolutePath != "/")
        {
            // Out parameters must be assigned on every return, and callers only read them after a
            // true result.
            origin = null!;
            task = Guid.Empty;
            Origin.SetResourceReference(System.Windows.Controls.Control.BorderBrushProperty, "DangerBrush");
            Origin.Focus();
            SetError("Enter the approved HTTPS service address without a path, query or credentials.");
            return false;
        }
        // Text that does not parse is rejected, and so is the all-zero Guid.
        if (!Guid.TryParse(TaskId.Text.Trim(), out task) || task == Guid.Empty)
        {
            origin = null!;
            TaskId.SetResourceReference(System.Windows.Controls.Control.BorderBrushProperty, "DangerBrush");
            TaskId.Focus();
            SetError("Enter the task’s complete ID.");
            return false;
        }
        origin = parsed;
        return true;
    }

    /// <summary>
    /// Hands out the typed token only for the exact origin and task just entered; any other request
    /// raises authorization_required, so an unsaved token cannot reach another target.
    /// </summary>
    private sealed class OneTaskAccess(Uri origin, Guid task, string token) : IStatusEndpointAccess
    {
        public Task<StatusEndpointGrant?> GetAsync(Uri requestedOrigin, Guid requestedTask, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (requestedOrigin != origin || requestedTask != task)
            {
                throw new StatusEndpointException("authorization_required", null);
            }
            return Task.FromResult<StatusEndpointGrant?>(new StatusEndpointGrant(token, CancellationToken.None));
        }
    }

    private async void Link_Click(object sender, RoutedEventArgs e)
    {
        await LinkAsync();
    }

    internal async Task LinkAsync()
    {
        if (_busy || _disposed || !ReadTarget(out var origin, out var task))
        {
            return;
        }

        // The token is read and the box cleared before validation, so a rejected or failed token
        // never stays in the control.
        var tokenText = AccessToken.Password;
        AccessToken.Clear();
        var notify = _notifyAllowed && NotifyWhenReady.IsChecked == true;
        // An empty token means the stored _access is used. A typed token must start with the fixed
        // prefix, be 20 to 8192 characters long and contain no whitespace, so a 19-character token
        // is rejected.
        if (tokenText.Length > 0 &&
            (!tokenText.StartsWith("nts1_", StringComparison.Ordinal) ||
            tokenText.Length is < 20 or > 8192 ||
            tokenText.Any(char.IsWhiteSpace)))
        {
            AccessToken.SetResourceReference(System.Windows.Controls.Control.BorderBrushProperty, "DangerBrush");
            AccessToken.Focus();
            SetError("The read-only access token has an invalid format. Enter it again; it was not saved.");
            return;
        }
        // _busy is set only after validation, so invalid input returns without locking the form.
        _busy = true;
        UpdateButtons();
        SetFeedback("Checking this exact task’s access…");
        try
        {
            var snapshot = await Task.Run(async () =>
            {
                var grant = tokenText.Length == 0
                    ? _access
                    : new OneTaskAccess(origin, task, tokenText);
                var reader = _readerFactory(origin, grant);
                using var readerLifetime = reader as IDisposable;
                // The service's reply must name the same task that was requested, otherwise
                // nothing is saved or linked.
                var state = await reader.SnapshotAsync(task, _lifetime.Token).ConfigureAwait(false);
                if (state.TaskId != task)
                {
                    throw new StatusEndpointException("identity_mismatch", null);
                }
                // A new token is persisted only after the read succeeded and the identity matched,
                // so failures before this point save nothing.
                if (tokenText.Length > 0)
                {
                    await _saveAccess(origin, task, tokenText, _lifetime.Token).ConfigureAwait(false);
                }
                // The stored origin is GetLeftPart(Authority), meaning scheme, host and any port
                // without the trailing slash. The persisted binding starts with a null cursor and
                // zero counters.
                var binding = new ResponderWorkBinding(
                    task,
                    origin.GetLeftPart(UriPartial.Authority),
                    notify,
                    null,
                    0,
                    0);
                await _workspace.LinkWorkAsync(_conversationId, binding, _lifetime.Token).ConfigureAwait(false);
                // The binding is written first, then the snapshot is observed for the conversation
                // under the same authority string.
                await _workspace.ObserveWorkSnapshotAsync(_conversationId, state, _lifetime.Token, origin.GetLeftPart(UriPartial.Authority)).ConfigureAwait(false);
                return state;
            }, _lifetime.Token);
            if (_disposed)
            {
                return;
            }
            // Unlike the persisted binding, the in-memory copy carries the snapshot's HeadCursor,
            // Generation and ResultRevision.
            _binding = new ResponderWorkBinding(
                task,
                origin.GetLeftPart(UriPartial.Authority),
                notify,
                snapshot.HeadCursor,
                snapshot.Generation,
                snapshot.ResultRevision);
            ShowSnapshot(snapshot);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception error)
        {
            if (!_disposed)
            {
                SetError(Message(error));
            }
        }
        finally
        {
            // Drops this method's reference to the typed token before the operation ends.
            tokenText = "";
            _busy = false;
            if (!_disposed)
            {
                UpdateButtons();
            }
        }
    }

    private async void Check_Click(object sender, RoutedEventArgs e)
    {
        await CheckAsync();
    }

    internal async Task CheckAsync()
    {
        // The binding is copied into a local, so a concurrent UpdateSavedState replacing _binding
        // does not change the task being refreshed.
        if (_busy || _disposed || _binding is not { } binding)
        {
            return;
        }
        _busy = true;
        UpdateButtons();
        SetFeedback("Refreshing the saved linked task…");
        try
        {
            var snapshot = await Task.Run(async () =>
            {
                // A refresh always uses the stored _access grant; a typed token is never involved.
                var reader = _readerFactory(new Uri(binding.Origin), _access);
                using var readerLifetime = reader as IDisposable;
                var state = await reader.SnapshotAsync(binding.TaskId, _lifetime.Token).ConfigureAwait(false);
                await _workspace.ObserveWorkSnapshotAsync(_conversationId, state, _lifetime.Token, binding.Origin).ConfigureAwait(false);
                return state;
            }, _lifetime.Token);
            if (!_disposed)
            {
                ShowSnapshot(snapshot);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception error)
        {
            if (!_disposed)
            {
                SetError(Message(error));
            }
        }
        finally
        {
            _busy = false;
            if (!_disposed)
            {
                UpdateButtons();
            }
        }
    }

    private async void Unlink_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || _disposed || _binding is null)
        {
            return;
        }
        _busy = true;
        UpdateButtons();
        try
        {
            // Passing a null binding removes the link for this conversation only.
            await Task.Run(() => _workspace.LinkWorkAsync(_conversationId, null, _lifetime.Token), _lifetime.Token);
            if (_disposed)
            {
                return;
            }
            // Local state and the display are cleared only after the workspace call succeeds, so a
            // failure leaves both unchanged.
            _binding = null;
            StatusSource.Text = "";
            StatusSummary.Clear();
            StatusSummary.Visibility = Visibility.Collapsed;
            SetFeedback("Task unlinked from this conversation. Other conversations and their access are unchanged.");
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception error)
        {
            if (!_disposed)
            {
                SetError(Message(error));
            }
        }
        finally
        {
            _busy = false;
            if (!_disposed)
            {
                UpdateButtons();
            }
        }
    }

    private void ShowSnapshot(StatusEndpointSnapshot snapshot)
    {
        // AsContext yields a fact when an overall result exists; otherwise only the generation
        // counters are shown.
        if (snapshot.AsContext() is { } fact)
        {
            ShowFact(fact);
            return;
        }
        SetFeedback("Linked · No overall result has been reported yet.");
        StatusSource.Text = $"Generation {snapshot.Generation} · Result revision {snapshot.ResultRevision}";
        StatusSummary.Visibility = Visibility.Collapsed;
    }

    internal void UpdateSavedState(ResponderConversation conversation)
    {
        // Updates addressed to other conversations are ignored.
        if (_disposed || conversation.Id != _conversationId)
        {
            return;
        }
        SetNotifyAvailability(conversation);
        _binding = conversation.WorkBinding;
        // While an operation runs, its progress message is left alone, but the binding and button
        // states are still refreshed.
        if (!_busy)
        {
            // When the conversation is linked but has no stored fact, the current display is kept.
            if (_binding is not null && conversation.WorkStatus?.LastOrDefault() is { } fact)
            {
                ShowFact(fact);
            }
            else if (_binding is null)
            {
                SetFeedback("No task linked. Document-based replies work without a status service.");
                StatusSource.Text = "";
                StatusSummary.Visibility = Visibility.Collapsed;
            }
        }
        UpdateButtons();
    }

    private void ShowFact(ResponderStatusFact fact)
    {
        SetFeedback($"Linked · {(fact.Status == "verified" ? "Reported verified" : $"Reported {fact.Status}")}");
        // The received time is converted to local time and formatted with the short general
        // pattern.
        StatusSource.Text = $"{fact.Producer} · {fact.Source} · Received {fact.ReceivedAt.ToLocalTime():g}\nGeneration {fact.Generation} · Result revision {fact.ResultRevision}";
        StatusSummary.Text = fact.Summary;
        StatusSummary.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Follow-ups need processing authorization and an AI mode (not a saved response). When they are not
    /// allowed, the box is also unchecked so a stale tick cannot be saved.
    /// </summary>
    private void SetNotifyAvailability(ResponderConversation? conversation)
    {
        // A missing conversation also disables notification.
        _notifyAllowed = conversation is not null &&
            conversation.MessageProcessingAuthorized &&
            conversation.Mode != Responders.ResponderMode.SavedResponse;
        if (!_notifyAllowed)
        {
            NotifyWhenReady.IsChecked = false;
        }
        NotifyHint.Text = _notifyAllowed
            ? "Uses this conversation’s response mode. Reported verification may describe local checks; it does not by itself confirm a production release."
            : "Automatic work follow-ups require an AI response mode and selected-context authorization. Read-only status linking is available separately.";
    }

    private void UpdateButtons()
    {
        // All inputs are locked while work runs, and Check and Unlink additionally need a binding.
        Origin.IsEnabled = TaskId.IsEnabled = AccessToken.IsEnabled = !_busy;
        NotifyWhenReady.IsEnabled = !_busy && _notifyAllowed;
        LinkButton.IsEnabled = !_busy;
        CheckButton.IsEnabled = UnlinkButton.IsEnabled = !_busy && _binding is not null;
    }

    private void SetFeedback(string text)
    {
        Feedback.Text = text;
        // Resets any danger border left by an earlier error.
        FeedbackFrame.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "BorderBrush");
    }

    private void SetError(string text)
    {
        Feedback.Text = text;
        FeedbackFrame.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "DangerBrush");
    }

    /// <summary>
    /// Arms are tested top to bottom, so the coded StatusEndpointException cases must precede the
    /// general one. Only a ResponderException's own message is shown; every other exception maps to
    /// fixed text.
    /// </summary>
    private static string Message(Exception error) => error switch
    {
        StatusEndpointException { Code: "authorization_required" } => "This task’s read access needs authorization. Enter its current scoped token; no Mail password is used.",
        StatusEndpointException { Code: "rate_limited" } => "The status service is busy. Wait before refreshing again; the previous result remains visible.",
        StatusEndpointException => "The status service could not provide a valid current result. Previous facts remain visible; no completion is assumed.",
        ResponderException r => r.Message,
        ArgumentException => "The task connection is not valid. Check the service address and task ID.",
        _ => "The task connection could not finish. Existing mail is unchanged.",
    };

    public void Dispose()
    {
        // Dispose may be called more than once; later calls do nothing.
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        Loaded -= Panel_Loaded;
        // The token box is emptied so no typed token outlives the panel.
        AccessToken.Clear();
        // Cancelling before disposing lets pending awaits observe cancellation, and the _disposed
        // checks keep their continuations from touching the UI.
        _lifetime.Cancel();
        _lifetime.Dispose();
    }
}
