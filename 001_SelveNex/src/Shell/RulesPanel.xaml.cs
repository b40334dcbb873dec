using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using SelveNex.Providers;
using SelveNex.Rules;

namespace SelveNex.Shell;

internal sealed partial class RulesPanel : UserControl, IDisposable
{
    private readonly ProviderMailboxManager _manager;
    private ProviderMailbox? _mailbox;
    private MailRuleDraft? _draft;
    private MailRule? _original;
    private bool _savedRuleChanged;
    private string? _preferredFolder;
    private bool _busy;
    private bool _disposed;
    private bool _inputError;
    private long _generation;
    private int _engineUpdateQueued;
    private bool _refreshingActivity;
    private readonly DispatcherTimer _activityRefresh;
    private RulesAssistantPanel? _assistant;
    private IRuleAuthoringService? _authoringService;

    internal event EventHandler? DockRequested;
    internal event EventHandler? HideRequested;
    internal event EventHandler? DraftChanged;
    internal event EventHandler? AuthorizeAiRequested;

    internal MailRuleDraft? CurrentDraft => _draft;
    internal ProviderMailbox? Mailbox => _mailbox;
    /// <summary>
    /// Unsaved work includes a delay box that failed to parse, because such text never reaches the
    /// draft and would otherwise compare equal to the original.
    /// </summary>
    internal bool HasChanges => _draft is not null && (_draft.Current != _original || _inputError);

    internal bool CanRequestRuleSuggestion =>
        !_disposed && !_busy && !_inputError && !_savedRuleChanged && _draft is not null;

    internal IReadOnlyList<string> RuleFolderPaths => FolderPicker.Items.Cast<string>().ToArray();
    internal RulesAssistantPanel? CurrentAssistant => _assistant;

    internal void ConfigureAssistant(IRuleAuthoringService service)
    {
        // Passing the service already in use keeps the current assistant and its state.
        if (_disposed || ReferenceEquals(service, _authoringService)) return;
        if (_assistant is not null)
        {
            _assistant.AuthorizeRequested -= Assistant_AuthorizeRequested;
            _assistant.Dispose();
        }
        _authoringService = service;
        _assistant = new RulesAssistantPanel(this, service);
        _assistant.AuthorizeRequested += Assistant_AuthorizeRequested;
        AssistantHost.Content = _assistant;
        DescribeRuleButton.Visibility = Visibility.Visible;
    }

    internal Task RefreshAiCapabilityAsync()
        => _assistant?.RefreshCapabilityAsync() ?? Task.CompletedTask;

    private void Assistant_AuthorizeRequested(object? sender, EventArgs e)
        => AuthorizeAiRequested?.Invoke(this, EventArgs.Empty);

    private void DescribeRule_Click(object sender, RoutedEventArgs e)
    {
        if (_assistant is null) return;
        AssistantHost.BringIntoView();
        _assistant.Prompt.Focus();
    }

    internal void RevealRuleEditor()
    {
        RuleName.BringIntoView();
        RuleName.Focus();
    }
    /// <summary>
    /// Starts true so events raised while InitializeComponent builds the controls are not taken as
    /// user edits.
    /// </summary>
    private bool _rendering = true;

    internal RulesPanel(ProviderMailboxManager manager)
    {
        _manager = manager;
        InitializeComponent();
        _activityRefresh = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(350)
        };
        _activityRefresh.Tick += ActivityRefresh_Tick;
        _manager.RulesChanged += Manager_RulesChanged;
        Loaded += Panel_Loaded;
        Unloaded += Panel_Unloaded;
        _rendering = false;
        UpdateButtons();
    }

    internal void SetDetached(bool detached)
    {
        DockButton.Content = detached ? "Attach" : "Detach";
        System.Windows.Automation.AutomationProperties.SetName(DockButton,
            detached ? "Attach rules to the main window" : "Detach rules into a separate window");
    }

    internal async Task SetMailboxAsync(ProviderMailbox mailbox, string? folder = null)
    {
        if (_disposed) return;
        if (_busy || HasChanges)
        {
            Notice(_mailbox == mailbox
                ? "Apply or discard your draft before changing the rules mailbox."
                : $"Still editing {_mailbox?.DisplayLabel}. Apply or discard your draft before opening rules for {mailbox.DisplayLabel}.",
                true);
            return;
        }

        // Each load takes a new generation; any await that resumes after another load or after
        // Dispose sees a different number and drops its results instead of overwriting the newer
        // mailbox.
        var generation = ++_generation;
        _mailbox = mailbox;
        _preferredFolder = folder;
        MailboxLabel.Text = mailbox.DisplayLabel;
        SetBusy(true);
        try
        {
            var folders = await _manager.FoldersAsync(mailbox, CancellationToken.None);
            var rules = await _manager.ListRulesAsync(mailbox);
            var activity = await _manager.RuleActivityAsync(mailbox);
            // Folders, rules and activity are fetched one after another, and this single check
            // after the last await covers all three.
            if (_disposed || generation != _generation) return;
            // The list and folder picker are refilled with rendering set so their SelectionChanged
            // handlers do not treat the refill as a user edit or a rule selection.
            _rendering = true;
            FolderPicker.ItemsSource = folders.Where(item => item.CanOpen)
                .Select(item => item.Path)
                .OrderBy(path => path, StringComparer.CurrentCultureIgnoreCase)
                .ToArray();
            SetRows(rules);
            _rendering = false;
            // A rule in the requested folder is preferred, then the first rule; with no rules a
            // new draft is created, which needs the folder picker already filled.
            var first = rules.FirstOrDefault(item => item.Folder == folder) ?? rules.FirstOrDefault();
            if (first is null) CreateNewDraft();
            else SelectDraft(first);
            ShowActivity(activity);
            RefreshEngineStatus();
            Notice("Rules run on this PC while SelveNex is running. Changes take effect when you apply them.");
        }
        catch (Exception exception)
        {
            if (!_disposed && generation == _generation)
                Notice(IssueText(exception is ProviderMailboxException m ? m.Code : "rules_unavailable"), true);
        }
        finally
        {
            _rendering = false;
            if (!_disposed && generation == _generation) SetBusy(false);
        }
    }

    private void SetRows(IReadOnlyList<MailRule> rules)
    {
        var wasRendering = _rendering;
        _rendering = true;
        RuleList.ItemsSource = rules.Select(rule => new RuleListItem(rule)).ToArray();
        EmptyRules.Visibility = rules.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        _rendering = wasRendering;
    }

    private void SelectDraft(MailRule rule)
    {
        if (_draft is not null) _draft.Changed -= Draft_Changed;
        _original = rule;
        _draft = new MailRuleDraft(rule);
        _draft.Changed += Draft_Changed;
        _savedRuleChanged = false;
        _inputError = false;
        DeleteConfirmation.Visibility = Visibility.Collapsed;
        _rendering = true;
        // Selecting the list row is wrapped in rendering so Rule_Selected does not re-enter and
        // replace the draft just built.
        RuleList.SelectedItem = RuleList.Items.Cast<RuleListItem>().FirstOrDefault(item => item.Rule.Id == rule.Id);
        _rendering = false;
        RenderDraft();
        DraftChanged?.Invoke(this, EventArgs.Empty);
    }

    internal void CreateNewDraft()
    {
        if (_disposed || _mailbox is null) return;
        if (HasChanges)
        {
            Notice("Apply or discard your draft before creating another rule.", true);
            return;
        }
        var folder = FolderPicker.Items.Cast<string>().FirstOrDefault(path => path == _preferredFolder) ??
            FolderPicker.Items.Cast<string>().FirstOrDefault();
        if (folder is null)
        {
            Notice("Connect this mailbox and get its folders before creating a rule.", true);
            return;
        }
        // Revision 0 marks a rule never saved; Discard, Delete, Disable and the saved-rule refresh
        // all check this value.
        var rule = new MailRule(
            Guid.NewGuid(),
            0,
            "Review " + folder,
            _mailbox.Id,
            _mailbox.ConnectionId,
            folder,
            MailRuleTrigger.AfterVisitAndLeave,
            MailRuleAction.MarkRead,
            true);
        SelectDraft(rule);
        Notice("New rule draft. Review its behavior, then choose Apply rule.");
    }

    internal bool ApplyProposal(MailRuleDraft expectedDraft, long expectedEditRevision, MailRule proposal)
    {
        if (_disposed || _busy || _draft is null || _inputError || _savedRuleChanged) return false;
        try
        {
            // The suggestion is accepted only if the draft object and its edit revision are
            // unchanged since the request; otherwise newer user edits win.
            if (!ReferenceEquals(_draft, expectedDraft) || !_draft.TryApplyProposal(expectedEditRevision, proposal))
            {
                Notice("Your draft changed while the suggestion was being prepared. Your latest edits are kept.", true);
                return false;
            }
            Notice("Suggestion added to your draft. Review it, undo it, or apply the rule.");
            return true;
        }
        catch
        {
            Notice("This suggestion uses an unsupported or invalid rule. Your draft is kept.", true);
            return false;
        }
    }

    private void Draft_Changed(object? sender, EventArgs e)
    {
        // Edits made from the editor already updated the controls, so only changes from elsewhere,
        // such as undo or an applied suggestion, re-render.
        if (!_rendering) RenderDraft();
        DraftChanged?.Invoke(this, EventArgs.Empty);
    }

    private void RenderDraft()
    {
        if (_draft is null) return;
        var rule = _draft.Current;
        _rendering = true;
        RuleName.Text = rule.Name;
        FolderPicker.SelectedItem = rule.Folder;
        TriggerPicker.SelectedIndex = rule.Trigger == MailRuleTrigger.AfterVisitAndLeave ? 0 : 1;
        ActionPicker.SelectedIndex = rule.Action == MailRuleAction.MarkRead ? 0 : 1;
        ActionPicker.IsEnabled = rule.Trigger != MailRuleTrigger.KeepMatchingRead;
        DelayMinutes.Text = rule.DelayMinutes.ToString(CultureInfo.InvariantCulture);
        FromContains.Text = rule.FromContains ?? "";
        SubjectContains.Text = rule.SubjectContains ?? "";
        RuleEnabled.IsChecked = rule.Enabled;
        _rendering = false;
        ExplainRule(rule);
        UpdateButtons();
    }

    private void ExplainRule(MailRule rule)
    {
        RuleExplanation.Text = DescribeRule(rule, _mailbox?.IsGmail == true);
    }

    internal static string DescribeRule(MailRule rule, bool gmail)
    {
        var delay = rule.DelayMinutes == 0
            ? "immediately"
            : $"after {rule.DelayMinutes:N0} minute{(rule.DelayMinutes == 1 ? "" : "s")}";
        var action = rule.Action == MailRuleAction.MarkRead ? "read" : "unread";
        var sentence = rule.Trigger == MailRuleTrigger.AfterVisitAndLeave
            ? $"After you visit and leave {rule.Folder}, mark matching messages {action} {delay}. Only messages present at the start of the visit that remain in this folder are included. Later arrivals and messages moved elsewhere are kept unchanged."
            : $"Keep matching messages in {rule.Folder} read, {delay}. Existing and newly observed messages are included; you do not need to open them.";
        if (!rule.Enabled) sentence += " This rule is disabled.";
        if (gmail) sentence += " Gmail shares a message’s read state across its labels. Changing it here also changes its unread count in other labels containing that message.";
        return sentence;
    }

    private void Editor_Changed(object sender, RoutedEventArgs e)
    {
        if (_rendering || _draft is null || _disposed) return;
        // NumberStyles.None accepts only plain digits, so signs, spaces and separators fail; valid
        // values run from 0 to 10080 minutes, which is one week (7 × 24 × 60).
        _inputError = !int.TryParse(
            DelayMinutes.Text,
            NumberStyles.None,
            CultureInfo.InvariantCulture,
            out var delay) || delay is < 0 or > 10080;
        // On bad delay input the draft keeps its last good rule and only the error flag changes,
        // so HasChanges stays true and Apply and Preview stay disabled.
        if (_inputError)
        {
            Notice("Enter a delay between 0 and 10,080 minutes. Use 0 to run immediately.", true);
            UpdateButtons();
            DraftChanged?.Invoke(this, EventArgs.Empty);
            return;
        }
        var trigger = TriggerPicker.SelectedIndex == 1
            ? MailRuleTrigger.KeepMatchingRead
            : MailRuleTrigger.AfterVisitAndLeave;
        var updated = _draft.Current with
        {
            Name = RuleName.Text,
            Folder = FolderPicker.SelectedItem as string ?? _draft.Current.Folder,
            Trigger = trigger,
            Action = trigger == MailRuleTrigger.KeepMatchingRead || ActionPicker.SelectedIndex != 1
                ? MailRuleAction.MarkRead
                : MailRuleAction.MarkUnread,
            DelayMinutes = delay,
            FromContains = EmptyToNull(FromContains.Text),
            SubjectContains = EmptyToNull(SubjectContains.Text),
            Enabled = RuleEnabled.IsChecked == true
        };
        // Replace raises Changed; with rendering set, Draft_Changed skips RenderDraft, which would
        // otherwise rewrite the text boxes while the user is typing.
        _rendering = true;
        _draft.Replace(updated);
        ActionPicker.SelectedIndex = updated.Action == MailRuleAction.MarkRead ? 0 : 1;
        ActionPicker.IsEnabled = trigger != MailRuleTrigger.KeepMatchingRead;
        _rendering = false;
        DeleteConfirmation.Visibility = Visibility.Collapsed;
        ExplainRule(updated);
        UpdateButtons();
        Notice("Draft changed. Apply rule to save and activate these settings.");
    }

    private static string? EmptyToNull(string value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    internal async Task ApplyRuleAsync()
    {
        if (_disposed || _busy || _inputError || _savedRuleChanged || _draft is null || _mailbox is null) return;
        var rule = _draft.Current;
        var mailbox = _mailbox;
        try
        {
            rule.Validate();
        }
        catch
        {
            Notice("Give the rule a name, choose a folder, and check its conditions and delay.", true);
            return;
        }
        SetBusy(true);
        try
        {
            // The draft's revision is passed so the save can be refused when the stored rule moved
            // on; that case comes back as a code shown by IssueText.
            var saved = await _manager.SaveMailRuleAsync(mailbox, rule, rule.Revision);
            if (_disposed) return;
            // The list is reloaded after saving rather than patched, so other rules changed by the
            // engine also appear.
            SetRows(await _manager.ListRulesAsync(mailbox));
            if (_disposed) return;
            SelectDraft(saved);
            Notice(saved.Enabled
                ? "Rule applied. It runs on this PC while SelveNex is running."
                : "Rule disabled. Its pending work has been cancelled.");
            // This runs while busy is still set; it does not check busy, so it can still update
            // the activity and rule list.
            await RefreshActivityAsync();
        }
        catch (Exception exception)
        {
            if (!_disposed)
                Notice(IssueText(exception is ProviderMailboxException m ? m.Code : "rules_unavailable"), true);
        }
        finally
        {
            if (!_disposed) SetBusy(false);
        }
    }

    internal async Task PreviewRuleAsync()
    {
        if (_disposed || _busy || _inputError || _draft is null || _mailbox is null) return;
        var rule = _draft.Current;
        try
        {
            rule.Validate();
        }
        catch
        {
            Notice("Complete the rule name, folder, conditions and delay before previewing.", true);
            return;
        }
        SetBusy(true);
        try
        {
            var preview = await _manager.PreviewMailRuleAsync(_mailbox, rule);
            if (!_disposed) Notice($"{preview.Matching:N0} matching messages among {preview.Known:N0} known local headers. " +
                (preview.Complete ? "Folder inventory is complete at its last check. " : "Folder inventory is incomplete; additional messages may match. ") +
                "Preview changes no messages.");
        }
        catch (Exception exception)
        {
            if (!_disposed)
                Notice(IssueText(exception is ProviderMailboxException m ? m.Code : "rules_unavailable"), true);
        }
        finally
        {
            if (!_disposed) SetBusy(false);
        }
    }

    internal async Task RefreshActivityAsync()
    {
        if (_disposed || _mailbox is null) return;
        var mailbox = _mailbox;
        var generation = _generation;
        // The draft captured before the awaits lets saved-rule reconciliation be skipped when the
        // user switched drafts meanwhile.
        var draft = _draft;
        RefreshEngineStatus();
        try
        {
            var activity = await _manager.RuleActivityAsync(mailbox);
            var rules = await _manager.ListRulesAsync(mailbox);
            if (_disposed || generation != _generation) return;
            ShowActivity(activity);
            if (ReferenceEquals(draft, _draft)) RefreshSavedRules(rules);
        }
        catch
        {
            if (!_disposed && generation == _generation)
                Notice("Recent rule activity could not be read. Try Refresh activity again.", true);
        }
    }

    private void RefreshSavedRules(IReadOnlyList<MailRule> rules)
    {
        var selectedId = _draft?.Current.Id;
        // Rebuilding the rows only when the saved rules differ keeps the selection and scroll
        // position during the periodic refresh.
        if (!RuleList.Items.Cast<RuleListItem>().Select(item => item.Rule).SequenceEqual(rules))
        {
            SetRows(rules);
            _rendering = true;
            RuleList.SelectedItem = RuleList.Items.Cast<RuleListItem>().FirstOrDefault(item => item.Rule.Id == selectedId);
            _rendering = false;
        }
        // Unsaved drafts have nothing stored to compare against, so only saved rules are
        // reconciled.
        if (_draft is null || _original is null || _original.Revision == 0) return;

        var current = rules.FirstOrDefault(rule => rule.Id == selectedId);
        // Record equality means any change to a stored field, including an engine-side disable,
        // counts as a change here.
        if (current == _original) return;
        if (HasChanges)
        {
            // A saved rule that changed underneath an edited draft blocks Apply, Disable, Delete
            // and suggestions until Discard reloads it, so a stale revision is never written back.
            _savedRuleChanged = true;
            Notice("This rule was changed or paused while you were editing. Your draft is kept. Choose Discard changes to reload the saved rule before applying more changes.", true);
            UpdateButtons();
            return;
        }
        if (current is not null)
        {
            // This is worked out before SelectDraft replaces the original, so the notice can say
            // the rule was paused while it was not being edited.
            var disabled = _original.Enabled && !current.Enabled;
            SelectDraft(current);
            if (disabled)
                Notice("This rule is disabled or paused. Review recent activity before enabling it again.", true);
            return;
        }
        ClearDraft();
        if (rules.Count == 0)
            CreateNewDraft();
        else
            SelectDraft(rules[0]);
        Notice("The selected rule was removed. Your messages are kept.");
    }

    internal async Task DiscardChangesAsync()
    {
        if (_disposed || _busy || _draft is null || _original is null || _mailbox is null) return;
        // A new draft has nothing stored, so discarding restores its starting rule without calling
        // the manager.
        if (_original.Revision == 0)
        {
            SelectDraft(_original);
            Notice("Draft changes discarded.");
            return;
        }

        var mailbox = _mailbox;
        var id = _original.Id;
        SetBusy(true);
        try
        {
            var rules = await _manager.ListRulesAsync(mailbox);
            if (_disposed) return;
            SetRows(rules);
            var current = rules.FirstOrDefault(rule => rule.Id == id);
            if (current is not null) SelectDraft(current);
            else
            {
                ClearDraft();
                if (rules.Count == 0) CreateNewDraft();
                else SelectDraft(rules[0]);
            }
            RefreshEngineStatus();
            Notice("Draft changes discarded. The latest saved rule is shown.");
        }
        catch
        {
            if (!_disposed) Notice("The latest rule could not be loaded. Your draft is kept; try Discard changes again.", true);
        }
        finally
        {
            if (!_disposed) SetBusy(false);
        }
    }

    internal void RefreshEngineStatus()
    {
        if (_disposed || _mailbox is null) return;
        EngineStatus.Text = _manager.RuleEngineStatus(_mailbox);
        // Attention colouring is chosen by matching words in the status text, so rewording the
        // engine status strings changes which states show as danger.
        var needsAttention = EngineStatus.Text.Contains("attention", StringComparison.OrdinalIgnoreCase) ||
            EngineStatus.Text.Contains("waiting", StringComparison.OrdinalIgnoreCase) ||
            EngineStatus.Text.Contains("left unchanged", StringComparison.OrdinalIgnoreCase);
        EngineStatus.SetResourceReference(TextBlock.ForegroundProperty,
            needsAttention ? "DangerBrush" : "TextSecondaryBrush");
    }

    private void Manager_RulesChanged(object? sender, EventArgs e)
    {
        // The flag merges bursts of RulesChanged, which may be raised off the UI thread, into one
        // queued dispatcher callback; it is cleared when that callback runs or when no callback
        // can be queued.
        if (_disposed || Interlocked.Exchange(ref _engineUpdateQueued, 1) != 0) return;
        if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
        {
            Interlocked.Exchange(ref _engineUpdateQueued, 0);
            return;
        }
        Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
        {
            // The flag is cleared before the work so a change raised during the refresh queues
            // another pass instead of being lost.
            Interlocked.Exchange(ref _engineUpdateQueued, 0);
            if (_disposed) return;
            RefreshEngineStatus();
            if (IsLoaded && IsVisible)
            {
                // Restarting the timer debounces refreshes: activity is reloaded 350 ms after the
                // last change notification.
                _activityRefresh.Stop();
                _activityRefresh.Start();
            }
        }));
    }

    private async void ActivityRefresh_Tick(object? sender, EventArgs e)
    {
        // The timer runs once per start; the flag stops a slow refresh from overlapping the next
        // tick.
        _activityRefresh.Stop();
        if (_disposed || !IsLoaded || !IsVisible || _refreshingActivity) return;
        _refreshingActivity = true;
        try
        {
            await RefreshActivityAsync();
        }
        finally
        {
            _refreshingActivity = false;
        }
    }

    private void Panel_Loaded(object sender, RoutedEventArgs e)
    {
        if (_disposed) return;
        RefreshEngineStatus();
        _activityRefresh.Start();
    }

    private void Panel_Unloaded(object sender, RoutedEventArgs e) => _activityRefresh.Stop();

    private void ShowActivity(IReadOnlyList<MailRuleActivity> activity)
    {
        // Only the newest 20 entries are shown, but the empty notice uses the full count, which is
        // the same test because 20 is positive.
        ActivityList.ItemsSource = activity.OrderByDescending(item => item.At).Take(20).Select(item => new RuleActivityItem(item)).ToArray();
        NoActivity.Visibility = activity.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    internal async Task DeleteRuleAsync()
    {
        // Delete needs a saved, unedited rule and the confirmation already open, so calling it
        // directly without confirming does nothing.
        if (_disposed || _busy || HasChanges || _draft is null || _draft.Current.Revision == 0 || _mailbox is null ||
            DeleteConfirmation.Visibility != Visibility.Visible) return;
        var mailbox = _mailbox;
        var rule = _draft.Current;
        SetBusy(true);
        try
        {
            await _manager.DeleteMailRuleAsync(mailbox, rule.Id, rule.Revision);
            if (_disposed) return;
            var rules = await _manager.ListRulesAsync(mailbox);
            if (_disposed) return;
            ClearDraft();
            SetRows(rules);
            if (rules.Count == 0) CreateNewDraft();
            else SelectDraft(rules[0]);
            Notice("Rule removed and pending work cancelled. Your messages are kept.");
            await RefreshActivityAsync();
        }
        catch (Exception exception)
        {
            if (!_disposed)
                Notice(IssueText(exception is ProviderMailboxException m ? m.Code : "rules_unavailable"), true);
        }
        finally
        {
            if (!_disposed) SetBusy(false);
        }
    }

    private void UpdateButtons()
    {
        var hasDraft = _draft is not null;
        var saved = _draft?.Current.Revision > 0;
        RuleEditor.IsEnabled = hasDraft && !_busy;
        RuleList.IsEnabled = !_busy;
        NewRuleButton.IsEnabled = _mailbox is not null && !_busy;
        // A saved rule with no changes cannot be reapplied; a new draft can always be applied,
        // even unedited.
        ApplyRuleButton.IsEnabled = hasDraft && !_busy && !_inputError && !_savedRuleChanged && (HasChanges || !saved);
        PreviewRuleButton.IsEnabled = hasDraft && !_busy && !_inputError;
        UndoRuleButton.IsEnabled = !_busy && _draft?.CanUndo == true;
        DiscardRuleButton.IsEnabled = !_busy && (HasChanges || _savedRuleChanged);
        // The null-forgiving access holds because saved is only true when a draft exists.
        DisableRuleButton.IsEnabled = !_busy && saved && !HasChanges && !_savedRuleChanged && _draft!.Current.Enabled;
        DeleteRuleButton.IsEnabled = !_busy && saved && !HasChanges && !_savedRuleChanged;
        ConfirmDeleteButton.IsEnabled = DeleteRuleButton.IsEnabled;
        RefreshActivityButton.IsEnabled = _mailbox is not null && !_busy;
        // The assistant re-reads its inputs, such as CanRequestRuleSuggestion, whenever the button
        // state changes.
        _assistant?.RefreshContext();
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        UpdateButtons();
    }

    private void Notice(string text, bool error = false)
    {
        RulesStatus.Text = text;
        RulesStatus.SetResourceReference(TextBlock.ForegroundProperty,
            error ? "DangerBrush" : "TextSecondaryBrush");
        StatusFrame.SetResourceReference(Border.BorderBrushProperty,
            error ? "DangerBrush" : "BorderBrush");
    }

    internal static string IssueText(string code) => code switch
    {
        "rule_changed" => "This rule changed elsewhere. Your draft is kept. Discard changes and reopen Rules to load the latest version.",
        "rule_folder_unavailable" => "This folder is no longer available. Choose a current folder before applying the rule.",
        "mailbox_removed" => "This mailbox was removed. Choose an active mailbox to manage rules.",
        "rule_limit" => "This mailbox has reached its rule limit. Remove an unused rule before adding another.",
        "rule_conflict" => "An enabled rule for this folder sets the opposite read state. Disable it before enabling this rule.",
        "visit_changed" => "The folder changed while the visit was captured. Its messages were left unchanged; visit again to review the updated list.",
        "folder_open" => "Waiting until you leave the folder.",
        "headers_incomplete" => "Waiting for a verified folder view.",
        "connection_changed" or "connect_required" => "Waiting for this mailbox to reconnect.",
        "identity_changed" => "The folder identity changed. Replacement messages were kept unchanged.",
        "action_uncertain" => "The server response could not be verified. The action will not be repeated blindly.",
        "not_connected" or "connection_unavailable" => "Waiting for this mailbox to reconnect.",
        "Rule changed" => "The rule changed; pending work was cancelled.",
        "Rule removed" => "The rule was removed; pending work was cancelled.",
        _ => "The rule operation could not finish. Your draft is kept; check the mailbox connection and retry."
    };

    private void ClearDraft()
    {
        if (_draft is not null) _draft.Changed -= Draft_Changed;
        _draft = null;
        _original = null;
        _inputError = false;
        _savedRuleChanged = false;
    }

    private void Rule_Selected(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes made by code, or during a busy operation, are ignored here.
        if (_rendering || _busy || RuleList.SelectedItem is not RuleListItem selected) return;
        if (HasChanges)
        {
            _rendering = true;
            // With unsaved changes the selection snaps back to the rule being edited instead of
            // discarding the draft.
            RuleList.SelectedItem = RuleList.Items.Cast<RuleListItem>().FirstOrDefault(item => item.Rule.Id == _draft!.Current.Id);
            _rendering = false;
            Notice("Apply or discard your draft before choosing another rule.", true);
            return;
        }
        SelectDraft(selected.Rule);
        Notice("Edit this rule and choose Apply rule to save your changes.");
    }

    private void New_Click(object sender, RoutedEventArgs e) => CreateNewDraft();
    private async void Apply_Click(object sender, RoutedEventArgs e) => await ApplyRuleAsync();
    private async void Preview_Click(object sender, RoutedEventArgs e) => await PreviewRuleAsync();
    private void Undo_Click(object sender, RoutedEventArgs e)
    {
        if (_disposed || _busy || _draft is null) return;
        // Undo always clears the delay error, since it restores a draft value that was valid.
        _inputError = false;
        // If Undo reports false the draft did not raise Changed, so the controls are redrawn here
        // to drop any invalid text still shown.
        if (!_draft.Undo()) RenderDraft();
        UpdateButtons();

        if (_savedRuleChanged)
        {
            Notice("Edit undone. The saved rule changed elsewhere; choose Discard changes to reload it.", true);
        }
        else if (HasChanges)
        {
            Notice("Edit undone. Other draft changes remain; choose Apply rule to save them.");
        }
        else if (_draft.Current.Revision > 0)
        {
            Notice("Edit undone. The saved rule is restored; there are no unapplied changes.");
        }
        else
        {
            Notice("Edit undone. The new rule draft is restored; choose Apply rule when you are ready to create it.");
        }
    }
    private async void Discard_Click(object sender, RoutedEventArgs e) => await DiscardChangesAsync();
    private async void Disable_Click(object sender, RoutedEventArgs e)
    {
        if (_draft is null || HasChanges) return;
        // Disabling is a normal save of the current rule with Enabled turned off, so it follows
        // the same revision checks and error text as Apply.
        _draft.Replace(_draft.Current with { Enabled = false });
        await ApplyRuleAsync();
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (!HasChanges && _draft?.Current.Revision > 0)
            DeleteConfirmation.Visibility = Visibility.Visible;
    }

    private async void ConfirmDelete_Click(object sender, RoutedEventArgs e) => await DeleteRuleAsync();
    private void CancelDelete_Click(object sender, RoutedEventArgs e) =>
        DeleteConfirmation.Visibility = Visibility.Collapsed;
    private async void RefreshActivity_Click(object sender, RoutedEventArgs e) => await RefreshActivityAsync();
    private void Dock_Click(object sender, RoutedEventArgs e) => DockRequested?.Invoke(this, EventArgs.Empty);
    private void Hide_Click(object sender, RoutedEventArgs e) => HideRequested?.Invoke(this, EventArgs.Empty);

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Raising the generation makes every pending load or refresh discard its results when it
        // resumes.
        _generation++;
        _manager.RulesChanged -= Manager_RulesChanged;
        _activityRefresh.Stop();
        _activityRefresh.Tick -= ActivityRefresh_Tick;
        Loaded -= Panel_Loaded;
        Unloaded -= Panel_Unloaded;
        if (_assistant is not null)
        {
            _assistant.AuthorizeRequested -= Assistant_AuthorizeRequested;
            _assistant.Dispose();
            _assistant = null;
        }
        ClearDraft();
    }
}
