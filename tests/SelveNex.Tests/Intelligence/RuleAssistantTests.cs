/*
 * Tests the rule assistant's access gating and its proposal flow. SignedInAsync signs an account
 * in and opens a rules session beside it. Unless told not to, it authorizes the rules permission
 * through the password dialog session. It returns the authoring service, a Subscribe callback that
 * turns on the paid feature for this account, and the sessions the caller must dispose. Rule
 * builds a base rule, and Ask wraps a draft's current rule, its edit revision and a prompt into a
 * request with a fixed folder list.
 */
using System.Net.Http.Headers;
using SelveNex.Accounts;
using SelveNex.Rules;
using SelveNex.Shell;
using SelveNex.Tests.Accounts;

namespace SelveNex.Tests.Intelligence;

/// <summary>
/// The AI rule assistant as MailCompositionRoot.CreateReal builds it (HttpRuleAuthoringService on
/// the account and its rules permission, authorized through the password dialog's session as
/// MailWindow asks for it), against the rule authoring stand-in, where AI rules are a paid feature
/// each test turns on for its own account.
/// </summary>
public sealed class RuleAssistantTests
{
    /// <summary>
    /// Owned lists the rules session before the account, and the callers' foreach disposes them in
    /// that order. The service is disposed separately by each test's using.
    /// </summary>
    private static async Task<(HttpRuleAuthoringService Service, Func<Task> Subscribe, IAsyncDisposable[] Owned)> SignedInAsync(TempFolder temp, bool authorize = true)
    {
        var (account, email, password) = await MailAccountSessionTests.SignedInAsync(temp);
        var rules = new SharedMailRulesSession(account, new MailOAuthTransport(rulesChoice: true),
            new ProtectedMailRefreshTokenStore(temp["rules-refresh-v1.protected"], rulesChoice: true));
        var subject = account.Profile!.Subject;
        // With authorize false the rules session never gets access, which GetCapabilityAsync then
        // reports as SignInRequired.
        if (authorize) await new AiPermissionAuthorizationDialogSession(rules, subject, email).SignInWithPasswordAsync(email, password);
        // Subscribe posts with the rules session's current bearer token, so it needs the
        // authorized session. EnsureSuccessStatusCode turns a refused subscription into a test
        // failure.
        async Task Subscribe()
        {
            using var http = new HttpClient();
            using var request = new HttpRequestMessage(HttpMethod.Post, "https://mail-api.example/_test/rules/subscription");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", (await rules.GetAccessAsync(subject, default))!.Token);
            (await http.SendAsync(request)).EnsureSuccessStatusCode();
        }
        return (new HttpRuleAuthoringService(account, rules), Subscribe, [rules, account]);
    }

    private static MailRule Rule() => new(Guid.NewGuid(), 3, "Tidy", Guid.NewGuid(), Guid.NewGuid(), "INBOX",
        MailRuleTrigger.AfterVisitAndLeave, MailRuleAction.MarkRead, Enabled: true);

    /// <summary>
    /// The request carries the draft's EditRevision at the time of asking, which TryApplyProposal
    /// later compares against the draft.
    /// </summary>
    private static RuleAuthoringRequest Ask(MailRuleDraft draft, string prompt) => new(Guid.NewGuid(), Guid.NewGuid(),
        draft.EditRevision, prompt, RuleAuthoringDraft.FromRule(draft.Current), ["INBOX", "Archive", "Archive/Bills"]);

    [Fact]
    public async Task CapabilityNeedsThePermissionAndThePaidFeature()
    {
        using var temp = new TempFolder();
        var (unauthorized, _, owned) = await SignedInAsync(temp, authorize: false);
        Assert.Equal(RuleAuthoringAccess.SignInRequired, (await unauthorized.GetCapabilityAsync(default)).Access);
        foreach (var item in owned) await item.DisposeAsync();

        using var second = new TempFolder();
        var (service, subscribe, mine) = await SignedInAsync(second);
        using var _ = service;
        Assert.Equal(RuleAuthoringAccess.SubscriptionRequired, (await service.GetCapabilityAsync(default)).Access);
        var draft = new MailRuleDraft(Rule());
        // Before the feature is turned on, a proposal is refused with a RuleAuthoringException
        // coded subscription_required rather than answered with a status.
        var refused = await Assert.ThrowsAsync<RuleAuthoringException>(() => service.ProposeAsync(Ask(draft, "Mark mail from a@b.example read"), default));
        Assert.Equal("subscription_required", refused.Code);
        await subscribe();
        Assert.Equal(RuleAuthoringAccess.Available, (await service.GetCapabilityAsync(default)).Access);
        foreach (var item in mine) await item.DisposeAsync();
    }

    [Fact]
    public async Task AProposalBecomesAnUndoableDraftEdit()
    {
        using var temp = new TempFolder();
        var (service, subscribe, owned) = await SignedInAsync(temp);
        using var _ = service;
        await subscribe();
        var original = Rule();
        var draft = new MailRuleDraft(original);

        // A vague prompt yields a Clarification status and no proposal, so there is nothing to
        // apply.
        var unclear = await service.ProposeAsync(Ask(draft, "Please tidy things up"), default);
        Assert.Equal((RuleAuthoringOutcome.Clarification, null), (unclear.Status, unclear.Proposal));

        var request = Ask(draft, "Mark mail from billing@vendor.example with \"Invoice\" in Archive/Bills as unread");
        var response = await service.ProposeAsync(request, default);
        Assert.Equal(RuleAuthoringOutcome.Proposal, response.Status);
        var proposal = response.Proposal!.ToRule(draft.Current);
        // The proposal is turned into a rule on top of the current draft, and it applies because
        // the request's revision still matches.
        Assert.True(draft.TryApplyProposal(request.EditRevision, proposal));
        Assert.Equal(proposal, draft.Current);
        Assert.NotEqual(original, draft.Current);
        // A second apply with the same old revision is refused, because the first apply moved the
        // draft on. Undo then brings back the original rule.
        Assert.False(draft.TryApplyProposal(request.EditRevision, proposal));
        Assert.True(draft.Undo());
        Assert.Equal(original, draft.Current);
        foreach (var item in owned) await item.DisposeAsync();
    }
}
