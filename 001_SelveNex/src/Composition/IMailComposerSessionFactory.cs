/*
 * Creates email composer sessions, and lets a factory postpone its real work until a preparation
 * step finishes. The interface's default members describe a factory that is ready at once:
 * PrepareAsync returns the same factory and there is no label or reply source.
 * PreparingComposerFactory is the deferred kind: Create throws, and callers must await
 * PrepareAsync and call Create on the factory it returns. MailComposerSession wraps a draft
 * workspace built from the seed and host, and releases the session and then the host when
 * disposed.
 */
using Ixberex.Editor.Email.Composer;
using SelveNex.Intelligence;
using SelveNex.Preview;

namespace SelveNex.Composition;

/// <summary>
/// Creates mailbox composer sessions.
/// </summary>
internal interface IMailComposerSessionFactory
{
    MailComposerSession Create(ComposerPreviewScenario scenario);

    /// <summary>
    /// This default means callers can always await PrepareAsync and then call Create on the result,
    /// whichever kind of factory they hold.
    /// </summary>
    public Task<IMailComposerSessionFactory> PrepareAsync(CancellationToken token)
        => Task.FromResult<IMailComposerSessionFactory>(this);

    /// <summary>
    /// Null means there is no preparation step; PreparingComposerFactory returns its label here
    /// instead.
    /// </summary>
    public string? PreparingLabel => null;

    public MailAiSource? ReplySource => null;
}

/// <summary>
/// The label and the prepare delegate are supplied by the caller, and the factory that prepare
/// produces is the one that can create sessions.
/// </summary>
internal sealed class PreparingComposerFactory : IMailComposerSessionFactory
{
    private readonly string label;
    private readonly Func<CancellationToken, Task<IMailComposerSessionFactory>> prepare;

    public PreparingComposerFactory(
        string label,
        Func<CancellationToken, Task<IMailComposerSessionFactory>> prepare)
    {
        this.label = label;
        this.prepare = prepare;
    }

    public string? PreparingLabel => label;

    public Task<IMailComposerSessionFactory> PrepareAsync(CancellationToken token)
        => prepare(token);

    public MailComposerSession Create(ComposerPreviewScenario scenario)
        => throw new InvalidOperationException(
            "Prepare the original message before creating the draft.");
}

internal sealed class MailComposerSession : IAsyncDisposable
{
    /// <summary>
    /// Holds the first disposal task, so repeated or concurrent DisposeAsync calls await the same
    /// work instead of disposing twice.
    /// </summary>
    private Task? _disposeTask;
    public MailComposerSession(
        EmailDraftSeed seed,
        IEmailComposerHost host,
        bool isPreview = false,
        IComposerReferenceNotes? referenceNotes = null)
    {
        ArgumentNullException.ThrowIfNull(seed);
        ArgumentNullException.ThrowIfNull(host);
        Session = new EmailComposerSession(new EmailDraftWorkspace(seed), host);
        IsPreview = isPreview;
        ReferenceNotes = referenceNotes ?? new PreviewComposerReferenceNotes();
    }

    public EmailComposerSession Session { get; }
    public bool IsPreview { get; }
    internal IComposerReferenceNotes ReferenceNotes { get; }

    public ValueTask DisposeAsync()
        => new(_disposeTask ??= DisposeCoreAsync());

    private async Task DisposeCoreAsync()
    {
        try
        {
            await Session.DisposeAsync();
        }
        finally
        {
            // This runs in finally, so the host is released even if disposing the session throws;
            // a host that supports both interfaces is disposed asynchronously.
            switch (Session.Host)
            {
                case IAsyncDisposable asyncDisposable:
                    await asyncDisposable.DisposeAsync();
                    break;
                case IDisposable disposable:
                    disposable.Dispose();
                    break;
            }
        }
    }
}
