/*
 * Describes one mail item for AI reply work and the mutable per-row state a review list binds to.
 * The work item fetches its source and optional composer factory lazily through delegates. The row
 * tracks generated text, draft, save serialization and send progress, and exposes only Subject and
 * a notifying Status to bindings.
 */
using System.ComponentModel;
using SelveNex.Composition;
using SelveNex.Intelligence;

namespace SelveNex.Shell;

// Volatile work: subject plus lazy complete one-shot source; no IMAP envelope/flag/new-mail notification is retained.
internal sealed record MailAiWorkItem(
    string Id, string Subject, Func<CancellationToken, Task<MailAiSource>> ReadAsync,
    Func<CancellationToken, Task<IMailComposerSessionFactory>>? ReplyAsync = null);
/// <summary>
/// Apart from Status, field changes raise no PropertyChanged, so bound views refresh only through
/// Status.
/// </summary>
internal sealed class MailAiReviewRow(MailAiWorkItem item) : INotifyPropertyChanged {
    private string _status = "Waiting to generate";
    internal MailAiWorkItem Item { get; } = item;
    internal MailAiSource? Source;
    internal MailComposerSession? Draft;
    internal string Text = "", Notes = "", Language = "", Recipients = "";
    internal bool Sent, Queued, Sending, SendAttempted;
    /// <summary>
    /// Holds one permit, so only one save runs at a time for this row.
    /// </summary>
    internal readonly SemaphoreSlim SaveGate = new(1, 1);
    internal CancellationTokenSource? EditSave;
    internal Task PendingSave = Task.CompletedTask;
    public string Subject => Item.Subject;
    public string Status {
        get => _status;
        internal set { _status = value; PropertyChanged?.Invoke(this, new(nameof(Status))); }
    }
    /// <summary>
    /// True only when text and a draft exist and no send is done, running, or already attempted.
    /// </summary>
    internal bool Ready => Text.Length > 0 && !Sent && !Sending && !SendAttempted && Draft is not null;
    public event PropertyChangedEventHandler? PropertyChanged;
}
