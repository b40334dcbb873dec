using SelveNex.LocalStore;
using SelveNex.Rules;

namespace SelveNex.Providers;

// The read-only coverage open and the rule engine over the catalog's rules, rule jobs, activity and
// RuleFlagExecution records.
internal sealed partial class ProviderMailboxManager
{
    private static readonly TimeSpan RuleEngineInterval = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Opens an archive root's catalog for the download coverage report: the catalog's format is
    /// checked, nothing is recovered, connected or indexed, and the stores open read-only.
    /// </summary>
    internal static async Task<ProviderMailboxManager> OpenReadOnlyForCoverageAsync(string root,
        ILocalMailProtection protection, CancellationToken token)
    {
        var catalog = await ProviderMailboxCatalog.OpenReadOnlyForCoverageAsync(root, protection, token).ConfigureAwait(false);
        return new ProviderMailboxManager(root, catalog, new WorkMailProviderFactory(), protection, readOnlyCoverage: true);
    }

    // ---- Rules ----

    internal event EventHandler? RulesChanged;

    private void RaiseRulesChanged()
    {
        try { RulesChanged?.Invoke(this, EventArgs.Empty); } catch { }
    }

    private void WakeRuleEngine()
    {
        try { _ruleWake.Release(); } catch (SemaphoreFullException) { }
    }

    internal Task<IReadOnlyList<MailRule>> ListRulesAsync(ProviderMailbox box, CancellationToken token = default) =>
        _catalog.RulesAsync(box, token);

    internal Task<IReadOnlyList<MailRuleActivity>> RuleActivityAsync(ProviderMailbox box, CancellationToken token = default) =>
        _catalog.RuleActivityAsync(box, token);

    internal async Task<MailRule> SaveMailRuleAsync(ProviderMailbox box, MailRule rule, long expectedRevision,
        CancellationToken token = default)
    {
        var saved = await _catalog.SaveRuleAsync(box, rule, expectedRevision, token).ConfigureAwait(false);
        RaiseRulesChanged();
        WakeRuleEngine();
        return saved;
    }

    internal async Task DeleteMailRuleAsync(ProviderMailbox box, Guid ruleId, long expectedRevision,
        CancellationToken token = default)
    {
        await _catalog.DeleteRuleAsync(box, ruleId, expectedRevision, token).ConfigureAwait(false);
        RaiseRulesChanged();
    }

    /// <summary>Counts the folder's known local headers that the rule matches; nothing changes.</summary>
    internal async Task<MailRulePreview> PreviewMailRuleAsync(ProviderMailbox box, MailRule rule,
        CancellationToken token = default)
    {
        rule.Validate();
        if (rule.MailboxId != box.Id || rule.ConnectionId != box.ConnectionId)
            throw new ProviderMailboxException("rule_identity_conflict");
        var snapshot = await _catalog.LocalHeadersAsync(box, rule.Folder, token).ConfigureAwait(false);
        return new MailRulePreview(snapshot.Headers.Count(rule.Matches), snapshot.Headers.Count, snapshot.Complete);
    }

    internal string RuleEngineStatus(ProviderMailbox box)
    {
        if (Volatile.Read(ref _ruleEngineStarted) == 0) return "Rules are not running.";
        return _ruleStatus.TryGetValue(box.Id, out var note)
            ? note
            : "Rules run on this PC while SelveNex is running and this mailbox is connected.";
    }

    /// <summary>Starts the rule engine once for the manager's lifetime; later calls do nothing.</summary>
    internal void StartRuleEngine()
    {
        if (_readOnlyCoverage || Interlocked.Exchange(ref _ruleEngineStarted, 1) != 0) return;
        // New headers may match a rule, so each change wakes the engine before its next interval.
        LocalHeadersChanged += (_, _) => WakeRuleEngine();
        Track(Task.Run(RunRuleEngineAsync), CancellationToken.None);
    }

    private async Task RunRuleEngineAsync()
    {
        var token = _lifetime.Token;
        try
        {
            while (true)
            {
                IReadOnlyList<ProviderMailbox> boxes = [];
                try { boxes = await _catalog.MailboxesAsync(token).ConfigureAwait(false); }
                catch (ProviderMailboxException) { }
                foreach (var box in boxes)
                {
                    var gate = _ruleGates.GetOrAdd(box.Id, _ => new SemaphoreSlim(1, 1));
                    await gate.WaitAsync(token).ConfigureAwait(false);
                    try { await RunMailboxRulesAsync(box, token).ConfigureAwait(false); }
                    catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
                    catch (Exception error)
                    {
                        _ruleStatus[box.Id] = "Rules could not run: " +
                            (error is ProviderMailboxException known ? known.Code : "unexpected_error") + ". They retry shortly.";
                    }
                    finally { gate.Release(); }
                }
                await _ruleWake.WaitAsync(RuleEngineInterval, token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// Queues jobs for enabled KeepMatchingRead rules over the folder's known unread matching
    /// headers (one queue at a time per rule), then runs the jobs that are due.
    /// </summary>
    private async Task RunMailboxRulesAsync(ProviderMailbox box, CancellationToken token)
    {
        if (IsLocallyRemoved(box) || !_sessions.TryGetValue(box.Id, out var session) ||
            session.Mailbox != box || !session.Provider.IsConnected)
        {
            _ruleStatus[box.Id] = "Rules wait until this mailbox is connected.";
            return;
        }
        var now = DateTimeOffset.UtcNow;
        foreach (var rule in await _catalog.RulesAsync(box, token).ConfigureAwait(false))
        {
            if (!rule.Enabled || rule.Trigger != MailRuleTrigger.KeepMatchingRead ||
                await _catalog.HasPendingRuleJobsAsync(box, rule.Id, token).ConfigureAwait(false))
                continue;
            var snapshot = await _catalog.LocalHeadersAsync(box, rule.Folder, token).ConfigureAwait(false);
            var uids = snapshot.Headers
                .Where(h => h.Unread && h.UidValidity == snapshot.UidValidity && rule.Matches(h))
                .Select(h => h.Uid).Distinct().Order().ToArray();
            if (uids.Length == 0) continue;
            await _catalog.QueueRuleJobsAsync(box, rule, RuleJobs(box, rule, snapshot, uids, now), token).ConfigureAwait(false);
        }
        foreach (var job in await _catalog.DueRuleJobsAsync(box, DateTimeOffset.UtcNow, token).ConfigureAwait(false))
            await RunRuleJobAsync(box, session, job, token).ConfigureAwait(false);
        var pending = await _catalog.RulePendingCountAsync(box, token).ConfigureAwait(false);
        _ruleStatus[box.Id] = pending == 0
            ? "Rules are up to date."
            : $"{pending:N0} rule run{(pending == 1 ? "" : "s")} waiting.";
    }

    /// <summary>The rule's jobs over the snapshot's UIDs, 500 a job, due after the rule's delay.</summary>
    private static MailRuleJob[] RuleJobs(ProviderMailbox box, MailRule rule, LocalFolderHeaderSnapshot snapshot,
        uint[] uids, DateTimeOffset now) =>
        [.. uids.Chunk(500).Select(group => new MailRuleJob(Guid.NewGuid(), rule.Id, rule.Revision, box.Id,
            box.ConnectionId, rule.Folder, snapshot.UidValidity, snapshot.UidNext, group, rule.Action,
            now.AddMinutes(rule.DelayMinutes)))];

    /// <summary>
    /// Tells the rule engine which folder the mailbox view shows (null when none). Leaving a folder
    /// queues its AfterVisitAndLeave rules over the messages present when the visit began.
    /// </summary>
    internal Task ObserveDisplayedFolder(ProviderMailbox? box, string? folder)
    {
        var shown = box is null || folder is null ? null : new RuleDisplayedFolder(box, folder);
        if (_readOnlyCoverage || _disposed || _ruleDisplayedFolder == shown) return Task.CompletedTask;
        _ruleDisplayedFolder = shown;
        return Track(Task.Run(SettleRuleVisitAsync), CancellationToken.None);
    }

    /// <summary>
    /// Ends the recorded visit once another folder is shown, then starts a visit of the shown
    /// folder when it has enabled AfterVisitAndLeave rules, with the local headers it holds now.
    /// </summary>
    private async Task SettleRuleVisitAsync()
    {
        var token = _lifetime.Token;
        try { await _ruleVisitGate.WaitAsync(token).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }
        try
        {
            var shown = _ruleDisplayedFolder;
            if (_ruleVisit is { } visit && (shown is null || shown.Box != visit.Box || shown.Folder != visit.Folder))
            {
                _ruleVisit = null!;
                var now = DateTimeOffset.UtcNow;
                foreach (var rule in visit.Rules)
                {
                    var uids = visit.Snapshot.Headers.Where(h => h.UidValidity == visit.Snapshot.UidValidity && rule.Matches(h))
                        .Select(h => h.Uid).Distinct().Order().ToArray();
                    if (uids.Length == 0) continue;
                    // A rule changed or disabled since the visit began queues nothing.
                    try { await _catalog.QueueRuleJobsAsync(visit.Box, rule, RuleJobs(visit.Box, rule, visit.Snapshot, uids, now), token).ConfigureAwait(false); }
                    catch (ProviderMailboxException) { }
                }
                WakeRuleEngine();
            }
            if (shown is not null && _ruleVisit is null)
            {
                var rules = (await _catalog.RulesAsync(shown.Box, token).ConfigureAwait(false))
                    .Where(r => r.Enabled && r.Trigger == MailRuleTrigger.AfterVisitAndLeave && r.Folder == shown.Folder).ToArray();
                if (rules.Length > 0)
                    _ruleVisit = new RuleVisit(shown.Box, shown.Folder,
                        await _catalog.LocalHeadersAsync(shown.Box, shown.Folder, token).ConfigureAwait(false), rules);
            }
        }
        catch (Exception) when (!token.IsCancellationRequested) { }
        catch (OperationCanceledException) { }
        finally { _ruleVisitGate.Release(); }
    }

    /// <summary>
    /// Runs one rule job on the server: the messages whose read state differs from the rule's are
    /// frozen in a RuleFlagExecution, changed in command-sized batches, laid over the local copy
    /// through a folder flag receipt, and the job is finished with its activity. A failed attempt
    /// is retried a minute later; the third failure pauses the rule (NeedsAttention).
    /// </summary>
    private async Task RunRuleJobAsync(ProviderMailbox box, Session session, MailRuleJob job, CancellationToken token)
    {
        var running = await _catalog.StartRuleJobAsync(box, job, token).ConfigureAwait(false);
        if (running is null) return;
        try
        {
            if (session.Provider is not IProviderRuleFlagTransport flags ||
                session.Provider is not IProviderFolderActionTransport transport)
                throw new ProviderMailboxException("unsupported_action");
            var unread = running.Action == MailRuleAction.MarkUnread;
            var execution = await _catalog.RuleFlagExecutionAsync(box, running.Id, token).ConfigureAwait(false);
            uint[] settled = [];
            if (execution is null)
            {
                var observed = await flags.ReadRuleFlagsAsync(running.Folder, running.UidValidity, running.Uids, token).ConfigureAwait(false);
                RequireSession(box, session);
                var frozen = observed.Epoch != running.UidValidity
                    ? []
                    : observed.Items.Where(i => i.Unread != unread && running.Uids.Contains(i.Uid))
                        .Select(i => i.Uid).Distinct().Order().ToArray();
                // Messages already in the rule's state are laid over the local copy too, so their
                // stale local state does not queue them again.
                settled = observed.Epoch != running.UidValidity
                    ? []
                    : observed.Items.Where(i => running.Uids.Contains(i.Uid)).Select(i => i.Uid).Distinct().Order().ToArray();
                if (frozen.Length == 0)
                {
                    if (settled.Length > 0)
                    {
                        var receipt = new FolderFlagReceipt(Guid.NewGuid(), box, running.Folder, observed.Epoch,
                            observed.Ceiling, settled, unread, "ServerApplied", DateTimeOffset.UtcNow, null);
                        await _catalog.SaveFolderFlagReceiptAsync(receipt, CancellationToken.None).ConfigureAwait(false);
                        await FinishFolderFlagReceiptCoreAsync(receipt).ConfigureAwait(false);
                    }
                    await FinishRuleJobAsync(box, running, 0, token).ConfigureAwait(false);
                    return;
                }
                execution = new RuleFlagExecution(running.Id, box, running.Folder, observed.Epoch,
                    observed.Ceiling, frozen, unread, [], "Started");
                await _catalog.SaveRuleFlagExecutionAsync(execution, token).ConfigureAwait(false);
            }
            if (execution.State == "ServerApplied" && execution.FlagOperation is { } pending &&
                await _catalog.RuleFolderFlagReceiptAsync(box, pending, token).ConfigureAwait(false) is { } left)
                await FinishFolderFlagReceiptCoreAsync(left).ConfigureAwait(false);
            else if (execution.State != "Completed")
            {
                var membership = new FolderActionMembership(execution.Folder, execution.Epoch, execution.Ceiling,
                    DateTimeOffset.UtcNow, execution.FrozenUids, null, null);
                var receipt = new FolderFlagReceipt(Guid.NewGuid(), box, execution.Folder, execution.Epoch,
                    execution.Ceiling, settled.Length > 0 ? settled : execution.FrozenUids, unread, "ServerApplied",
                    DateTimeOffset.UtcNow, null);
                var gate = ActionGate(box);
                await gate.WaitAsync(token).ConfigureAwait(false);
                try
                {
                    foreach (var group in execution.FrozenUids.Chunk(Math.Max(1, transport.MaximumCommandBatch)))
                    {
                        RequireSession(box, session);
                        await transport.SetFolderReadBatchAsync(membership, group, unread, token).ConfigureAwait(false);
                    }
                    await _catalog.SaveFolderFlagReceiptAsync(receipt, CancellationToken.None).ConfigureAwait(false);
                    execution = execution with { State = "ServerApplied", AppliedUids = execution.FrozenUids, FlagOperation = receipt.Operation };
                    await _catalog.SaveRuleFlagExecutionAsync(execution, CancellationToken.None).ConfigureAwait(false);
                    _folderFlagRecoveryNeeded[box.Id] = 0;
                    await FinishFolderFlagReceiptCoreAsync(receipt).ConfigureAwait(false);
                    _folderFlagRecoveryNeeded.TryRemove(box.Id, out _);
                }
                finally { gate.Release(); }
            }
            if (execution.State != "Completed")
                await _catalog.SaveRuleFlagExecutionAsync(execution with
                    { State = "Completed", AppliedUids = execution.FrozenUids }, CancellationToken.None).ConfigureAwait(false);
            NotifyUserActionHeaders(box, true);
            await FinishRuleJobAsync(box, running, execution.FrozenUids.Length, token).ConfigureAwait(false);
        }
        catch (ProviderMailboxException error) when (!token.IsCancellationRequested)
        {
            if (running.Attempts >= 3)
            {
                await _catalog.FinishRuleJobAsync(box, running, "NeedsAttention", 0, 0, error.Code, token).ConfigureAwait(false);
                RaiseRulesChanged();
            }
            else
                await _catalog.RetryRuleJobAsync(box, running, DateTimeOffset.UtcNow.AddMinutes(1), error.Code, token).ConfigureAwait(false);
        }
    }

    private async Task FinishRuleJobAsync(ProviderMailbox box, MailRuleJob running, int completed, CancellationToken token)
    {
        await _catalog.FinishRuleJobAsync(box, running, "Completed", completed, running.Uids.Length - completed, null, token)
            .ConfigureAwait(false);
        RaiseRulesChanged();
    }
}
