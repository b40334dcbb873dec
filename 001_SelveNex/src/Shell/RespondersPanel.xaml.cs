/*
 * Drives a WPF panel for setting up email responders (AI-drafted or fixed saved responses), their
 * knowledge profiles, and per-conversation reply work, all on top of an IResponderWorkspace.
 * RefreshAsync fetches a workspace snapshot and shapes it into row arrays and lookup tables on the
 * thread pool. It then applies them to the lists on the UI thread while the _loading flag stops
 * change handlers from treating those updates as user edits. Every user command goes through
 * PerformAsync, which runs the workspace call off the UI thread, disables the command's button,
 * forces a refresh and reports the outcome. Dirty flags paired with edit-version counters protect
 * unsaved edits: switching selection is refused while edits are pending, and a finished save
 * clears a dirty flag only if no further edit arrived while it ran.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Mail;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using SelveNex.Responders;
using Microsoft.Win32;

namespace SelveNex.Shell;

/// <summary>AI Responders panel; knowledge, responder and consent details are never log parameters.</summary>
internal partial class RespondersPanel : UserControl, IDisposable, IComponentConnector
{
    /// <summary>
    /// Cancelled and then disposed in Dispose. Its token is passed to every workspace call and
    /// every Task.Run, so background work started by the panel stops once the panel is gone.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private readonly IResponderWorkspace _workspace;
    internal IResponderWorkspace Workspace => _workspace;
    /// <summary>
    /// Starts at revision 0 with empty collections. SetConversationDraft treats revision 0 as
    /// "nothing loaded yet" when it decides whether the first applied refresh must retry the
    /// existing-conversation lookup.
    /// </summary>
    private ResponderSnapshot _snapshot = new(0, [], [], [], [], [], null);

    // Immutable view data for the current snapshot; selection remains UI-thread-only.
    private DefinitionRow[] _definitionRows = [];
    private ConversationRow[] _conversationRows = [];
    /// <summary>
    /// Buttons whose PerformAsync call is still running. PerformAsync refuses a second run for any
    /// button in this set, and UpdateConversationActions disables every member again after it
    /// recomputes enablement, so a busy button cannot be re-enabled early.
    /// </summary>
    private readonly HashSet<Button> _busyButtons = [];
    /// <summary>
    /// Reply rows for each conversation id, built during refresh: skipped jobs are left out, and
    /// each list is capped at 100 and ordered newest first. LoadConversation reads its reply picker
    /// from here.
    /// </summary>
    private IReadOnlyDictionary<Guid, ReplyRow[]> _replyRows = new Dictionary<Guid, ReplyRow[]>();
    /// <summary>
    /// Activity rows for each conversation id, capped at 50 and ordered newest first.
    /// LoadConversation shows the selected conversation's rows in ActivityList.
    /// </summary>
    private IReadOnlyDictionary<Guid, ActivityRow[]> _activityRows = new Dictionary<Guid, ActivityRow[]>();

    /// <summary>
    /// The responder in the editor. It can be a fresh definition from BeginNewResponder that the
    /// workspace has never saved.
    /// </summary>
    private ResponderDefinition? _definition;
    private KnowledgeProfile? _profile;
    private ResponderConversation? _conversation;
    internal ResponderConversation? SelectedConversation => _conversation;
    internal ResponderSnapshot CurrentSnapshot => _snapshot;
    /// <summary>
    /// The settings that Enable and Save context only submit. SetConversationDraft builds it from a
    /// Mail message, and LoadConversation rebuilds it from a saved conversation. It becomes null
    /// after an ambiguous lookup, so nothing can be enabled until the user picks a conversation.
    /// </summary>
    private ResponderActivation? _activation;
    private string _mailboxLabel = "";
    /// <summary>
    /// The reply job shown in the reply editor. The send, save and cancel handlers act on its id,
    /// and UpdateConversationActions derives editability from its State.
    /// </summary>
    private ResponderReplyJob? _reply;
    /// <summary>
    /// Set while the code itself fills controls. The *_Changed and *_Selected handlers return early
    /// while it is true, so programmatic updates never mark a form dirty or trigger a selection
    /// guard.
    /// </summary>
    private bool _loading;
    private bool _disposed;
    private bool _initialized;
    /// <summary>
    /// Set while a RefreshAsync loop runs. A call made in the meantime sets _refreshAgain (and
    /// _forceRefreshAgain if it asked for force), so the running loop makes one more pass instead
    /// of a second loop starting in parallel.
    /// </summary>
    private bool _refreshing;
    private bool _refreshAgain;
    /// <summary>
    /// Collapses a burst of workspace Changed events into a single queued dispatcher refresh. It is
    /// cleared as soon as that queued refresh begins.
    /// </summary>
    private bool _refreshQueued;
    private bool _forceRefreshAgain;
    /// <summary>
    /// Each dirty flag records unsaved user edits in one form. While a flag is set, refreshes keep
    /// the user's text instead of reloading the saved value, and selecting a different item in that
    /// list is refused.
    /// </summary>
    private bool _profileDirty;
    private bool _definitionDirty;
    private bool _contextDirty;
    private bool _replyDirty;
    /// <summary>
    /// True while HoldReplyForEditingAsync is asking the workspace to hold a ready reply. It blocks
    /// a second hold and keeps the draft read-only until the hold finishes.
    /// </summary>
    private bool _holdingReply;
    /// <summary>
    /// The mode last requested by Mail or by a loaded conversation. UpdateActivationSummary uses it
    /// to choose between drafts and automatic sending when the mode box is left on the
    /// saved-response entry or has no selection.
    /// </summary>
    private ResponderMode _requestedMode = ResponderMode.PrepareDrafts;
    /// <summary>
    /// Maps responder id to MaximumReplies from the latest snapshot. A missing id reads as
    /// int.MaxValue in WithinConversationLimits and as 0 in ConversationLabel, so in both places
    /// only the expiry check still applies.
    /// </summary>
    private IReadOnlyDictionary<Guid, int> _replyLimits = new Dictionary<Guid, int>();
    /// <summary>
    /// Incremented by each PerformAsync call. Only the action whose number is still current may
    /// write its completion or error status, so an older action that finishes late cannot overwrite
    /// the message of a newer one.
    /// </summary>
    private int _actionVersion;
    /// <summary>
    /// Same rule for capability checks: a slower earlier check that returns after a newer one has
    /// started is ignored.
    /// </summary>
    private int _capabilityVersion;
    /// <summary>
    /// Each edit counter increments on every user change. A save captures the counter first and
    /// clears the dirty flag only if the counter is unchanged when the save returns. Example: the
    /// save starts at 4, the user types again (5), the save finishes, 4 differs from 5, so the form
    /// stays dirty.
    /// </summary>
    private int _definitionEditVersion;
    private int _profileEditVersion;
    private int _contextEditVersion;
    private int _replyEditVersion;
    /// <summary>
    /// The owner subject from the last capability check. Consent boxes start checked only when a
    /// stored authorization names this same owner, and a change of owner unchecks every consent
    /// box.
    /// </summary>
    private string? _verifiedOwner;
    private bool _activationDirty;
    private int _activationEditVersion;
    /// <summary>
    /// Index from (mailbox, connection, kind, key) to conversation ids. Kind 0 keys are thread
    /// keys, kind 1 keys are message Id values, and kind 2 keys are MessageId values.
    /// TrySelectExistingConversation uses it to find the saved conversation that a Mail message
    /// belongs to.
    /// </summary>
    private IReadOnlyDictionary<(Guid MailboxId, Guid ConnectionId, int Kind, string Key), Guid[]> _conversationLookup =
        new Dictionary<(Guid, Guid, int, string), Guid[]>();
    private IReadOnlyDictionary<Guid, ResponderConversation> _conversationsById =
        new Dictionary<Guid, ResponderConversation>();
    /// <summary>
    /// Completed when the running refresh loop ends, so overlapping RefreshAsync callers can await
    /// the same work rather than returning while it is still being applied.
    /// </summary>
    private TaskCompletionSource? _refreshCompletion;
    /// <summary>
    /// True when a Mail conversation arrived before any snapshot was applied, so its lookup could
    /// not have matched anything. The next applied refresh retries that lookup once.
    /// </summary>
    private bool _pendingDraftLookup;
    /// <summary>
    /// The renewal fields capture the conversation id plus the conversation and responder revisions
    /// when the renewal confirmation opens. If any of them differ later, the confirmation closes,
    /// so the user never confirms terms that are no longer current.
    /// </summary>
    private Guid? _renewalConversationId;
    private long _renewalConversationRevision;
    private long _renewalDefinitionRevision;
    /// <summary>
    /// When set, replaces the OpenFileDialog in AddDocuments_Click. Returning null or an empty
    /// array adds nothing.
    /// </summary>
    internal Func<string[]?>? SelectKnowledgeDocuments { get; set; }
    /// <summary>
    /// These events are raised for the host to handle; the panel itself does not dock, hide,
    /// authorize AI or open linked work.
    /// </summary>
    internal event Action? DockRequested;
    internal event Action? HideRequested;
    internal event Action? AuthorizeAiRequested;
    internal event Action<Guid>? LinkedWorkRequested;

    /// <summary>
    /// Subscribes to workspace changes and shows the responders tab. It then starts blank
    /// new-responder and new-profile forms so the editors never hold null, and sets the initial
    /// button states. Data arrives later, when Loaded (or a host) calls InitializeAsync.
    /// </summary>
    internal RespondersPanel(IResponderWorkspace workspace)
    {
        _workspace = workspace;
        InitializeComponent();
        _workspace.Changed += Workspace_Changed;
        Loaded += Panel_Loaded;
        ShowView("responders");
        BeginNewResponder();
        BeginNewProfile();
        UpdateConversationActions();
    }

    /// <summary>
    /// Loaded can fire more than once in WPF, for example after the panel moves to another window.
    /// The _initialized check stops a repeat of the initial load.
    /// </summary>
    private async void Panel_Loaded(object sender, RoutedEventArgs e)
    {
        if (_initialized || _disposed)
        {
            return;
        }

        await InitializeAsync();
    }

    /// <summary>
    /// Forces the first refresh, because an unforced pass would skip a snapshot whose revision
    /// equals the placeholder's 0. It then checks AI capability. It is internal so a host can
    /// initialize the panel before it is shown.
    /// </summary>
    internal async Task InitializeAsync()
    {
        if (_disposed)
        {
            return;
        }
        _initialized = true;
        await RefreshAsync(force: true);
        await RefreshCapabilityAsync();
    }

    /// <summary>
    /// Only the button caption and its automation name change here; the host does the actual
    /// docking when DockRequested fires.
    /// </summary>
    internal void SetDetached(bool detached)
    {
        DockButton.Content = detached ? "Attach" : "Detach";
        AutomationProperties.SetName(DockButton, detached
            ? "Attach AI Responders to Mail"
            : "Detach AI Responders into a separate window");
    }

    /// <summary>
    /// Disposes the previously hosted content when a different object replaces it, so hosted panels
    /// release their resources. Passing the current object again leaves it untouched. The Linked
    /// work button is visible only while nothing is hosted.
    /// </summary>
    internal void SetLinkedWorkContent(object? content)
    {
        if (!ReferenceEquals(LinkedWorkHost.Content, content)
            && LinkedWorkHost.Content is IDisposable disposable)
        {
            disposable.Dispose();
        }
        LinkedWorkHost.Content = content;
        LinkedWorkButton.Visibility = content is null ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Entry point from Mail. It first refuses to replace pending reply or context edits, then
    /// prefers opening a saved conversation that matches the message. Only when no match exists
    /// does it fill the conversation form for a brand-new activation.
    /// </summary>
    internal void SetConversationDraft(ResponderActivation activation, string mailboxLabel)
    {
        if (_conversation is not null && (_replyDirty || _contextDirty))
        {
            ShowView("conversations");
            SetStatus("Save your reply or context edits before opening another conversation. Your current edits are preserved.", error: true);
            return;
        }

        // True also covers the ambiguous case, where the lookup has already shown an error and
        // cleared the form; either way nothing more is done here.
        if (TrySelectExistingConversation(activation, mailboxLabel))
        {
            return;
        }

        CloseRenewal();
        SetLinkedWorkContent(null);
        _activation = activation;
        _requestedMode = activation.Mode;
        _mailboxLabel = mailboxLabel;
        _conversation = null;
        _reply = null;
        _contextDirty = _replyDirty = _activationDirty = false;
        // With no snapshot applied yet, the lookup above had an empty index, so the flag makes the
        // next applied refresh try again.
        _pendingDraftLookup = !_initialized || _snapshot.Revision == 0;
        _loading = true;
        try
        {
            ConversationSettings.IsExpanded = true;
            ConversationSettings.Header = "Choose responder and delivery";
            ConversationList.SelectedIndex = -1;
            ConversationSubject.Text = activation.Subject;
            ConversationMailbox.Text = mailboxLabel;
            Recipient.Text = activation.Recipient;
            Recipient.IsReadOnly = false;
            FormRequestConfirmation.IsChecked = false;
            // The form-request confirmation appears only when Mail supplied no recipient. In that
            // case the user must type the customer's address and confirm it before enabling.
            FormRequestConfirmation.Visibility = string.IsNullOrWhiteSpace(activation.Recipient)
                ? Visibility.Visible : Visibility.Collapsed;
            InitialReplyOptions.Visibility = Visibility.Visible;
            PrepareSelectedReply.IsChecked = activation.ReplyToLatest;
            ConversationMode.SelectedIndex = (int)activation.Mode;
            // Falls back to the first responder when the requested id is not in the current
            // snapshot.
            ConversationResponder.SelectedItem = _snapshot.Responders.FirstOrDefault(r => r.Id == activation.ResponderId)
                ?? _snapshot.Responders.FirstOrDefault();
            PrivateNotes.Text = activation.PrivateNotes;
            CaseAssessment.Text = "No AI assessment has been prepared yet.";
            // Pre-checked only when the message was already authorized by the owner that the last
            // capability check verified. A missing or different owner leaves consent unchecked, so
            // it must be given again.
            ConversationConsent.IsChecked = activation.MessageProcessingAuthorized && _verifiedOwner is not null
                && activation.MessageProcessingOwner == _verifiedOwner;
            ReplyPicker.ItemsSource = null;
            ReplyDraft.Clear();
            ReplyExplanation.Text = "";
            ReplyState.Text = "Confirm the responder, recipient and mode to begin.";
            ConversationHistory.Text = BuildHistory(activation.Messages);
            RelatedConversations.ItemsSource = _snapshot.Conversations;
        }
        finally
        {
            _loading = false;
        }

        ShowView("conversations");
        UpdateActivationSummary();
        UpdateConversationActions();
    }

    /// <summary>
    /// Queues at most one refresh at a time, at Background priority, so pending input and rendering
    /// run first. The flag is reset before the refresh starts, so a change arriving during it
    /// queues another pass.
    /// </summary>
    private void Workspace_Changed(object? sender, EventArgs e)
    {
        if (_disposed || _refreshQueued)
        {
            return;
        }
        _refreshQueued = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(async () =>
        {
            _refreshQueued = false;
            if (!_disposed)
            {
                await RefreshAsync(force: false);
            }
        }));
    }

    /// <summary>
    /// The row records pair each model with display text computed during refresh, so the UI thread
    /// does no profile lookups or date formatting while binding lists.
    /// </summary>
    private sealed record DefinitionRow(ResponderDefinition Model, string KnowledgeName, string ModeLabel)
    {
        public string Name => Model.Name;
    }
    private sealed record ReplyRow(ResponderReplyJob Model, string Label);
    private sealed record ActivityRow(ResponderActivity Model, string Detail)
    {
        public string Summary => Model.Summary;
    }
    private sealed record ConversationRow(ResponderConversation Model, string StateDisplay)
    {
        public string Subject => Model.Subject;
        public string Recipient => Model.Recipient;
    }

    /// <summary>
    /// Only one refresh loop runs at a time; a caller arriving mid-loop flags another pass and
    /// waits on the shared completion. Each pass builds everything on the thread pool, then applies
    /// it on the UI thread while preserving selections and dirty edits. A cancelled refresh ends
    /// silently, and any other failure is shown as status.
    /// </summary>
    internal async Task RefreshAsync(bool force = false)
    {
        if (_disposed)
        {
            return;
        }
        if (_refreshing)
        {
            _refreshAgain = true;
            _forceRefreshAgain |= force;
            if (_refreshCompletion is not null)
            {
                await _refreshCompletion.Task;
            }
            return;
        }
        _refreshing = true;
        // RunContinuationsAsynchronously makes awaiting callers resume separately rather than
        // inline inside the finally block that completes this source.
        TaskCompletionSource completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        _refreshCompletion = completion;
        try
        {
            do
            {
                _refreshAgain = false;
                // Force applies to the first pass, or to a later pass that a caller requested with
                // force. It is then reset, so an unforced rerun skips a snapshot whose revision
                // has not changed.
                bool forceThisRefresh = force || _forceRefreshAgain;
                _forceRefreshAgain = false;
                force = false;
                // All snapshot shaping runs on the thread pool with ConfigureAwait(false); only
                // finished arrays and dictionaries come back to the UI thread.
                var prepared = await Task.Run(async () =>
                {
                    var snapshot = await _workspace.SnapshotAsync(_lifetime.Token).ConfigureAwait(false);
                    // A responder whose KnowledgeProfileId matches no profile shows "Choose
                    // knowledge" in place of a profile name.
                    var definitions = snapshot.Responders
                        .Select(r => new DefinitionRow(
                            r,
                            snapshot.Profiles.FirstOrDefault(p => p.Id == r.KnowledgeProfileId)?.Name ?? "Choose knowledge",
                            ModeLabel(r.Mode)))
                        .ToArray();
                    var limits = snapshot.Responders.ToDictionary(r => r.Id, r => r.MaximumReplies);
                    var now = DateTimeOffset.UtcNow;
                    // Newest activation first. A single `now` is used for every label, so all rows
                    // in one pass agree on what counts as expired.
                    var conversations = snapshot.Conversations
                        .OrderByDescending(c => c.ActivatedAt)
                        .Select(c => new ConversationRow(c, ConversationLabel(c, limits.GetValueOrDefault(c.ResponderId), now)))
                        .ToArray();
                    // A HashSet per key removes duplicates when one conversation indexes the same
                    // key more than once, for example two messages sharing an id.
                    var lookup = new Dictionary<(Guid MailboxId, Guid ConnectionId, int Kind, string Key), HashSet<Guid>>();
                    foreach (var conversation in snapshot.Conversations)
                    {
                        void Index(int kind, string? key)
                        {
                            // Null or empty keys are not indexed, so messages that lack an id
                            // cannot link unrelated conversations through a shared empty key.
                            if (string.IsNullOrEmpty(key))
                            {
                                return;
                            }
                            var value = (conversation.MailboxId, conversation.ConnectionId, kind, key);
                            if (!lookup.TryGetValue(value, out var ids))
                            {
                                lookup[value] = ids = new HashSet<Guid>();
                            }
                            ids.Add(conversation.Id);
                        }
                        Index(0, conversation.ThreadKey);
                        foreach (var message in conversation.Messages)
                        {
                            Index(1, message.Id);
                            Index(2, message.MessageId);
                        }
                    }
                    // The global activity list keeps only the 80 newest entries.
                    var activity = snapshot.Activity.OrderByDescending(a => a.At).Take(80)
                        .Select(a => new ActivityRow(a, $"{a.At.ToLocalTime():g} · {a.Outcome}")).ToArray();
                    var replies = snapshot.Jobs.Where(j => j.State != ResponderJobState.Skipped)
                        .GroupBy(j => j.ConversationId)
                        .ToDictionary(g => g.Key, g => g.OrderByDescending(j => j.CreatedAt).Take(100)
                            .Select(j => new ReplyRow(j, $"{j.CreatedAt.ToLocalTime():g} · {JobLabel(j.State)}"))
                            .ToArray());
                    var conversationActivity = snapshot.Activity.Where(a => a.ConversationId is not null)
                        .GroupBy(a => a.ConversationId!.Value)
                        .ToDictionary(g => g.Key, g => g.OrderByDescending(a => a.At).Take(50)
                            .Select(a => new ActivityRow(a, $"{a.At.ToLocalTime():g} · {a.Outcome}"))
                            .ToArray());
                    // The hash sets become arrays so the index handed to the UI thread is
                    // read-only data.
                    return (snapshot, definitions, conversations, activity, replies, conversationActivity, limits,
                        Lookup: lookup.ToDictionary(p => p.Key, p => p.Value.ToArray()),
                        ById: snapshot.Conversations.ToDictionary(c => c.Id));
                }, _lifetime.Token);
                // A pass is applied only when forced or when the revision differs from the one
                // shown. `continue` jumps to the loop condition, so a skipped pass still reruns if
                // another request arrived meanwhile.
                if (_disposed || !(forceThisRefresh || prepared.snapshot.Revision != _snapshot.Revision))
                {
                    continue;
                }
                _snapshot = prepared.snapshot;
                _replyRows = prepared.replies;
                _activityRows = prepared.conversationActivity;
                _replyLimits = prepared.limits;
                _conversationLookup = prepared.Lookup;
                _conversationsById = prepared.ById;
                // Selections are captured by id because the new snapshot holds new objects. Each
                // list is then reselected by matching id against the fresh rows.
                var selectedDefinition = _definition?.Id;
                var selectedProfile = _profile?.Id;
                var selectedConversation = _conversation?.Id;
                var definitionKnowledge = (DefinitionKnowledge.SelectedItem as KnowledgeProfile)?.Id;
                var activationDefinition = (ConversationResponder.SelectedItem as ResponderDefinition)?.Id;
                _loading = true;
                try
                {
                    ResponderList.ItemsSource = prepared.definitions;
                    ResponderList.SelectedItem = prepared.definitions.FirstOrDefault(r => r.Model.Id == selectedDefinition);
                    ProfileList.ItemsSource = _snapshot.Profiles;
                    ProfileList.SelectedItem = _snapshot.Profiles.FirstOrDefault(p => p.Id == selectedProfile);
                    DefinitionKnowledge.ItemsSource = _snapshot.Profiles;
                    DefinitionKnowledge.SelectedItem = _snapshot.Profiles.FirstOrDefault(p => p.Id == definitionKnowledge)
                        ?? _snapshot.Profiles.FirstOrDefault();
                    // Only enabled responders are offered for activation. The previous choice
                    // stays selected only if it is still enabled; otherwise the first enabled
                    // responder is chosen.
                    ConversationResponder.ItemsSource = _snapshot.Responders.Where(r => r.Enabled).ToArray();
                    ConversationResponder.SelectedItem = _snapshot.Responders.FirstOrDefault(r => r.Id == activationDefinition && r.Enabled)
                        ?? _snapshot.Responders.FirstOrDefault(r => r.Enabled);
                    ConversationList.ItemsSource = prepared.conversations;
                    ConversationList.SelectedItem = prepared.conversations.FirstOrDefault(c => c.Model.Id == selectedConversation);
                    NoResponders.Visibility = _snapshot.Responders.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
                    NoProfiles.Visibility = _snapshot.Profiles.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
                    NoConversations.Visibility = _snapshot.Conversations.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
                    // With a conversation selected, the activity list narrows to that
                    // conversation's entries from the newest 80.
                    ActivityList.ItemsSource = prepared.activity
                        .Where(a => selectedConversation is null || a.Model.ConversationId == selectedConversation)
                        .ToArray();
                    // A dirty form keeps the user's text. Otherwise the saved version is reloaded
                    // so changes made elsewhere appear.
                    var selectedDefinitionValue = _definitionDirty ? null : _snapshot.Responders.FirstOrDefault(r => r.Id == selectedDefinition);
                    if (selectedDefinitionValue is not null)
                    {
                        LoadDefinition(selectedDefinitionValue);
                    }
                    var selectedProfileValue = _profileDirty ? null : _snapshot.Profiles.FirstOrDefault(p => p.Id == selectedProfile);
                    if (selectedProfileValue is not null)
                    {
                        LoadProfile(selectedProfileValue);
                    }
                    // When the selected conversation has disappeared from the snapshot, the form
                    // is cleared unless a Mail activation is in progress, because that unsaved
                    // draft must survive refreshes.
                    var persisted = _snapshot.Conversations.FirstOrDefault(c => c.Id == selectedConversation);
                    if (persisted is not null)
                    {
                        LoadConversation(persisted, preserveEdits: true);
                    }
                    else if (_activation is null)
                    {
                        ClearConversation();
                    }
                }
                finally
                {
                    _loading = false;
                }
                // Runs after _loading is released so the lookup can load its conversation, set
                // flags and change the view normally.
                if (_pendingDraftLookup && _activation is { } activation && _conversation is null)
                {
                    _pendingDraftLookup = false;
                    TrySelectExistingConversation(activation, _mailboxLabel);
                }
                UpdateActivationSummary();
                UpdateConversationActions();
            }
            while (!_disposed && _refreshAgain);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // After disposal, errors are swallowed because the controls may no longer be shown.
            if (!_disposed)
            {
                Report(ex, "The responder workspace could not refresh. Your current edits are preserved.");
            }
        }
        finally
        {
            // The completion is cleared only if it still belongs to this loop. It is then
            // signalled even after an error or cancellation, so waiting callers never hang.
            _refreshing = false;
            if (ReferenceEquals(_refreshCompletion, completion))
            {
                _refreshCompletion = null;
            }
            completion.TrySetResult();
        }
    }

    internal Task RefreshAuthorizationAsync() => RefreshCapabilityAsync();

    /// <summary>
    /// Shows availability text and the Authorize button according to the workspace's capability
    /// result. A change in verified owner invalidates every consent checkbox.
    /// </summary>
    internal async Task RefreshCapabilityAsync()
    {
        if (_disposed)
        {
            return;
        }
        // Later calls supersede earlier ones; only the result matching the latest version number
        // is shown.
        var version = ++_capabilityVersion;
        AiAvailability.Text = "Checking AI availability…";
        try
        {
            var capability = await Task.Run(() => _workspace.CapabilityAsync(_lifetime.Token), _lifetime.Token);
            if (_disposed || version != _capabilityVersion)
            {
                return;
            }
            AiAvailability.Text = capability.Message;
            AuthorizeAiButton.Visibility = capability.Available ? Visibility.Collapsed : Visibility.Visible;
            // Consent given under one owner must not carry over to another. The boxes are cleared
            // under _loading so the clearing is not treated as a user edit.
            if (_verifiedOwner != capability.VerifiedOwnerSubject)
            {
                _verifiedOwner = capability.VerifiedOwnerSubject;
                // The previous _loading value is restored rather than set to false, because this
                // can run while another method is filling controls.
                bool loading = _loading;
                _loading = true;
                try
                {
                    ConversationConsent.IsChecked = false;
                    TestConsent.IsChecked = false;
                    RenewalConsent.IsChecked = false;
                }
                finally
                {
                    _loading = loading;
                }
                // Marking activation dirty makes LoadConversation (with preserveEdits) keep the
                // cleared consent box instead of restoring the stored authorization.
                _activationDirty = true;
                _activationEditVersion++;
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            // Any failure other than cancellation offers authorization again, while the
            // saved-response setup stays usable.
            if (!_disposed && version == _capabilityVersion)
            {
                AiAvailability.Text = "AI access could not be checked. Saved-response setup remains available.";
                AuthorizeAiButton.Visibility = Visibility.Visible;
            }
        }
    }

    /// <summary>
    /// Runs one workspace command on the thread pool, disabling its button while it runs. Returns
    /// true only if the command and the forced refresh after it completed without cancellation or
    /// error, and the panel is still alive. Inner callbacks that touch fields must marshal through
    /// Dispatcher.InvokeAsync, because the action does not run on the UI thread.
    /// </summary>
    private async Task<bool> PerformAsync(string working, Func<CancellationToken, Task> action, string completed, Button? button = null)
    {
        // A button already in _busyButtons means the same command is still running, so a second
        // click does nothing and returns false.
        if (_disposed || button is not null && _busyButtons.Contains(button))
        {
            return false;
        }
        var version = ++_actionVersion;
        SetStatus(working);
        if (button is not null)
        {
            _busyButtons.Add(button);
            button.IsEnabled = false;
        }
        try
        {
            await Task.Run(() => action(_lifetime.Token), _lifetime.Token);
            if (_disposed)
            {
                return false;
            }
            // The forced refresh runs before the completion message, so the lists already show the
            // outcome when the status says it finished.
            await RefreshAsync(force: true);
            if (version == _actionVersion)
            {
                SetStatus(completed);
            }
            return true;
        }
        catch (OperationCanceledException)
        {
            if (!_disposed && version == _actionVersion)
            {
                SetStatus("Operation stopped. Existing saved work is preserved.");
            }
        }
        catch (Exception ex)
        {
            if (!_disposed && version == _actionVersion)
            {
                Report(ex, "The operation could not finish. Review the current state before retrying.");
            }
        }
        finally
        {
            // Cleanup runs on every path, so a failed or cancelled command never leaves its button
            // permanently disabled.
            if (button is not null)
            {
                _busyButtons.Remove(button);
            }
            if (!_disposed)
            {
                if (button is not null)
                {
                    button.IsEnabled = true;
                }
                UpdateConversationActions();
            }
        }
        // Reached only after a caught cancellation or error; callers such as TestQuestion_Click
        // and HoldReplyForEditingAsync rely on false meaning no success.
        return false;
    }

    /// <summary>
    /// Error styling swaps both brushes through resource references, so the status frame follows
    /// theme changes.
    /// </summary>
    private void SetStatus(string message, bool error = false)
    {
        WorkspaceStatus.Text = message;
        StatusFrame.SetResourceReference(Border.BackgroundProperty, error ? "AccentSoftBrush" : "Mail.DialogSurfaceBrush");
        StatusFrame.SetResourceReference(Border.BorderBrushProperty, error ? "DangerBrush" : "Mail.DialogSurfaceBrush");
    }
    /// <summary>
    /// Only ResponderException and ArgumentException messages are shown to the user. Any other
    /// exception gets the caller's fallback text, so its message never reaches the panel.
    /// </summary>
    private void Report(Exception error, string fallback)
    {
        SetStatus(error is ResponderException or ArgumentException ? error.Message : fallback, error: true);
    }

    /// <summary>
    /// The target view name comes from the clicked button's Tag.
    /// </summary>
    private void View_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string view })
        {
            ShowView(view);
        }
    }

    /// <summary>
    /// Shows exactly the view whose name matches and highlights its tab. An unknown name hides all
    /// three views and highlights no tab.
    /// </summary>
    internal void ShowView(string view)
    {
        ResponderView.Visibility = view == "responders" ? Visibility.Visible : Visibility.Collapsed;
        KnowledgeView.Visibility = view == "knowledge" ? Visibility.Visible : Visibility.Collapsed;
        ConversationView.Visibility = view == "conversations" ? Visibility.Visible : Visibility.Collapsed;
        foreach (var (button, id) in new[] { (RespondersTab, "responders"), (KnowledgeTab, "knowledge"), (ConversationsTab, "conversations") })
        {
            button.SetResourceReference(Button.BackgroundProperty, view == id ? "AccentSoftBrush" : "SurfaceBrush");
            button.SetResourceReference(Button.BorderBrushProperty, view == id ? "AccentBrush" : "BorderBrush");
        }
    }

    /// <summary>
    /// The null check lets this handler run before the XAML has connected the editor. Mode index 0
    /// is the saved-response entry, which shows the approved-response editor in place of the
    /// instructions.
    /// </summary>
    private void Definition_Changed(object sender, RoutedEventArgs e)
    {
        if (_loading || SavedResponseEditor is null)
        {
            return;
        }
        _definitionDirty = true;
        _definitionEditVersion++;
        if (sender is TextBox textBox)
        {
            textBox.SetResourceReference(Control.BorderBrushProperty, "BorderStrongBrush");
        }
        SavedResponseEditor.Visibility = DefinitionMode.SelectedIndex == 0 ? Visibility.Visible : Visibility.Collapsed;
        InstructionsLabel.Visibility = Instructions.Visibility =
            DefinitionMode.SelectedIndex == 0 ? Visibility.Collapsed : Visibility.Visible;
        UpdateKnowledgeReadiness();
    }

    /// <summary>
    /// A profile edit only sets the dirty state and edit counter; validation happens at save time.
    /// </summary>
    private void Profile_Changed(object sender, RoutedEventArgs e)
    {
        if (_loading)
        {
            return;
        }
        _profileDirty = true;
        _profileEditVersion++;
        if (sender is TextBox textBox)
        {
            textBox.SetResourceReference(Control.BorderBrushProperty, "BorderStrongBrush");
        }
    }
    /// <summary>
    /// Context edits cover private notes and related conversations, saved through SaveContext_Click
    /// or with Enable.
    /// </summary>
    private void Context_Changed(object sender, RoutedEventArgs e)
    {
        if (_loading)
        {
            return;
        }
        _contextDirty = true;
        _contextEditVersion++;
    }
    /// <summary>
    /// Re-evaluates the actions at once so Save becomes available on the first keystroke.
    /// </summary>
    private void Reply_Changed(object sender, RoutedEventArgs e)
    {
        if (_loading)
        {
            return;
        }
        _replyDirty = true;
        _replyEditVersion++;
        UpdateConversationActions();
    }

    /// <summary>
    /// Creates a definition with a new id and loads it under _loading, so the blank form starts
    /// clean and the responder list shows no selection.
    /// </summary>
    private void BeginNewResponder()
    {
        _loading = true;
        try
        {
            _definition = new ResponderDefinition(Guid.NewGuid(), 0, "", Guid.Empty, "", ResponderMode.PrepareDrafts,
                "", true, 5, 7, 0, 30, 100);
            ResponderList.SelectedIndex = -1;
            LoadDefinition(_definition);
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>
    /// Same as BeginNewResponder for knowledge profiles; LoadProfile decides from the profile's
    /// Revision whether documents may be added yet.
    /// </summary>
    private void BeginNewProfile()
    {
        _loading = true;
        try
        {
            _profile = new KnowledgeProfile(Guid.NewGuid(), 0, "", "", []);
            ProfileList.SelectedIndex = -1;
            LoadProfile(_profile);
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>
    /// Starting a new responder would silently drop unsaved edits, so it is refused while the form
    /// is dirty.
    /// </summary>
    private void NewResponder_Click(object sender, RoutedEventArgs e)
    {
        if (_definitionDirty)
        {
            SetStatus("Save or discard this responder’s changes before creating another.", error: true);
            return;
        }
        BeginNewResponder();
    }

    private void NewProfile_Click(object sender, RoutedEventArgs e)
    {
        if (_profileDirty)
        {
            SetStatus("Save or discard this profile’s changes before creating another.", error: true);
            return;
        }
        BeginNewProfile();
    }

    /// <summary>
    /// Fills the editor and clears the dirty flag. Callers wrap it in _loading so the field updates
    /// do not set the flag again. Numbers are written with the invariant culture, which is also
    /// what Number parses.
    /// </summary>
    private void LoadDefinition(ResponderDefinition definition)
    {
        _definition = definition;
        ResponderName.Text = definition.Name;
        Instructions.Text = definition.Instructions;
        // Falls back to the first profile when the definition's profile is missing, so the
        // knowledge box is never left empty while profiles exist.
        DefinitionKnowledge.SelectedItem = _snapshot.Profiles.FirstOrDefault(p => p.Id == definition.KnowledgeProfileId)
            ?? _snapshot.Profiles.FirstOrDefault();
        DefinitionMode.SelectedIndex = (int)definition.Mode;
        SavedResponse.Text = definition.SavedResponse;
        MaximumReplies.Text = definition.MaximumReplies.ToString(CultureInfo.InvariantCulture);
        ExpiryDays.Text = definition.ExpiryDays.ToString(CultureInfo.InvariantCulture);
        CooldownMinutes.Text = definition.CooldownMinutes.ToString(CultureInfo.InvariantCulture);
        DelaySeconds.Text = definition.DelaySeconds.ToString(CultureInfo.InvariantCulture);
        DailyLimit.Text = definition.DailyLimit.ToString(CultureInfo.InvariantCulture);
        DefinitionEnabled.IsChecked = definition.Enabled;
        SavedResponseEditor.Visibility = definition.Mode == ResponderMode.SavedResponse ? Visibility.Visible : Visibility.Collapsed;
        _definitionDirty = false;
        InstructionsLabel.Visibility = Instructions.Visibility =
            definition.Mode == ResponderMode.SavedResponse ? Visibility.Collapsed : Visibility.Visible;
        UpdateKnowledgeReadiness();
    }

    /// <summary>
    /// Explains the knowledge requirement for the chosen mode. Example: a profile with 3 documents
    /// shows its Readiness text followed by "· 3 documents"; with exactly 1 it says "document".
    /// </summary>
    private void UpdateKnowledgeReadiness()
    {
        if (KnowledgeReadiness is null)
        {
            return;
        }
        KnowledgeReadiness.Text = DefinitionMode.SelectedIndex == 0
            ? "Knowledge is optional. Your approved response is sent exactly as written."
            : (DefinitionKnowledge.SelectedItem is KnowledgeProfile profile
                ? $"{profile.Readiness} · {profile.Documents.Length} {(profile.Documents.Length == 1 ? "document" : "documents")}"
                : "Choose the facts this responder may use.");
    }

    /// <summary>
    /// Add documents is enabled only for a profile with a positive Revision. Document removal stays
    /// disabled until a document is selected.
    /// </summary>
    private void LoadProfile(KnowledgeProfile profile)
    {
        _profile = profile;
        ProfileName.Text = profile.Name;
        Facts.Text = profile.Facts;
        DocumentList.ItemsSource = profile.Documents;
        AddDocumentsButton.IsEnabled = profile.Revision > 0;
        RemoveDocumentButton.IsEnabled = false;
        _profileDirty = false;
    }

    /// <summary>
    /// When the responder form has unsaved edits and the user picks another responder, the list
    /// selection is put back under _loading and an error is shown.
    /// </summary>
    private void Responder_Selected(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || ResponderList.SelectedItem is not DefinitionRow selectedRow)
        {
            return;
        }
        if (_definitionDirty && selectedRow.Model.Id != _definition?.Id)
        {
            _loading = true;
            ResponderList.SelectedItem = ResponderList.Items.Cast<DefinitionRow>().FirstOrDefault(r => r.Model.Id == _definition?.Id);
            _loading = false;
            SetStatus("Save or discard your responder changes first.", error: true);
            return;
        }
        _loading = true;
        try { LoadDefinition(selectedRow.Model); }
        finally { _loading = false; }
    }

    /// <summary>
    /// Same guard as Responder_Selected. Loading a profile also resets the test answer, so an
    /// answer from another profile is not left on screen.
    /// </summary>
    private void Profile_Selected(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || ProfileList.SelectedItem is not KnowledgeProfile profile)
        {
            return;
        }
        if (_profileDirty && profile.Id != _profile?.Id)
        {
            _loading = true;
            ProfileList.SelectedItem = _snapshot.Profiles.FirstOrDefault(p => p.Id == _profile?.Id);
            _loading = false;
            SetStatus("Save or discard your knowledge edits first.", error: true);
            return;
        }
        _loading = true;
        try
        {
            LoadProfile(profile);
            TestAnswer.Text = "Test this profile with a question to inspect an answer and its sources.";
        }
        finally { _loading = false; }
    }

    /// <summary>
    /// Returns the trimmed text. When the text is empty or whitespace, it marks the box red,
    /// focuses it and throws an ArgumentException whose message Report shows as is.
    /// </summary>
    private static string Required(TextBox input, string name)
    {
        if (!string.IsNullOrWhiteSpace(input.Text))
        {
            return input.Text.Trim();
        }
        input.SetResourceReference(Control.BorderBrushProperty, "DangerBrush");
        input.Focus();
        throw new ArgumentException(name + " is required.");
    }

    /// <summary>
    /// Accepts only plain digits within the range: NumberStyles.None rejects "-1", " 5" and
    /// "1,000". When the value is rejected, every enclosing Expander is opened and the box is
    /// scrolled into view and focused. The walk uses the visual tree for visuals and the logical
    /// tree otherwise.
    /// </summary>
    private static int Number(TextBox input, string name, int minimum, int maximum)
    {
        if (int.TryParse(input.Text, NumberStyles.None, CultureInfo.InvariantCulture, out var value)
            && value >= minimum && value <= maximum)
        {
            return value;
        }
        input.SetResourceReference(Control.BorderBrushProperty, "DangerBrush");
        for (DependencyObject? parent = input; parent is not null;
            parent = parent is Visual ? VisualTreeHelper.GetParent(parent) : LogicalTreeHelper.GetParent(parent))
        {
            if (parent is Expander expander)
            {
                expander.IsExpanded = true;
            }
        }
        input.BringIntoView();
        input.Focus();
        throw new ArgumentException($"{name} must be a whole number from {minimum} to {maximum}.");
    }

    /// <summary>
    /// Validates the whole form before calling the workspace. Object initializer members evaluate
    /// in order, so the first invalid field throws, gets focus and stops the save. The catch here
    /// handles only validation errors; PerformAsync reports its own failures.
    /// </summary>
    private async void SaveResponder_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var definition = _definition ?? throw new ArgumentException("Choose or create a responder.");
            // No selection (-1) maps to index 0, the saved-response mode.
            var mode = (ResponderMode)Math.Max(0, DefinitionMode.SelectedIndex);
            var source = DefinitionKnowledge.SelectedItem as KnowledgeProfile;
            if (mode != ResponderMode.SavedResponse && source is null)
            {
                throw new ArgumentException("Create and choose a knowledge profile first.");
            }
            // Captured before the save starts; edits made while the save runs keep the form dirty.
            var editVersion = _definitionEditVersion;
            var value = definition with
            {
                Name = Required(ResponderName, "Responder name"),
                KnowledgeProfileId = source?.Id ?? Guid.Empty,
                Instructions = Instructions.Text.Trim(),
                Mode = mode,
                SavedResponse = mode == ResponderMode.SavedResponse ? Required(SavedResponse, "Approved response") : SavedResponse.Text,
                Enabled = DefinitionEnabled.IsChecked == true,
                MaximumReplies = Number(MaximumReplies, "Reply limit", 1, 100),
                ExpiryDays = Number(ExpiryDays, "Expiry", 1, 90),
                CooldownMinutes = Number(CooldownMinutes, "Cooldown", 0, 10080),
                DelaySeconds = Number(DelaySeconds, "Delay", 0, 86400),
                DailyLimit = Number(DailyLimit, "Daily limit", 1, 1000)
            };
            await PerformAsync("Saving responder…", async token =>
            {
                var saved = await _workspace.SaveResponderAsync(value, token).ConfigureAwait(false);
                // The result is applied on the UI thread, and only if the user is still on the
                // same responder. Otherwise the save still happened, but the editor keeps its
                // current item.
                await Dispatcher.InvokeAsync(() =>
                {
                    if (_definition?.Id == definition.Id)
                    {
                        _definition = saved;
                        if (editVersion == _definitionEditVersion)
                        {
                            _definitionDirty = false;
                        }
                    }
                });
            }, "Responder saved. Choose a conversation to enable it.", SaveResponderButton);
        }
        catch (Exception ex)
        {
            Report(ex, "Responder could not be saved.");
        }
    }

    /// <summary>
    /// Only the name is validated. A null _profile is replaced by a fresh profile, and the save
    /// button comes from the event sender.
    /// </summary>
    private async void SaveProfile_Click(object sender, RoutedEventArgs e)
    {
        string name;
        try { name = Required(ProfileName, "Profile name"); }
        catch (ArgumentException ex) { Report(ex, "Profile name is required."); return; }
        var editVersion = _profileEditVersion;
        var value = (_profile ?? new KnowledgeProfile(Guid.NewGuid(), 0, "", "", [])) with
        {
            Name = name,
            Facts = Facts.Text
        };
        await PerformAsync("Saving knowledge profile…", async token =>
        {
            var saved = await _workspace.SaveProfileAsync(value, token).ConfigureAwait(false);
            await Dispatcher.InvokeAsync(() =>
            {
                // Compared with value.Id, which for a null _profile is a new id, so that case
                // never adopts the saved result here.
                if (_profile?.Id == value.Id)
                {
                    _profile = saved;
                    if (editVersion == _profileEditVersion)
                    {
                        _profileDirty = false;
                    }
                }
            });
        }, "Knowledge profile saved.", sender as Button);
    }

    private void DiscardResponder_Click(object sender, RoutedEventArgs e)
    {
        _loading = true;
        try { LoadDefinition(_snapshot.Responders.FirstOrDefault(r => r.Id == _definition?.Id)
            ?? new ResponderDefinition(Guid.NewGuid(), 0, "", Guid.Empty, "", ResponderMode.PrepareDrafts, "",
                true, 5, 7, 0, 30, 100)); }
        finally { _loading = false; }
        SetStatus("Responder edits discarded.");
    }

    private void DiscardProfile_Click(object sender, RoutedEventArgs e)
    {
        _loading = true;
        try { LoadProfile(_snapshot.Profiles.FirstOrDefault(p => p.Id == _profile?.Id)
            ?? new KnowledgeProfile(Guid.NewGuid(), 0, "", "", [])); }
        finally { _loading = false; }
        SetStatus("Knowledge edits discarded.");
    }

    /// <summary>
    /// Documents attach to a stored profile, so the profile must have a positive Revision and no
    /// unsaved edits before files are picked.
    /// </summary>
    private async void AddDocuments_Click(object sender, RoutedEventArgs e)
    {
        var profile = _profile;
        if (profile is not { Revision: > 0 } || _profileDirty)
        {
            SetStatus("Save the profile before adding documents.", error: true);
            return;
        }
        string[]? paths;
        if (SelectKnowledgeDocuments is { } select)
        {
            paths = select();
        }
        else
        {
            var dialog = new OpenFileDialog
            {
                Title = "Add approved knowledge",
                Filter = "Supported documents|*.txt;*.md;*.markdown;*.html;*.htm;*.docx|All files|*.*",
                Multiselect = true,
                CheckFileExists = true
            };
            // The dialog is owned by the panel's window; a cancelled dialog yields null, which
            // ends the method below.
            paths = dialog.ShowDialog(Window.GetWindow(this)) == true ? dialog.FileNames : null;
        }
        if (paths is null || paths.Length == 0)
        {
            return;
        }
        await AddKnowledgeDocumentsAsync(profile.Id, paths);
    }

    /// <summary>
    /// Adds files one at a time in the given order, checking for cancellation between them. A
    /// failure stops the remaining files, and files added before it are not undone here. Example
    /// progress text: "Preparing 3 documents…".
    /// </summary>
    internal async Task AddKnowledgeDocumentsAsync(Guid profileId, string[] paths)
    {
        DocumentProgress.Text = $"Preparing {paths.Length} document{(paths.Length == 1 ? "" : "s")}…";
        DocumentProgress.Visibility = Visibility.Visible;
        try
        {
            await PerformAsync("Preparing knowledge documents…", async token =>
            {
                foreach (var path in paths)
                {
                    token.ThrowIfCancellationRequested();
                    await _workspace.AddDocumentAsync(profileId, path, token).ConfigureAwait(false);
                }
            }, "Documents processed. Review their readiness before using this profile.", AddDocumentsButton);
        }
        finally
        {
            // The progress line is hidden on every path, including errors reported through
            // PerformAsync.
            if (!_disposed)
            {
                DocumentProgress.Visibility = Visibility.Collapsed;
            }
        }
    }

    private void Document_Selected(object sender, SelectionChangedEventArgs e)
    {
        RemoveDocumentButton.IsEnabled = DocumentList.SelectedItem is KnowledgeDocument;
    }

    /// <summary>
    /// Removal needs a saved profile and a selected document; the document's id is captured before
    /// the background call starts.
    /// </summary>
    private async void RemoveDocument_Click(object sender, RoutedEventArgs e)
    {
        if (_profile is not { Revision: > 0 } profile || DocumentList.SelectedItem is not KnowledgeDocument document)
        {
            return;
        }
        await PerformAsync("Removing document from this profile…", async token =>
            await _workspace.RemoveDocumentAsync(profile.Id, document.Id, token).ConfigureAwait(false),
            "Document removed from the profile. Your original file is kept.", RemoveDocumentButton);
    }

    /// <summary>
    /// Tests only a saved profile without unsaved edits, so the answer reflects what is stored. The
    /// question and consent are read on the UI thread before the background call.
    /// </summary>
    private async void TestQuestion_Click(object sender, RoutedEventArgs e)
    {
        if (_profile is not { Revision: > 0 } profile || _profileDirty)
        {
            SetStatus("Save and select a knowledge profile before testing it.", error: true);
            return;
        }
        var question = TestQuestion.Text.Trim();
        var consent = TestConsent.IsChecked == true;
        if (question.Length == 0)
        {
            TestQuestion.Focus();
            SetStatus("Enter a sample question.", error: true);
            return;
        }
        TestAnswer.Text = "Preparing an answer from this profile…";
        if (!await PerformAsync("Testing knowledge…", async token =>
        {
            var answer = await _workspace.TestQuestionAsync(profile.Id, question, consent, token).ConfigureAwait(false);
            await Dispatcher.InvokeAsync(() =>
            {
                // The answer is shown only if the same profile is still selected and the question
                // text is unchanged. A stale answer never replaces a newer question's display.
                if (!_disposed && _profile?.Id == profile.Id && TestQuestion.Text.Trim() == question)
                {
                    TestAnswer.Text = answer.Draft + "\n\n" + answer.Explanation +
                        (answer.Sources.Length == 0 ? "" : "\n\nSources: " + SourceLabels(answer.Sources, profile));
                }
            });
        }, "Knowledge test finished. Review the answer and its sources.", TestQuestionButton) && !_disposed
            && _profile?.Id == profile.Id && TestQuestion.Text.Trim() == question)
        {
            TestAnswer.Text = "No answer was generated. " + WorkspaceStatus.Text;
        }
    }

    /// <summary>
    /// Switching conversations while reply or context edits are pending is refused, and the list
    /// selection is put back under _loading.
    /// </summary>
    private void Conversation_Selected(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || ConversationList.SelectedItem is not ConversationRow { Model: var conversation })
        {
            return;
        }
        if ((_contextDirty || _replyDirty) && conversation.Id != _conversation?.Id)
        {
            _loading = true;
            ConversationList.SelectedItem = ConversationList.Items.Cast<ConversationRow>()
                .FirstOrDefault(c => c.Model.Id == _conversation?.Id);
            _loading = false;
            SetStatus("Save your reply or context edits before switching conversations.", error: true);
            return;
        }
        _loading = true;
        try { LoadConversation(conversation, preserveEdits: false); }
        finally { _loading = false; }
        UpdateActivationSummary();
        UpdateConversationActions();
    }

    /// <summary>
    /// Loads a saved conversation into the form. With preserveEdits, any form the user has dirtied
    /// (activation settings, context or reply) keeps its text while the rest refreshes from the
    /// saved data. An open renewal confirmation closes if the conversation or its responder
    /// revision no longer matches what it was opened for.
    /// </summary>
    private void LoadConversation(ResponderConversation conversation, bool preserveEdits)
    {
        if (_renewalConversationId is { } renewalId && (renewalId != conversation.Id
            || _renewalConversationRevision != conversation.Revision
            || _snapshot.Responders.FirstOrDefault(r => r.Id == conversation.ResponderId)?.Revision
                != _renewalDefinitionRevision))
        {
            CloseRenewal();
        }
        // The settings expander collapses on a real switch or a full load, but stays as the user
        // left it during a refresh of the same conversation.
        if (_conversation?.Id != conversation.Id || !preserveEdits)
        {
            ConversationSettings.IsExpanded = false;
        }
        ConversationSettings.Header = "Change responder or delivery settings";
        // Hosted linked work belongs to one conversation, so it is removed when a different one
        // loads.
        if (_conversation?.Id != conversation.Id)
        {
            SetLinkedWorkContent(null);
        }
        _conversation = conversation;
        _requestedMode = conversation.Mode;
        // The activation is rebuilt from the saved conversation, so Enable and Save context
        // re-submit its current recipient, responder, mode, messages and notes.
        _activation = new ResponderActivation(
            conversation.MailboxId,
            conversation.ConnectionId,
            conversation.ThreadKey,
            conversation.Subject,
            conversation.Recipient,
            conversation.ResponderId,
            conversation.Mode,
            conversation.Messages,
            conversation.MessageProcessingAuthorized,
            false,
            conversation.PrivateNotes,
            null,
            false,
            false);
        ConversationSubject.Text = conversation.Subject;
        // Example second line: "Active · 1 reply this period · Expires" followed by the local
        // short date and time. The first part is the label from ConversationLabel.
        ConversationMailbox.Text = conversation.Recipient + "\n" +
            ConversationLabel(conversation, _replyLimits.GetValueOrDefault(conversation.ResponderId), DateTimeOffset.UtcNow) +
            " · " + conversation.AcceptedReplies + (conversation.AcceptedReplies == 1 ? " reply" : " replies") +
            " this period · Expires " + conversation.ExpiresAt.ToLocalTime().ToString("g");
        // Stored activation settings, including consent checked only for the currently verified
        // owner, are reloaded unless the user has changed them.
        if (!preserveEdits || !_activationDirty)
        {
            ConversationResponder.SelectedItem = _snapshot.Responders.FirstOrDefault(r => r.Id == conversation.ResponderId);
            Recipient.Text = conversation.Recipient;
            ConversationMode.SelectedIndex = (int)conversation.Mode;
            ConversationConsent.IsChecked = conversation.MessageProcessingAuthorized && _verifiedOwner is not null
                && conversation.MessageProcessingOwner == _verifiedOwner;
            _activationDirty = false;
        }
        // A saved conversation's recipient is fixed, and the new-conversation options (form
        // confirmation, reply to the selected message) do not apply to it.
        Recipient.IsReadOnly = true;
        FormRequestConfirmation.Visibility = Visibility.Collapsed;
        FormRequestConfirmation.IsChecked = false;
        InitialReplyOptions.Visibility = Visibility.Collapsed;
        PrepareSelectedReply.IsChecked = false;
        if (!preserveEdits || !_contextDirty)
        {
            PrivateNotes.Text = conversation.PrivateNotes;
            // The conversation itself is excluded from the related list, then its saved links are
            // reselected by id.
            RelatedConversations.ItemsSource = _snapshot.Conversations.Where(c => c.Id != conversation.Id).ToArray();
            RelatedConversations.SelectedItems.Clear();
            foreach (var linked in RelatedConversations.Items.Cast<ResponderConversation>()
                         .Where(c => conversation.RelatedConversationIds.Contains(c.Id)))
            {
                RelatedConversations.SelectedItems.Add(linked);
            }
            _contextDirty = false;
        }
        ConversationHistory.Text = BuildHistory(conversation.Messages);
        CaseAssessment.Text = string.IsNullOrWhiteSpace(conversation.LastAssessment)
            ? "No AI assessment has been prepared yet."
            : conversation.LastAssessment;
        var replies = _replyRows.GetValueOrDefault(conversation.Id) ?? [];
        // Keeps the currently shown reply if it still exists; otherwise shows the newest.
        var selectedReply = replies.FirstOrDefault(r => r.Model.Id == _reply?.Id) ?? replies.FirstOrDefault();
        ReplyPicker.ItemsSource = replies;
        ReplyPicker.SelectedItem = selectedReply;
        // The picker appears only when there is more than one reply to choose from.
        ReplyPicker.Visibility = replies.Length > 1 ? Visibility.Visible : Visibility.Collapsed;
        if (!preserveEdits || !_replyDirty)
        {
            LoadReply(selectedReply?.Model);
        }
        ActivityList.ItemsSource = _activityRows.GetValueOrDefault(conversation.Id) ?? [];
        // A hosted StatusEndpointLinkPanel is told about the reloaded conversation.
        if (LinkedWorkHost.Content is StatusEndpointLinkPanel statusPanel)
        {
            statusPanel.UpdateSavedState(conversation);
        }
    }

    /// <summary>
    /// Finds the saved conversation that a Mail message belongs to. Thread-key matches win. Only
    /// when there are none is every message's own id and MessageId tried, plus its In-Reply-To and
    /// References values, which are looked up as kind-2 keys. Returns true when it handled the
    /// message (one match opened, or several reported), and false when the caller should start a
    /// new draft.
    /// </summary>
    private bool TrySelectExistingConversation(ResponderActivation activation, string mailboxLabel)
    {
        IEnumerable<Guid> Lookup(int kind, string key) => _conversationLookup.GetValueOrDefault(
            (activation.MailboxId, activation.ConnectionId, kind, key)) ?? [];
        var matches = Lookup(0, activation.ThreadKey).ToHashSet();
        if (matches.Count == 0)
        {
            foreach (var message in activation.Messages)
            {
                matches.UnionWith(Lookup(1, message.Id));
                if (message.MessageId is not null)
                {
                    matches.UnionWith(Lookup(2, message.MessageId));
                }
                if (message.InReplyTo is not null)
                {
                    matches.UnionWith(Lookup(2, message.InReplyTo));
                }
                foreach (var reference in message.References ?? [])
                {
                    matches.UnionWith(Lookup(2, reference));
                }
            }
        }

        if (matches.Count == 0)
        {
            return false;
        }
        _pendingDraftLookup = false;
        // Example: a message whose References name messages from two different saved conversations
        // gives two matches. Guessing could attach replies to the wrong customer, so the form is
        // cleared and the user must pick one.
        if (matches.Count != 1)
        {
            _activation = null;
            _loading = true;
            try
            {
                ClearConversation();
                ConversationList.SelectedIndex = -1;
                ConversationSubject.Text = activation.Subject;
            }
            finally
            {
                _loading = false;
            }
            ShowView("conversations");
            UpdateConversationActions();
            SetStatus("This message relates to more than one saved conversation. Choose the intended conversation before enabling replies.", error: true);
            return true;
        }
        // An indexed id missing from the by-id map is treated as no match, so the caller starts a
        // fresh draft.
        if (!_conversationsById.TryGetValue(matches.Single(), out var conversation))
        {
            return false;
        }

        var existingResponder = _snapshot.Responders.FirstOrDefault(r => r.Id == conversation.ResponderId);
        // A conversation whose responder uses saved responses keeps that mode whatever Mail asked
        // for.
        var mode = existingResponder?.Mode == ResponderMode.SavedResponse
            ? ResponderMode.SavedResponse
            : activation.Mode;
        _mailboxLabel = mailboxLabel;
        _activationDirty = _contextDirty = _replyDirty = false;
        _loading = true;
        try
        {
            ConversationList.SelectedItem = ConversationList.Items.Cast<ConversationRow>()
                .FirstOrDefault(r => r.Model.Id == conversation.Id);
            LoadConversation(conversation, preserveEdits: false);
            // A different mode or an inactive state is not applied immediately. The form is marked
            // dirty and the settings expanded, so the change takes effect only when the user
            // clicks Enable.
            if (conversation.Mode != mode || conversation.State != ResponderConversationState.Active)
            {
                _requestedMode = mode;
                ConversationMode.SelectedIndex = (int)mode;
                ConversationSettings.IsExpanded = true;
                _activationDirty = true;
                _activationEditVersion++;
            }
        }
        finally
        {
            _loading = false;
        }
        ShowView("conversations");
        UpdateActivationSummary();
        UpdateConversationActions();
        SetStatus(conversation.Mode != mode
            ? "Existing conversation opened. Enable the selected mode to apply that change; limits are preserved."
            : "Existing conversation opened. Its response state and limits are preserved.");
        return true;
    }

    /// <summary>
    /// Shows at most the latest 12 messages, each body cut to 4000 characters. Example: 20 messages
    /// give the header "latest 12 of 20 messages" followed by messages 9 to 20.
    /// </summary>
    private static string BuildHistory(ResponderMessage[] messages)
    {
        return (messages.Length > 12 ? $"History preview: latest 12 of {messages.Length} messages.\n\n" : "") + string.Join("\n\n────────\n\n", messages.TakeLast(12).Select(m =>
            $"{(m.IsOutgoing ? "Sent" : "Received")} · {m.ReceivedAt.ToLocalTime():g}\n{m.Sender}\n{m.Subject}\n\n" +
            (m.Body.Length > 4000 ? m.Body[..4000] + "\n[Preview shortened]" : m.Body)));
    }

    /// <summary>
    /// _activation is left as is; callers decide whether a Mail draft survives the clear.
    /// </summary>
    private void ClearConversation()
    {
        CloseRenewal();
        _conversation = null;
        _reply = null;
        SetLinkedWorkContent(null);
        ConversationSubject.Text = "Choose a conversation";
        ConversationMailbox.Text = "Right-click a message in Mail to start with its conversation.";
        InitialReplyOptions.Visibility = Visibility.Collapsed;
        PrepareSelectedReply.IsChecked = false;
        Recipient.Clear();
        PrivateNotes.Clear();
        ConversationHistory.Clear();
        CaseAssessment.Clear();
        ReplyDraft.Clear();
        ReplyPicker.ItemsSource = null;
    }

    /// <summary>
    /// The null check covers events raised before the summary text block is connected. Any user
    /// change to responder, recipient, mode or consent bumps the activation edit counter.
    /// </summary>
    private void Activation_Changed(object sender, RoutedEventArgs e)
    {
        if (_loading || ActivationSummary is null)
        {
            return;
        }
        _activationDirty = true;
        _activationEditVersion++;
        if (sender is TextBox textBox)
        {
            textBox.SetResourceReference(Control.BorderBrushProperty, "BorderStrongBrush");
        }
        UpdateActivationSummary();
    }

    /// <summary>
    /// Keeps the mode box consistent with the chosen responder, then describes what enabling will
    /// do. A saved-response responder forces index 0 and locks the box. Other responders disable
    /// the index-0 entry and, if it is selected or nothing is, pick drafts or automatic from
    /// _requestedMode. The flag is saved and restored because the mode changes here are not user
    /// edits.
    /// </summary>
    private void UpdateActivationSummary()
    {
        if (ConversationResponder.SelectedItem is not ResponderDefinition selected)
        {
            ActivationSummary.Text = "Create and choose a responder first.";
            return;
        }
        var loading = _loading;
        _loading = true;
        try
        {
            if (selected.Mode == ResponderMode.SavedResponse)
            {
                if (ConversationMode.Items[0] is ComboBoxItem automatic)
                {
                    automatic.IsEnabled = true;
                }
                ConversationMode.SelectedIndex = 0;
                ConversationMode.IsEnabled = false;
            }
            else
            {
                ConversationMode.IsEnabled = true;
                if (ConversationMode.Items[0] is ComboBoxItem savedResponse)
                {
                    savedResponse.IsEnabled = false;
                }
                if (ConversationMode.SelectedIndex <= 0)
                {
                    ConversationMode.SelectedIndex = _requestedMode == ResponderMode.SendAutomatically ? 2 : 1;
                }
            }
        }
        finally
        {
            _loading = loading;
        }
        // Mode indexes cast straight to ResponderMode; no selection (-1) counts as index 0.
        var mode = (ResponderMode)Math.Max(0, ConversationMode.SelectedIndex);
        EnableConversationButton.Content = mode == ResponderMode.PrepareDrafts ? "Enable draft replies" : "Enable automatic replies";
        ConversationConsent.Visibility = mode == ResponderMode.SavedResponse ? Visibility.Collapsed : Visibility.Visible;
        ActivationSummary.Text = mode == ResponderMode.PrepareDrafts
            ? "Drafts wait for your review. Only this conversation is included."
            : $"Sends to the confirmed recipient only · Up to {selected.MaximumReplies} replies · Expires after {selected.ExpiryDays} days. Mail must be running.";
        // For a saved conversation, the generic text is replaced because enabling again keeps the
        // existing reply count and expiry.
        if (_conversation is not null)
        {
            ActivationSummary.Text = "Changes take effect when enabled. The existing reply count and expiry are kept.";
        }
        // Conversations saved as context only (empty responder id) are not subject to limits, so
        // the limit warning is skipped for them.
        if (_conversation is { ResponderId: var responderId } && responderId != Guid.Empty && !WithinConversationLimits(_conversation))
        {
            ActivationSummary.Text += " This activation has reached its reply limit or expiry; further replies are stopped.";
        }
        UpdateSettingsSummaryVisibility();
        UpdateConversationActions();
    }

    private void SettingsVisibility_Changed(object sender, RoutedEventArgs e)
    {
        UpdateSettingsSummaryVisibility();
    }

    /// <summary>
    /// The summary stays visible when no conversation is open, when the settings are expanded, or
    /// when a responder conversation has hit its limits, so that warning is always seen.
    /// </summary>
    private void UpdateSettingsSummaryVisibility()
    {
        if (ActivationSummary is null)
        {
            return;
        }
        ActivationSummary.Visibility = _conversation is null || ConversationSettings.IsExpanded
            || _conversation.ResponderId != Guid.Empty && !WithinConversationLimits(_conversation)
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>
    /// Validates the recipient and any form-request confirmation, then submits the activation. The
    /// result is adopted only if the user has changed nothing meanwhile.
    /// </summary>
    private async void EnableConversation_Click(object sender, RoutedEventArgs e)
    {
        if (_activation is not { } context || ConversationResponder.SelectedItem is not ResponderDefinition responder)
        {
            SetStatus("Open a message conversation and choose a responder first.", error: true);
            return;
        }
        var question = Recipient.Text.Trim();
        if (!MailAddress.TryCreate(question, out var recipient)
            || !string.Equals(recipient.Address, question, StringComparison.OrdinalIgnoreCase))
        {
            Recipient.SetResourceReference(Control.BorderBrushProperty, "DangerBrush");
            Recipient.Focus();
            SetStatus("Enter one valid email address in Respond to.", error: true);
            return;
        }
        // For a form request (no recipient from Mail), the user must both confirm the customer's
        // address and choose to prepare a reply to the selected message.
        if (FormRequestConfirmation.Visibility == Visibility.Visible
            && FormRequestConfirmation.IsChecked != true)
        {
            FormRequestConfirmation.Focus();
            SetStatus("Confirm that this is a customer form request and verify the customer address above.", error: true);
            return;
        }
        if (FormRequestConfirmation.Visibility == Visibility.Visible
            && PrepareSelectedReply.IsChecked != true)
        {
            PrepareSelectedReply.Focus();
            SetStatus("Choose Prepare a reply to this selected message for review to start from this customer form request.", error: true);
            return;
        }
        var contextVersion = _contextEditVersion;
        var activationVersion = _activationEditVersion;
        var activation = context with
        {
            Recipient = question,
            ResponderId = responder.Id,
            Mode = (ResponderMode)Math.Max(0, ConversationMode.SelectedIndex),
            MessageProcessingAuthorized = ConversationConsent.IsChecked == true,
            PrivateNotes = PrivateNotes.Text,
            ReplyToLatest = _conversation is null && PrepareSelectedReply.IsChecked == true,
            InitialReplyRequiresReview = true,
            MessageProcessingOwner = _verifiedOwner,
            OwnerConfirmedForm = FormRequestConfirmation.Visibility == Visibility.Visible
                && FormRequestConfirmation.IsChecked == true
        };
        await PerformAsync("Enabling the selected response mode…", async token =>
        {
            var enabled = await _workspace.ActivateAsync(activation, token).ConfigureAwait(false);
            await Dispatcher.InvokeAsync(() =>
            {
                // The result is adopted only if the same activation object is still loaded and
                // neither the context nor the activation was edited while the call ran. Otherwise
                // the next refresh reloads the saved state.
                if (!_disposed && ReferenceEquals(_activation, context)
                    && contextVersion == _contextEditVersion && activationVersion == _activationEditVersion)
                {
                    _conversation = enabled;
                    _contextDirty = _activationDirty = false;
                    ConversationSettings.IsExpanded = false;
                }
            });
        }, activation.Mode == ResponderMode.PrepareDrafts
            ? "Draft replies enabled for this conversation. Nothing is sent without your review."
            : "Automatic replies enabled for this conversation within its limits.", EnableConversationButton);
    }

    /// <summary>
    /// Available for active or needs-attention conversations, as set in UpdateConversationActions.
    /// </summary>
    private async void PauseConversation_Click(object sender, RoutedEventArgs e)
    {
        if (_conversation is not { } conversation) return;
        await PerformAsync("Pausing conversation…", token => _workspace.SetConversationStateAsync(
            conversation.Id, ResponderConversationState.Paused, token),
            "Conversation paused. Unsent automatic work is cancelled.", PauseConversationButton);
    }

    /// <summary>
    /// Opens the renewal confirmation only for a conversation past its limits whose responder still
    /// exists and is enabled. It captures both revisions so ConfirmRenewal_Click can detect later
    /// changes.
    /// </summary>
    private void RenewPeriod_Click(object sender, RoutedEventArgs e)
    {
        var conversation = _conversation;
        if (conversation is null || WithinConversationLimits(conversation)
            || _snapshot.Responders.FirstOrDefault(r => r.Id == conversation.ResponderId)
            is not { Enabled: true } selectedResponder)
        {
            return;
        }
        // Renewal reloads the conversation, so pending edits would be lost; they must be saved or
        // discarded first.
        if (_replyDirty || _contextDirty || _activationDirty)
        {
            SetStatus("Save or discard your conversation edits before renewing its reply period.", error: true);
            return;
        }
        _renewalConversationId = conversation.Id;
        _renewalConversationRevision = conversation.Revision;
        _renewalDefinitionRevision = selectedResponder.Revision;
        RenewalConsent.IsChecked = false;
        RenewalConsent.Visibility = conversation.Mode == ResponderMode.SavedResponse
            ? Visibility.Collapsed : Visibility.Visible;
        // Example: ExpiryDays 1 and MaximumReplies 5 read "Start 1 new day with up to 5 replies to
        // …"; singular words are chosen only for exactly 1.
        RenewalSummary.Text = $"Start {selectedResponder.ExpiryDays} new {(selectedResponder.ExpiryDays == 1 ? "day" : "days")} with up to {selectedResponder.MaximumReplies} {(selectedResponder.MaximumReplies == 1 ? "reply" : "replies")} to {conversation.Recipient}, using {ModeLabel(conversation.Mode)}. The reply count for this period starts at zero. Only future customer messages are included; existing drafts are cancelled. Sent-message history and daily limits are kept.";
        RenewalConfirmation.Visibility = Visibility.Visible;
        UpdateConversationActions();
        // Focus goes to the first control that needs action: the consent box, or Confirm when
        // saved-response renewals need no consent.
        if (RenewalConsent.Visibility == Visibility.Visible)
        {
            RenewalConsent.Focus();
        }
        else
        {
            ConfirmRenewalButton.Focus();
        }
    }

    private void RenewalConsent_Changed(object sender, RoutedEventArgs e) => UpdateConversationActions();

    private void CancelRenewal_Click(object sender, RoutedEventArgs e)
    {
        CloseRenewal();
        RenewPeriodButton.Focus();
    }

    /// <summary>
    /// The null check lets this run from LoadConversation or ClearConversation before the renewal
    /// controls are connected.
    /// </summary>
    private void CloseRenewal()
    {
        _renewalConversationId = null;
        if (RenewalConfirmation is not null)
        {
            RenewalConfirmation.Visibility = Visibility.Collapsed;
            RenewalConsent.IsChecked = false;
        }
    }

    /// <summary>
    /// Re-checks that the conversation and its responder are unchanged since the confirmation
    /// opened. Any change closes the confirmation rather than renewing different terms.
    /// </summary>
    private async void ConfirmRenewal_Click(object sender, RoutedEventArgs e)
    {
        if (_conversation is not { } conversation || conversation.Id != _renewalConversationId
            || conversation.Revision != _renewalConversationRevision
            || _snapshot.Responders.FirstOrDefault(r => r.Id == conversation.ResponderId)?.Revision
                != _renewalDefinitionRevision)
        {
            CloseRenewal();
            SetStatus("The conversation changed. Review its reply period again before renewing.", error: true);
            return;
        }
        var consent = RenewalConsent.IsChecked == true;
        var owner = _verifiedOwner;
        // Modes that use AI need both fresh consent and a verified owner; saved-response renewals
        // need neither.
        if (conversation.Mode != ResponderMode.SavedResponse && (!consent || owner is null))
        {
            RenewalConsent.Focus();
            SetStatus("Authorize AI and allow processing for this new reply period.", error: true);
            return;
        }
        if (await PerformAsync("Starting a new reply period…", async token =>
            await _workspace.RenewConversationAsync(conversation.Id, consent, owner, token).ConfigureAwait(false),
            "New reply period started. The responder waits for the next customer message; previous replies are not sent again.",
            ConfirmRenewalButton))
        {
            CloseRenewal();
        }
    }

    /// <summary>
    /// Stores the conversation with an empty responder id, drafts mode and no processing consent.
    /// ConversationLabel then shows it as "Context only", and it can be linked from other
    /// conversations without any replies being enabled.
    /// </summary>
    private async void SaveContextOnly_Click(object sender, RoutedEventArgs e)
    {
        if (_activation is not { } activation)
        {
            return;
        }
        var question = Recipient.Text.Trim();
        if (!MailAddress.TryCreate(question, out var recipient)
            || !string.Equals(recipient.Address, question, StringComparison.OrdinalIgnoreCase))
        {
            Recipient.SetResourceReference(Control.BorderBrushProperty, "DangerBrush");
            Recipient.Focus();
            SetStatus("Confirm the conversation’s participant before saving context.", error: true);
            return;
        }
        var context = activation with
        {
            Recipient = question,
            ResponderId = Guid.Empty,
            Mode = ResponderMode.PrepareDrafts,
            MessageProcessingAuthorized = false,
            ReplyToLatest = false,
            PrivateNotes = PrivateNotes.Text
        };
        await PerformAsync("Saving this conversation as context only…", async token =>
        {
            var saved = await _workspace.RegisterContextAsync(context, token).ConfigureAwait(false);
            await Dispatcher.InvokeAsync(() =>
            {
                if (!_disposed)
                {
                    _conversation = saved;
                    _contextDirty = false;
                }
            });
        }, "Conversation saved as context only. Replies have not been enabled.", SaveContextOnlyButton);
    }

    /// <summary>
    /// Resolving is allowed in any state except already resolved.
    /// </summary>
    private async void ResolveConversation_Click(object sender, RoutedEventArgs e)
    {
        if (_conversation is not { } conversation) return;
        await PerformAsync("Resolving conversation…", token => _workspace.SetConversationStateAsync(
            conversation.Id, ResponderConversationState.Resolved, token),
            "Conversation resolved. Automatic replies have stopped.", ResolveConversationButton);
    }

    /// <summary>
    /// Related links are taken from the list's current selection; the dirty flag clears only if no
    /// context edit happened during the save.
    /// </summary>
    private async void SaveContext_Click(object sender, RoutedEventArgs e)
    {
        if (_conversation is not { } conversation)
        {
            SetStatus("Enable this conversation before saving its additional context.", error: true);
            return;
        }
        var notes = PrivateNotes.Text;
        var related = RelatedConversations.SelectedItems.Cast<ResponderConversation>().Select(c => c.Id).ToArray();
        var editVersion = _contextEditVersion;
        await PerformAsync("Saving conversation context…", async token =>
        {
            await _workspace.UpdateContextAsync(conversation.Id, notes, related, token).ConfigureAwait(false);
            await Dispatcher.InvokeAsync(() =>
            {
                if (_conversation?.Id == conversation.Id && editVersion == _contextEditVersion)
                {
                    _contextDirty = false;
                }
            });
        }, "Context saved. Linked conversations remain context-only.", SaveContextButton);
    }

    /// <summary>
    /// Asks the workspace for a new reply. The result becomes the current reply only if the user is
    /// still on the same conversation and is not editing another reply; the refresh afterwards
    /// lists it either way.
    /// </summary>
    private async void Generate_Click(object sender, RoutedEventArgs e)
    {
        var conversation = _conversation;
        if (conversation is null)
        {
            return;
        }
        await PerformAsync("Preparing a reply from the selected conversation and knowledge…", async token =>
        {
            var reply = await _workspace.GenerateAsync(conversation.Id, token).ConfigureAwait(false);
            await Dispatcher.InvokeAsync(() =>
            {
                if (!_disposed && _conversation?.Id == conversation.Id && !_replyDirty)
                {
                    _reply = reply;
                }
            });
        }, "Reply preparation finished. Review the current state and explanation.", GenerateButton);
    }

    /// <summary>
    /// When the shown reply has unsaved edits, picking another reply is refused and the picker is
    /// put back under _loading.
    /// </summary>
    private void Reply_Selected(object sender, SelectionChangedEventArgs e)
    {
        if (_loading)
        {
            return;
        }
        if (_replyDirty
            && ReplyPicker.SelectedItem is ReplyRow selectedRow
            && selectedRow.Model.Id != _reply?.Id)
        {
            _loading = true;
            ReplyPicker.SelectedItem = ReplyPicker.Items.Cast<ReplyRow>().FirstOrDefault(r => r.Model.Id == _reply?.Id);
            _loading = false;
            SetStatus("Save the reply edits before selecting another reply.", error: true);
            return;
        }
        _loading = true;
        try { LoadReply((ReplyPicker.SelectedItem as ReplyRow)?.Model); }
        finally { _loading = false; }
        UpdateConversationActions();
    }

    /// <summary>
    /// Shows a reply's draft, state and explanation, and clears the reply dirty flag. With no
    /// reply, a conversation whose only job was skipped for the initial selection gets a waiting
    /// message instead of the generic one.
    /// </summary>
    private void LoadReply(ResponderReplyJob? reply)
    {
        _reply = reply;
        _replyDirty = false;
        ReplyDraft.Text = reply?.Draft ?? "";
        ReplyState.Text = reply is null
            ? "No reply prepared. The responder waits for an eligible unanswered message."
            : JobLabel(reply.State) + " · " + reply.CreatedAt.ToLocalTime().ToString("g");
        if (reply is null && _snapshot.Jobs.Any(j => j.ConversationId == _conversation?.Id
            && j.State == ResponderJobState.Skipped && j.SkipReason == ResponderSkipReason.InitialSelection))
        {
            ReplyState.Text = "Waiting for the next customer message. Prepare reply creates a draft of the selected message for your review.";
        }
        var profileId = _snapshot.Responders.FirstOrDefault(r => r.Id == _conversation?.ResponderId)?.KnowledgeProfileId;
        var profile = _snapshot.Profiles.FirstOrDefault(p => p.Id == profileId);
        var sources = reply?.Sources;
        // An Issue takes precedence over the Explanation. Source labels resolve documents against
        // the knowledge profile of the conversation's responder.
        ReplyExplanation.Text = (reply?.Issue ?? reply?.Explanation ?? "") +
            (sources is { Length: > 0 } ? "\nSources: " + SourceLabels(sources, profile) : "");
    }

    /// <summary>
    /// Turns source tags into readable names, using at most the first 30 tags and dropping repeated
    /// labels. A "document:" tag is matched against document hashes case-insensitively; an unknown
    /// one shows "Document " plus at most the first 12 characters after the prefix.
    /// </summary>
    private static string SourceLabels(string[] sources, KnowledgeProfile? profile)
    {
        return string.Join(", ", sources.Take(30).Select(source => source switch
        {
            "business-facts" => "Approved business facts",
            "private-notes" => "Private conversation instructions",
            { } value when value.StartsWith("document:", StringComparison.Ordinal) =>
                profile?.Documents.FirstOrDefault(d => string.Equals(d.Sha256, value[9..], StringComparison.OrdinalIgnoreCase))?.Name
                ?? "Document " + value[9..Math.Min(value.Length, 21)],
            { } value when value.StartsWith("message:", StringComparison.Ordinal) => "Conversation message",
            { } value when value.StartsWith("status:", StringComparison.Ordinal) => "Linked work status",
            { } value => value
        }).Distinct(StringComparer.Ordinal));
    }

    /// <summary>
    /// Focusing a reply that is ready to send first asks the workspace to hold it, so it cannot go
    /// out while being edited. Focus returns to the draft only once the hold succeeded.
    /// </summary>
    private async void Reply_BeginEdit(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (_reply?.State != ResponderJobState.Ready)
        {
            return;
        }
        e.Handled = true;
        if (await HoldReplyForEditingAsync() && !_disposed)
        {
            ReplyDraft.Focus();
        }
    }

    /// <summary>
    /// Saves the unchanged draft through EditDraftAsync while the draft is read-only. Succeeds only
    /// if, after the refresh, the same reply is loaded and its state is AwaitingReview. The flag
    /// stops overlapping holds and is cleared on every path.
    /// </summary>
    internal async Task<bool> HoldReplyForEditingAsync()
    {
        if (_holdingReply || _reply is not { State: ResponderJobState.Ready } reply)
        {
            return false;
        }
        _holdingReply = true;
        ReplyDraft.IsReadOnly = true;
        try
        {
            var completed = await PerformAsync("Holding this reply while you edit…", token =>
                _workspace.EditDraftAsync(reply.Id, reply.Draft, token),
                "Reply held for your review. Save edits, then approve when ready.");
            return completed && _reply?.Id == reply.Id && _reply.State == ResponderJobState.AwaitingReview;
        }
        finally
        {
            _holdingReply = false;
            if (!_disposed)
            {
                UpdateConversationActions();
            }
        }
    }

    /// <summary>
    /// Body and edit counter are captured on the UI thread before the background save; later typing
    /// keeps the reply dirty.
    /// </summary>
    private async void SaveReply_Click(object sender, RoutedEventArgs e)
    {
        if (_reply is not { } reply)
        {
            return;
        }
        var body = ReplyDraft.Text;
        var editVersion = _replyEditVersion;
        await PerformAsync("Saving reply edits…", async token =>
        {
            await _workspace.EditDraftAsync(reply.Id, body, token).ConfigureAwait(false);
            await Dispatcher.InvokeAsync(() =>
            {
                if (_reply?.Id == reply.Id && editVersion == _replyEditVersion)
                {
                    _replyDirty = false;
                }
            });
        }, "Reply edits saved.", SaveReplyButton);
    }

    /// <summary>
    /// The order matters: pending edits are saved first so the edited text is what gets approved,
    /// then approval, then sending. A failure at any step stops the later ones.
    /// </summary>
    private async void SendReply_Click(object sender, RoutedEventArgs e)
    {
        if (_reply is not { } reply)
        {
            return;
        }
        var body = ReplyDraft.Text;
        var edited = _replyDirty;
        var editVersion = _replyEditVersion;
        await PerformAsync("Approving and sending this reply…", async token =>
        {
            if (edited)
            {
                await _workspace.EditDraftAsync(reply.Id, body, token).ConfigureAwait(false);
            }
            await _workspace.ApproveAsync(reply.Id, token).ConfigureAwait(false);
            await _workspace.SendAsync(reply.Id, token).ConfigureAwait(false);
            await Dispatcher.InvokeAsync(() =>
            {
                if (_reply?.Id == reply.Id && editVersion == _replyEditVersion)
                {
                    _replyDirty = false;
                }
            });
        }, "Send request completed. Check the reply state for the server’s confirmed outcome.", SendReplyButton);
    }

    /// <summary>
    /// The dirty flag is cleared for the same reply even if the user typed during the call, because
    /// a cancelled reply's edits cannot be sent.
    /// </summary>
    private async void CancelReply_Click(object sender, RoutedEventArgs e)
    {
        if (_reply is not { } reply)
        {
            return;
        }
        await PerformAsync("Cancelling this reply…", async token =>
        {
            await _workspace.CancelAsync(reply.Id, token).ConfigureAwait(false);
            await Dispatcher.InvokeAsync(() =>
            {
                if (_reply?.Id == reply.Id)
                {
                    _replyDirty = false;
                }
            });
        }, "Reply cancellation processed. Already-dispatched sends cannot be recalled.", CancelReplyButton);
    }

    /// <summary>
    /// Recomputes every conversation and reply button from the current state. The null check covers
    /// calls made before the XAML is connected. Busy buttons are disabled last, so no rule above
    /// can re-enable a running command.
    /// </summary>
    private void UpdateConversationActions()
    {
        if (EnableConversationButton is null)
        {
            return;
        }
        // Enable needs an activation and a responder. A saved responder conversation must also be
        // within its limits; past them, renewal is the way forward.
        EnableConversationButton.IsEnabled = _activation is not null
            && ConversationResponder.SelectedItem is ResponderDefinition
            && (_conversation is null || _conversation.ResponderId == Guid.Empty || WithinConversationLimits(_conversation));
        SaveContextOnlyButton.Visibility = _conversation is null && _activation is not null ? Visibility.Visible : Visibility.Collapsed;
        SaveContextOnlyButton.IsEnabled = _activation is not null;
        PauseConversationButton.IsEnabled = _conversation?.State is ResponderConversationState.Active or ResponderConversationState.NeedsAttention;
        ResolveConversationButton.IsEnabled = _conversation is not null && _conversation.State != ResponderConversationState.Resolved;
        RenewPeriodButton.Visibility = _conversation is { ResponderId: var renewableResponder } && renewableResponder != Guid.Empty
            && !WithinConversationLimits(_conversation) ? Visibility.Visible : Visibility.Collapsed;
        // Renewal cannot be started again while a confirmed renewal is still running.
        RenewPeriodButton.IsEnabled = _conversation is { } renewable
            && _snapshot.Responders.Any(r => r.Id == renewable.ResponderId && r.Enabled)
            && !_busyButtons.Contains(ConfirmRenewalButton);
        // Confirm needs an open renewal for the conversation currently shown, and for modes that
        // use AI it also needs consent and a verified owner.
        ConfirmRenewalButton.IsEnabled = _renewalConversationId is not null
            && _renewalConversationId == _conversation?.Id
                && (_conversation?.Mode == ResponderMode.SavedResponse
                    || (RenewalConsent.IsChecked == true && _verifiedOwner is not null));
        CancelRenewalButton.IsEnabled = !_busyButtons.Contains(ConfirmRenewalButton);
        GenerateButton.IsEnabled = _conversation?.State == ResponderConversationState.Active
            && WithinConversationLimits(_conversation);
        SaveContextButton.IsEnabled = _conversation is not null;
        LinkedWorkButton.IsEnabled = _conversation is not null && LinkedWorkRequested is not null;
        // Ready and AwaitingReview replies are editable. Editing is also blocked while a hold,
        // send or cancel is running.
        bool replyEditable = _reply?.State is ResponderJobState.Ready or ResponderJobState.AwaitingReview;
        ReplyDraft.IsReadOnly = !replyEditable || _holdingReply
            || _busyButtons.Contains(SendReplyButton) || _busyButtons.Contains(CancelReplyButton);
        SaveReplyButton.IsEnabled = replyEditable && _replyDirty && !_holdingReply;
        // Sending needs a non-blank draft and a conversation still within its reply limit and
        // expiry.
        SendReplyButton.IsEnabled = replyEditable && !string.IsNullOrWhiteSpace(ReplyDraft.Text)
            && _conversation is not null && WithinConversationLimits(_conversation);
        CancelReplyButton.IsEnabled = _reply?.State is ResponderJobState.Ready or ResponderJobState.AwaitingReview
            or ResponderJobState.NeedsAttention;
        foreach (var button in _busyButtons)
        {
            button.IsEnabled = false;
        }
    }

    /// <summary>
    /// Any mode other than the two named ones is labelled as automatic sending.
    /// </summary>
    private static string ModeLabel(ResponderMode mode) => mode switch
    {
        ResponderMode.SavedResponse => "Saved response · Automatic",
        ResponderMode.PrepareDrafts => "Prepare drafts",
        _ => "Send automatically"
    };

    /// <summary>
    /// Example: a conversation expiring tomorrow with 4 accepted replies and a limit of 5 is within
    /// limits; at 5 it is not. An unknown responder id compares against int.MaxValue, so only
    /// expiry counts.
    /// </summary>
    private bool WithinConversationLimits(ResponderConversation conversation)
    {
        return conversation.ExpiresAt > DateTimeOffset.UtcNow
            && conversation.AcceptedReplies < _replyLimits.GetValueOrDefault(conversation.ResponderId, int.MaxValue);
    }

    /// <summary>
    /// Checks are ordered so the most specific reason wins: context only, then expired, then the
    /// reply limit. A maximum of 0, which is what an unknown responder gets, skips the limit check.
    /// </summary>
    private static string ConversationLabel(ResponderConversation conversation, int maximum, DateTimeOffset now)
    {
        if (conversation.ResponderId == Guid.Empty) return "Context only";
        if (conversation.ExpiresAt <= now) return "Expired";
        if (maximum > 0 && conversation.AcceptedReplies >= maximum) return "Reply limit reached";
        return conversation.StateDisplay;
    }

    /// <summary>
    /// States without a custom label show their enum name.
    /// </summary>
    private static string JobLabel(ResponderJobState state) => state switch
    {
        ResponderJobState.AwaitingReview => "Awaiting your review",
        ResponderJobState.Ready => "Ready to send",
        ResponderJobState.Sent => "Accepted by mail server",
        ResponderJobState.Uncertain => "Delivery unconfirmed — do not resend",
        ResponderJobState.NeedsAttention => "Needs your attention",
        _ => state.ToString()
    };

    /// <summary>
    /// One workspace call pauses every conversation; the clicked button comes from the sender.
    /// </summary>
    private async void PauseAll_Click(object sender, RoutedEventArgs e)
    {
        await PerformAsync("Pausing conversations and disabling activation rules…", token =>
            _workspace.PauseAllAsync(token), "All responder conversations paused and activation rules disabled.", sender as Button);
    }

    /// <summary>
    /// Forced, so the lists are rebuilt even when the revision has not changed; the capability is
    /// rechecked as well.
    /// </summary>
    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        await RefreshAsync(force: true);
        await RefreshCapabilityAsync();
        SetStatus("Workspace refreshed.");
    }

    private void Dock_Click(object sender, RoutedEventArgs e)
    {
        DockRequested?.Invoke();
    }

    private void Hide_Click(object sender, RoutedEventArgs e)
    {
        HideRequested?.Invoke();
    }

    private void AuthorizeAi_Click(object sender, RoutedEventArgs e)
    {
        AuthorizeAiRequested?.Invoke();
    }

    /// <summary>
    /// Only the conversation id is passed; the host decides what to show and may hand it back
    /// through SetLinkedWorkContent.
    /// </summary>
    private void LinkedWork_Click(object sender, RoutedEventArgs e)
    {
        if (_conversation is { } conversation)
        {
            LinkedWorkRequested?.Invoke(conversation.Id);
        }
    }

    /// <summary>
    /// Repeated calls do nothing. Unsubscribing comes first so no refresh is queued afterwards.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        _workspace.Changed -= Workspace_Changed;
        Loaded -= Panel_Loaded;
        // Cancelling stops running background calls before hosted content is disposed and the
        // token source itself is released.
        _lifetime.Cancel();
        SetLinkedWorkContent(null);
        _lifetime.Dispose();
    }
}
