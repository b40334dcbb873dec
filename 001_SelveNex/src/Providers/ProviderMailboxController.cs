namespace SelveNex.Providers;

using System.Text.Json;
using SelveNex.Responders;
using SelveNex.Rules;

/// <summary>The exact same-session responder activation awaiting its queued scan ordering.</summary>
/// <param name="Mailbox">The exact workspace-owned mailbox that persists the capture status.</param>
/// <param name="Activation">The saved snapshot, publication, cursor state, and rule lease reserved by the engine.</param>
internal sealed record ResponderCapture(ProviderMailbox Mailbox, ResponderActivation Activation);

/// <summary>Authenticated rule-only candidate and included-state predicate totals.</summary>
/// <param name="Matching">Folder-diverse candidates matching every included state predicate.</param>
/// <param name="Known">Candidates whose bounded included state predicates could be evaluated.</param>
/// <param name="Complete">A bounded complete stream of every persisted cached metadata header batch.</param>
internal sealed record MailRulePreview(int Matching, int Known, bool Complete);
