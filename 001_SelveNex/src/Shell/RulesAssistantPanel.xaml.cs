/*
 * Lets the user describe a mail rule in words, asks an authoring service for a proposed rule, and
 * lets them review it and apply it to the owner panel's shared draft. An access check sets
 * `_access`, which decides whether suggestions can be requested at all. Each suggestion request
 * captures a snapshot: the draft object, its edit revision, the prompt revision and the session
 * id. Results arriving after any of these has moved on are discarded, as are results from a
 * superseded operation number. Every state change ends in `UpdateControls`, which derives all
 * button states from the fields. `Dispose` unsubscribes and cancels all outstanding work.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using SelveNex.Rules;

namespace SelveNex.Shell;

internal partial class RulesAssistantPanel : UserControl, IDisposable
{
    /// <summary>
    /// Source of the current draft, the folder list, the suggestion permission flag, and the
    /// `ApplyProposal` step that actually changes the draft.
    /// </summary>
    private readonly RulesPanel _owner;
    private readonly IRuleAuthoringService _service;
    /// <summary>
    /// Cancelled only in `Dispose`. Access checks use its token directly, and every suggestion
    /// request links to it, so disposal stops both.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Cancellation source of the suggestion in flight, or null when idle. `SuggestAsync` disposes
    /// it, not `CancelPendingRequest`.
    /// </summary>
    private CancellationTokenSource? _request;
    /// <summary>
    /// Regenerated whenever the owner swaps in a different draft object. Any request or suggestion
    /// carrying the old id then fails `MatchesCurrent`.
    /// </summary>
    private Guid _draftSessionId = Guid.NewGuid();
    /// <summary>
    /// Last draft object seen, used to tell a replaced draft apart from an edit to the same draft.
    /// </summary>
    private MailRuleDraft? _context;
    /// <summary>
    /// Incremented for each suggestion request and on every cancel. A completing request whose
    /// captured number no longer matches leaves all state alone.
    /// </summary>
    private long _operation;
    /// <summary>
    /// Plays the same role for access checks, so only the most recent check may write `_access`,
    /// `_checking` or status text.
    /// </summary>
    private long _capabilityOperation;
    /// <summary>
    /// Bumped on every prompt text change, so a result built from older prompt text can be
    /// detected.
    /// </summary>
    private long _promptRevision;
    private bool _disposed;
    private bool _busy;
    private bool _checking;
    /// <summary>
    /// Starts as `Unavailable`, so suggestions stay disabled until a check reports `Available`.
    /// </summary>
    private RuleAuthoringAccess _access = RuleAuthoringAccess.Unavailable;
    private PendingSuggestion? _suggestion;

    /// <summary>
    /// Raised by the Authorize button. Sign-in is left to whoever subscribes.
    /// </summary>
    internal event EventHandler? AuthorizeRequested;

    internal RulesAssistantPanel(RulesPanel owner, IRuleAuthoringService service)
    {
        _owner = owner;
        _service = service;
        InitializeComponent();
        // The draft is captured before subscribing, so the first `DraftChanged` compares against
        // the draft present at construction.
        _context = owner.CurrentDraft;
        _owner.DraftChanged += Owner_DraftChanged;
        UpdateControls();
    }

    internal async Task RefreshCapabilityAsync()
    {
        if (_disposed)
            return;
        // If two checks overlap, the first gets 1 and the second 2. When the first returns, 1 ≠ 2,
        // so it exits, and even its `finally` skips clearing `_checking`, which stays true until
        // check 2 finishes.
        var operation = ++_capabilityOperation;
        _checking = true;
        UpdateControls();
        CapabilityStatus.Text = "Checking AI access…";
        Status("Checking AI access… Your rule draft is kept.");
        try
        {
            // Resuming on the captured UI context is needed because everything after the await
            // touches controls.
            var capability = await _service.GetCapabilityAsync(_lifetime.Token).ConfigureAwait(true);
            if (_disposed || operation != _capabilityOperation)
                return;
            // A numeric value outside the enum is treated as a malformed response and handled by
            // the general catch.
            if (!Enum.IsDefined(capability.Access))
                throw new RuleAuthoringException("invalid_response");
            _access = capability.Access;
            ShowCapability();
            // Losing access cancels any suggestion in flight and hides a pending one, so nothing
            // can be applied without access.
            if (_access != RuleAuthoringAccess.Available)
            {
                CancelPendingRequest();
                _suggestion = null;
                SuggestionFrame.Visibility = Visibility.Collapsed;
            }
            // Arm order matters: a request still running is reported before a ready suggestion.
            Status(_access switch
            {
                RuleAuthoringAccess.Available when _busy => "Access checked. AI assistance is available; your suggestion is still being prepared.",
                RuleAuthoringAccess.Available when _suggestion is not null => "Access checked. AI assistance is available; your suggestion is ready for review.",
                RuleAuthoringAccess.Available => "Access checked. AI assistance is available. Describe the change you want, then choose Suggest changes.",
                RuleAuthoringAccess.SignInRequired => "Access checked. Authorize AI with your IxberexAI account to continue.",
                RuleAuthoringAccess.SubscriptionRequired => "Access checked. An eligible paid plan is required for AI assistance. Manual rules remain available.",
                _ => "Access checked. AI assistance is currently unavailable. Your rule draft is kept; try Check access again later.",
            });
        }
        catch (OperationCanceledException)
        {
            // Access falls back to `Unavailable`, but the status is not shown as an error, unlike
            // the general failure below.
            if (!_disposed && operation == _capabilityOperation)
            {
                _access = RuleAuthoringAccess.Unavailable;
                CapabilityStatus.Text = "AI access could not be checked. Choose Check access to try again.";
                Status("Access check was cancelled or interrupted. Your rule draft is kept; choose Check access to try again.");
            }
        }
        catch
        {
            if (!_disposed && operation == _capabilityOperation)
            {
                _access = RuleAuthoringAccess.Unavailable;
                CapabilityStatus.Text = "AI access could not be checked. Manual rules remain available; try Check access again.";
                Status("Access check could not complete. Your rule draft is kept; check your connection and try again.", true);
            }
        }
        finally
        {
            // Only the latest check re-enables the buttons that are locked while checking.
            if (!_disposed && operation == _capabilityOperation)
            {
                _checking = false;
                UpdateControls();
            }
        }
    }

    internal async Task SuggestAsync()
    {
        // These guards repeat the Suggest button's enabled conditions, so a call from outside the
        // button cannot bypass them.
        if (_disposed || _busy || _checking || _access != RuleAuthoringAccess.Available)
            return;
        var draft = _owner.CurrentDraft;
        if (draft is null || !_owner.CanRequestRuleSuggestion)
            return;
        // The trimmed prompt must be 1–4000 characters. Whitespace-only text trims to length 0 and
        // is rejected here.
        var prompt = Prompt.Text.Trim();
        if (prompt.Length is < 1 or > 4000)
        {
            Status("Describe the rule you want in up to 4,000 characters.", true);
            return;
        }
        // Copied once, so the limit checks, the request and the later proposal-folder check all
        // use the same list.
        var folders = _owner.RuleFolderPaths.ToArray();
        var rule = draft.Current;
        try
        {
            rule.Validate();
            // Context limits: the rule folder is at most 512 characters. There are 1–1000 folders,
            // each 1–512 characters, unique under ordinal comparison, totalling at most 32768
            // characters. The rule's folder must be among them, and the revision must stay under a
            // fixed ceiling.
            if (rule.Folder.Length > 512 || folders.Length is < 1 or > 1000 ||
                folders.Any(folder => folder.Length is < 1 or > 512) ||
                folders.Distinct(StringComparer.Ordinal).Count() != folders.Length ||
                folders.Sum(folder => (long)folder.Length) > 32768 ||
                !folders.Contains(rule.Folder, StringComparer.Ordinal) ||
                draft.EditRevision > 9007199254740991L)
                throw new RuleAuthoringException("context_limit");
        }
        catch
        {
            // A `Validate` failure and a limit failure get the same message, and no request is
            // sent.
            Status("This draft or folder list cannot be used for AI assistance. Check its fields or continue with the manual editor.", true);
            return;
        }

        // Captured before the await so prompt edits made while waiting can be detected.
        var promptRevision = _promptRevision;
        var request = new RuleAuthoringRequest(
            _draftSessionId,
            rule.Id,
            draft.EditRevision,
            prompt,
            RuleAuthoringDraft.FromRule(rule),
            folders);
        var operation = ++_operation;
        // Linked to `_lifetime` so disposal cancels it, with an extra 45-second timeout that
        // surfaces as `OperationCanceledException`.
        var cancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        cancellation.CancelAfter(TimeSpan.FromSeconds(45));
        _request = cancellation;
        _busy = true;
        // A previous suggestion is dropped as soon as a new request starts, so only one result is
        // ever pending.
        _suggestion = null;
        SuggestionFrame.Visibility = Visibility.Collapsed;
        UpdateControls();
        Status("Preparing a suggestion. You can keep editing the rule while you wait.");

        try
        {
            var response = await _service.ProposeAsync(request, cancellation.Token).ConfigureAwait(true);
            // A mismatch means `CancelPendingRequest`, or another request after it, has moved
            // `_operation` on, so this result is abandoned silently.
            if (_disposed || operation != _operation)
                return;
            // The response must echo this request's session, draft id and revision. Its message
            // may be at most 1500 characters, with no control characters except newline, carriage
            // return and tab.
            if (response.SessionId != request.SessionId ||
                response.DraftId != request.DraftId ||
                response.EditRevision != request.EditRevision ||
                !Enum.IsDefined(response.Status) ||
                response.Message is null || response.Message.Length > 1500 ||
                response.Message.Any(character => char.IsControl(character) && character is not ('\n' or '\r' or '\t')))
                throw new RuleAuthoringException("invalid_response");
            // A well-formed reply is still dropped if the user edited the draft or prompt
            // meanwhile. That is reported as information, not an error.
            if (!MatchesCurrent(draft, request.EditRevision, promptRevision, request.SessionId))
            {
                Status("Your draft or prompt changed while AI was working. Your latest edits are kept. Ask again to use the current version.");
                return;
            }
            if (response.Status != RuleAuthoringOutcome.Proposal)
            {
                // Clarification and other non-proposal outcomes must not carry a proposal. Their
                // message is shown without the Use button.
                if (response.Proposal is not null)
                    throw new RuleAuthoringException("invalid_response");
                SuggestionHeading.Text = response.Status == RuleAuthoringOutcome.Clarification ? "A detail is needed" : "This request needs a different approach";
                SuggestionMessage.Text = response.Message;
                SuggestionDetails.Text = response.Status == RuleAuthoringOutcome.Clarification
                    ? "Add the detail to your prompt, then choose Suggest changes again."
                    : "You can revise your prompt or continue using the manual editor.";
                SuggestionFrame.Visibility = Visibility.Visible;
                UseSuggestionButton.Visibility = Visibility.Collapsed;
                SuggestionApplyHint.Visibility = Visibility.Collapsed;
                Status(response.Status == RuleAuthoringOutcome.Clarification
                    ? "AI needs clarification. Your draft has not changed."
                    : "No rule changes were suggested. Your draft is kept.");
                return;
            }
            if (response.Proposal is null)
                throw new RuleAuthoringException("invalid_response");
            // The proposal is built on top of the rule that was sent, then validated again. Its
            // folder must be one of the folders offered.
            var proposal = response.Proposal.ToRule(rule);
            proposal.Validate();
            if (!folders.Contains(proposal.Folder, StringComparer.Ordinal))
                throw new RuleAuthoringException("invalid_response");
            // Keeps the same snapshot the request was checked against, so `UseSuggestion` can
            // verify it again later.
            _suggestion = new PendingSuggestion(draft, request.EditRevision, promptRevision, request.SessionId, proposal);
            SuggestionHeading.Text = "Suggested rule";
            SuggestionMessage.Text = response.Message;
            // Empty sender or subject conditions are shown as "Any sender" or "Any subject". The
            // description defaults to non-Gmail wording when no mailbox is set.
            SuggestionDetails.Text = $"Name: {proposal.Name}{'\n'}Folder: {proposal.Folder}{'\n'}From contains: {proposal.FromContains ?? "Any sender"}{'\n'}Subject contains: {proposal.SubjectContains ?? "Any subject"}{'\n'}State on apply: {(proposal.Enabled ? "Enabled" : "Disabled")}{'\n'}{'\n'}{RulesPanel.DescribeRule(proposal, _owner.Mailbox?.IsGmail ?? false)}";
            SuggestionFrame.Visibility = Visibility.Visible;
            UseSuggestionButton.Visibility = Visibility.Visible;
            SuggestionApplyHint.Visibility = Visibility.Visible;
            Status("Review the suggestion. Nothing has been changed or activated.");
        }
        catch (OperationCanceledException)
        {
            if (!_disposed && operation == _operation)
                Status("AI assistance was cancelled or timed out. Your draft is kept; you can try again.");
        }
        catch (RuleAuthoringException ex)
        {
            if (!_disposed && operation == _operation)
            {
                // Only these codes change access. Other codes, such as rate limits, keep the
                // current access and only show text.
                if (ex.Code == "subscription_required")
                    _access = RuleAuthoringAccess.SubscriptionRequired;
                else if (ex.Code is "authorization_required" or "unauthorized" or "session_expired")
                    _access = RuleAuthoringAccess.SignInRequired;
                ShowCapability();
                Status(ErrorText(ex.Code), true);
            }
        }
        catch
        {
            if (!_disposed && operation == _operation)
                Status("AI assistance could not complete. Your draft is kept; check your connection and try again.", true);
        }
        finally
        {
            // Always disposed here. `_request` and `_busy` are reset only by the current
            // operation, because a superseding cancel has already reset them and a newer request
            // may own them.
            cancellation.Dispose();
            if (!_disposed && operation == _operation)
            {
                _request = null;
                _busy = false;
                UpdateControls();
            }
        }
    }

    internal bool UseSuggestion()
    {
        // Returns false and changes nothing unless access is available, nothing is running, and a
        // suggestion is pending.
        if (_disposed || _busy || _checking || _access != RuleAuthoringAccess.Available || _suggestion is not { } suggestion)
            return false;
        // Recheck before applying. A stale suggestion is discarded instead of being kept for a
        // later attempt.
        if (!MatchesCurrent(suggestion.Draft, suggestion.EditRevision, suggestion.PromptRevision, suggestion.SessionId))
        {
            _suggestion = null;
            Status("This suggestion belongs to an earlier draft. Ask again using your latest changes.", true);
            UpdateControls();
            return false;
        }
        // Cleared before the call so it cannot be applied twice. `ApplyProposal` receives the
        // draft and revision, and its result decides the message.
        _suggestion = null;
        var applied = _owner.ApplyProposal(suggestion.Draft, suggestion.EditRevision, suggestion.Proposal);
        SuggestionFrame.Visibility = Visibility.Collapsed;
        UpdateControls();
        Status(applied
            ? "Suggestion added to the shared draft. You can edit or undo it above; Apply rule activates it."
            : "Your draft changed. The suggestion was not applied.", !applied);
        if (applied)
            _owner.RevealRuleEditor();
        return applied;
    }

    /// <summary>
    /// True only if the owner still holds the same draft object at the same edit revision, the
    /// prompt and session are unchanged, and suggestions are still allowed.
    /// </summary>
    private bool MatchesCurrent(MailRuleDraft draft, long editRevision, long promptRevision, Guid sessionId)
        => ReferenceEquals(_owner.CurrentDraft, draft) && draft.EditRevision == editRevision &&
            _promptRevision == promptRevision && _draftSessionId == sessionId && _owner.CanRequestRuleSuggestion;

    private void Owner_DraftChanged(object? sender, EventArgs e)
    {
        if (_disposed)
            return;
        // A different draft object starts a new session. An edit to the same object only
        // invalidates the pending suggestion.
        if (!ReferenceEquals(_context, _owner.CurrentDraft))
        {
            // Also true when exactly one side is null, for example a first draft arriving after
            // none, so the prompt is cleared then too.
            var wasDifferentMailbox = _context?.Current.MailboxId != _owner.CurrentDraft?.Current.MailboxId;
            _context = _owner.CurrentDraft;
            _draftSessionId = Guid.NewGuid();
            // A request in flight for the old draft is cancelled rather than left to be rejected
            // later.
            CancelPendingRequest();
            _suggestion = null;
            SuggestionFrame.Visibility = Visibility.Collapsed;
            if (wasDifferentMailbox)
                Prompt.Clear();
            Status("AI assistance follows the current rule draft.");
        }
        else if (_suggestion is not null)
        {
            _suggestion = null;
            Status("The rule changed. Ask again to update the suggestion from your current draft.");
        }
        UpdateControls();
    }

    internal void CancelPendingRequest()
    {
        var wasBusy = _busy;
        // Bumping the number first makes the awaiting `SuggestAsync` treat its completion as
        // superseded, whatever outcome it reports.
        ++_operation;
        _request?.Cancel();
        _request = null;
        _busy = false;
        // After disposal (this is also called from `Dispose`), the controls are left untouched.
        if (!_disposed)
        {
            if (wasBusy) Status("Request cancelled. Your draft is kept.");
            UpdateControls();
        }
    }

    private void Prompt_Changed(object sender, TextChangedEventArgs e)
    {
        // Every text change counts, including `Clear()` calls made by this panel.
        ++_promptRevision;
        if (_suggestion is not null)
        {
            _suggestion = null;
            Status("Prompt changed. Choose Suggest changes to prepare a new suggestion.");
        }
        // `UpdateControls` dereferences named controls, so it runs only once `SuggestButton` has
        // been assigned.
        if (SuggestButton is not null)
            UpdateControls();
    }

    private void UpdateControls()
    {
        // Suggest also needs non-blank prompt text. Cancel is visible only while a request runs.
        SuggestButton.IsEnabled = !_disposed && !_busy && !_checking && _access == RuleAuthoringAccess.Available &&
            _owner.CanRequestRuleSuggestion && !string.IsNullOrWhiteSpace(Prompt.Text);
        CancelRequestButton.Visibility = _busy ? Visibility.Visible : Visibility.Collapsed;
        UseSuggestionButton.IsEnabled = !_busy && !_checking && _suggestion is not null &&
            _access == RuleAuthoringAccess.Available && _owner.CanRequestRuleSuggestion;
        // Authorize is shown only when sign-in is required, and locked during checks and requests.
        AuthorizeButton.Visibility = _access == RuleAuthoringAccess.SignInRequired
            ? Visibility.Visible
            : Visibility.Collapsed;
        AuthorizeButton.IsEnabled = !_busy && !_checking;
        CheckAccessButton.IsEnabled = !_busy && !_checking;
    }

    internal void RefreshContext()
    {
        // Recomputes button states from the owner's current permission flag. Does nothing after
        // disposal.
        if (!_disposed)
            UpdateControls();
    }

    private void ShowCapability()
    {
        CapabilityStatus.Text = _access switch
        {
            RuleAuthoringAccess.Available => "AI rule assistance is available with your plan.",
            RuleAuthoringAccess.SignInRequired => "Authorize AI with your IxberexAI account to describe and revise rules.",
            RuleAuthoringAccess.SubscriptionRequired => "AI rule assistance requires an eligible paid plan. Manual rules remain available.",
            _ => "AI rule assistance is not available right now. Your manual rules and drafts remain available.",
        };
    }

    private void Status(string message, bool error = false)
    {
        AssistantStatus.Text = message;
        // Bound as a resource reference rather than a fixed brush, so the colour follows resource
        // changes.
        AssistantStatus.SetResourceReference(TextBlock.ForegroundProperty, error ? "DangerBrush" : "TextSecondaryBrush");
    }

    /// <summary>
    /// Any code not listed falls through to the generic unavailable message.
    /// </summary>
    private static string ErrorText(string code) => code switch
    {
        "subscription_required" => "Your plan does not currently include AI rule assistance. Your manual rules and draft are kept.",
        "authorization_required" or "unauthorized" or "session_expired" => "Authorize AI again with your IxberexAI account. Your draft is kept.",
        "rate_limited" or "quota_exceeded" => "AI assistance has reached its current usage limit. Try again later; your draft is kept.",
        "invalid_response" => "The suggestion could not be validated. Your draft is kept; try again or use the manual editor.",
        _ => "AI assistance is unavailable right now. Your draft is kept; you can continue editing it manually.",
    };

    /// <summary>
    /// UI events route to the same methods the owner can call directly, so the guards apply either
    /// way.
    /// </summary>
    private async void Suggest_Click(object sender, RoutedEventArgs e) => await SuggestAsync();
    private async void CheckAccess_Click(object sender, RoutedEventArgs e) => await RefreshCapabilityAsync();
    private void Authorize_Click(object sender, RoutedEventArgs e) => AuthorizeRequested?.Invoke(this, EventArgs.Empty);
    private void Cancel_Click(object sender, RoutedEventArgs e) => CancelPendingRequest();
    private void ClearPrompt_Click(object sender, RoutedEventArgs e) => Prompt.Clear();
    private void UseSuggestion_Click(object sender, RoutedEventArgs e) => UseSuggestion();

    public void Dispose()
    {
        if (_disposed) return;
        // Set first so any continuation or event arriving during teardown returns early.
        _disposed = true;
        _owner.DraftChanged -= Owner_DraftChanged;
        CancelPendingRequest();
        // Cancelling the lifetime also cancels linked request sources and any access check in
        // progress before the source is disposed.
        _lifetime.Cancel();
        _lifetime.Dispose();
        _suggestion = null;
    }

    /// <summary>
    /// Snapshot of what a proposal was derived from. `UseSuggestion` compares it with the live
    /// state before applying.
    /// </summary>
    private sealed record PendingSuggestion(MailRuleDraft Draft, long EditRevision, long PromptRevision, Guid SessionId, MailRule Proposal);
}
