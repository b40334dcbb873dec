/*
 * Owns the application's mail services, fills in defaults for optional ones, runs background
 * resume work and disposes everything once. When resume-on-startup is set,
 * StartBackgroundServicesAsync resumes the saved account and then the database archive. A later
 * archive Changed event that finds the archive ready schedules one extra database resume after
 * that startup finishes. Failures other than cancellation or archive exceptions set a notice and
 * raise BackgroundStartupChanged. DisposeAsync unhooks the event, cancels and awaits background
 * work, then disposes each distinct service and gathers errors into one AggregateException.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SelveNex.ArchiveRead;
using SelveNex.ArchiveUpload;
using SelveNex.Accounts;
using SelveNex.Intelligence;
using SelveNex.Providers;
using SelveNex.Archives;
using SelveNex.Rules;
using SelveNex.Responders;
using SelveNex.Shell;
using SelveNex.Themes;
using SelveNex.Workspace;

namespace SelveNex.Composition;

internal sealed class MailApplicationServices : IAsyncDisposable
{
    /// <summary>
    /// Five core services are required. The account session, archive status, provider factory and
    /// database archive fall back to preview, offline or disabled implementations. Archives,
    /// authorization sessions, rule authoring, responders and startup registration stay null when
    /// omitted.
    /// </summary>
    public MailApplicationServices(
        IMailboxDataSource mailbox,
        IEmailIntelligenceSearch search,
        IMailComposerSessionFactory composers,
        IMailAppearancePreferencesStore appearancePreferences,
        IMailThemePreferenceStore themePreferences,
        IMailAccountSession? accountSession = null,
        IMailArchiveStatusSource? archiveStatus = null,
        IProviderMailboxManagerFactory? providerMailboxes = null,
        PortableArchiveService? archives = null,
        IMailboxDatabaseArchive? databaseArchive = null,
        IMailCaptureAuthorizationSession? captureAuthorization = null,
        IRuleAuthoringService? ruleAuthoring = null,
        IMailRulesAuthorizationSession? rulesAuthorization = null,
        MailResponderCoordinator? responders = null,
        IMailResponderAuthorizationSession? responderAuthorization = null,
        bool resumeSavedAccountOnStartup = false,
        IMailStartupRegistration? startupRegistration = null,
        IMailAiSettingsStore? aiSettings = null,
        MailAiService? aiService = null)
    {
        Mailbox = mailbox ?? throw new ArgumentNullException(nameof(mailbox));
        Search = search ?? throw new ArgumentNullException(nameof(search));
        Composers = composers ?? throw new ArgumentNullException(nameof(composers));
        AppearancePreferences = appearancePreferences ?? throw new ArgumentNullException(nameof(appearancePreferences));
        ThemePreferences = themePreferences ?? throw new ArgumentNullException(nameof(themePreferences));
        AccountSession = accountSession ?? new PreviewMailAccountSession();
        ArchiveStatus = archiveStatus ?? new OfflineMailArchiveStatusSource();
        ProviderMailboxes = providerMailboxes ?? new DisabledMailboxManagerFactory();
        Archives = archives;
        DatabaseArchive = databaseArchive ?? new DisabledMailboxDatabaseArchive();
        CaptureAuthorization = captureAuthorization;
        RuleAuthoring = ruleAuthoring;
        RulesAuthorization = rulesAuthorization;
        Responders = responders;
        ResponderAuthorization = responderAuthorization;
        StartupRegistration = startupRegistration;
        // The AI service shares the resolved account session and the given responder
        // authorization, and aiSettings is ignored when aiService is supplied.
        Ai = aiService ?? new MailAiService(aiSettings ?? new MemoryMailAiSettingsStore(), AccountSession, responderAuthorization);
        _resumeSavedAccountOnStartup = resumeSavedAccountOnStartup;
        // Without resume-on-startup or an archive service, ArchiveReady is never hooked and never
        // runs.
        if (_resumeSavedAccountOnStartup && Archives is not null) Archives.Changed += ArchiveReady;
    }

    public IMailboxDataSource Mailbox { get; }
    public IEmailIntelligenceSearch Search { get; }
    public IMailComposerSessionFactory Composers { get; }
    public IMailAppearancePreferencesStore AppearancePreferences { get; }
    public IMailThemePreferenceStore ThemePreferences { get; }
    public IMailAccountSession AccountSession { get; }
    public IMailArchiveStatusSource ArchiveStatus { get; }
    public IProviderMailboxManagerFactory ProviderMailboxes { get; }
    public PortableArchiveService? Archives { get; }
    public IMailboxDatabaseArchive DatabaseArchive { get; }
    public IMailCaptureAuthorizationSession? CaptureAuthorization { get; }
    public IRuleAuthoringService? RuleAuthoring { get; }
    public IMailRulesAuthorizationSession? RulesAuthorization { get; }
    public MailResponderCoordinator? Responders { get; }
    internal MailAiService Ai { get; }
    public IMailResponderAuthorizationSession? ResponderAuthorization { get; }
    internal IMailStartupRegistration? StartupRegistration { get; }
    /// <summary>
    /// Stays null until a background failure sets it, and every failure sets the same text.
    /// </summary>
    internal string? BackgroundStartupNotice { get; private set; }
    internal event EventHandler? BackgroundStartupChanged;
    private void ReportBackgroundStartupFailure()
    {
        BackgroundStartupNotice = "Automatic IxberexAI startup could not finish. " +
            "Open Manage mailboxes to check database saving, or resume your saved sign-in from " +
            "File → IxberexAI account. Saved mail is preserved.";
        // Handler exceptions are swallowed, so a throwing subscriber cannot fault the background
        // task that is reporting the failure.
        try { BackgroundStartupChanged?.Invoke(this, EventArgs.Empty); }
        catch { }
    }
    private readonly CancellationTokenSource _backgroundLifetime = new();
    private readonly bool _resumeSavedAccountOnStartup;
    private Task? _backgroundStartup;
    private Task? _archiveReadyResume;
    /// <summary>
    /// A 0/1 flag flipped through Interlocked.Exchange, so at most one archive-ready resume is
    /// scheduled per instance.
    /// </summary>
    private int _archiveReadyScheduled;
    private Task? _disposeTask;

    /// <summary>
    /// ??= caches the first task, so repeat calls return it and start no new work. With resume off,
    /// the field becomes a completed task.
    /// </summary>
    internal Task StartBackgroundServicesAsync() => _backgroundStartup ??= _resumeSavedAccountOnStartup
        ? Task.Run(async () =>
        {
            // Cancellation and archive exceptions end the task quietly, while anything else
            // records the startup notice.
            try
            {
                // Only sessions implementing the startup interface resume a saved sign-in, but the
                // database resume below always runs.
                if (AccountSession is IMailStartupAccountSession startupAccount)
                    await startupAccount.ResumeSavedAsync(_backgroundLifetime.Token).ConfigureAwait(false);
                await DatabaseArchive.ResumeAsync(_backgroundLifetime.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { }
            catch (PortableArchiveException) { }
            catch { ReportBackgroundStartupFailure(); }
        })
        : Task.CompletedTask;

    private void ArchiveReady(object? sender, EventArgs args)
    {
        // Events are ignored before startup began, after disposal started, or while the archive is
        // not ready. The exchange is checked last, so an early not-ready event does not use up the
        // single slot.
        if (_backgroundStartup is null || _backgroundLifetime.IsCancellationRequested || Archives?.State.IsReady != true
            || Interlocked.Exchange(ref _archiveReadyScheduled, 1) != 0)
            return;
        _archiveReadyResume = Task.Run(async () =>
        {
            // Waiting on the initial startup keeps this database resume from running alongside the
            // first one, and the wait also ends on cancellation.
            try { await _backgroundStartup.WaitAsync(_backgroundLifetime.Token).ConfigureAwait(false); await DatabaseArchive.ResumeAsync(_backgroundLifetime.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { }
            catch (PortableArchiveException) { }
            catch { ReportBackgroundStartupFailure(); }
        });
    }

    /// <summary>
    /// The first call creates the cleanup task and later calls share it, so cleanup runs once and
    /// every caller sees the same outcome.
    /// </summary>
    public ValueTask DisposeAsync() => new(_disposeTask ??= DisposeCoreAsync());

    private async Task DisposeCoreAsync()
    {
        // Unhooking here, together with the cancellation check in ArchiveReady, keeps new resume
        // tasks from starting during teardown.
        if (Archives is not null) Archives.Changed -= ArchiveReady;
        _backgroundLifetime.Cancel();
        // Background tasks finish before the services they use are disposed, and their errors are
        // ignored.
        foreach (var startup in new Task?[] { _backgroundStartup, _archiveReadyResume })
            if (startup is not null) try { await startup.ConfigureAwait(false); } catch { }
        // The set uses reference equality, so one object passed in two roles is disposed once even
        // if its type overrides Equals.
        var released = new HashSet<object>(ReferenceEqualityComparer.Instance);
        var failures = new List<Exception>();
        // AI, responder and rule services go first, the providers and archives near the end, and
        // the preference stores last.
        foreach (var resource in new object?[]
        {
            Ai, Responders, ResponderAuthorization, RuleAuthoring, RulesAuthorization,
            DatabaseArchive, CaptureAuthorization,
            ArchiveStatus, AccountSession, Composers, Search, Mailbox, ProviderMailboxes, Archives,
            AppearancePreferences, ThemePreferences
        })
        {
            if (resource is null || !released.Add(resource)) continue;
            try
            {
                // Async disposal is preferred when a resource implements both interfaces.
                if (resource is IAsyncDisposable asyncResource) await asyncResource.DisposeAsync();
                else if (resource is IDisposable disposable) disposable.Dispose();
            }
            catch (Exception ex)
            {
                // One failing resource does not stop the remaining ones from being released.
                failures.Add(ex);
            }
        }
        // The source is disposed only after the tasks observing its token have finished.
        _backgroundLifetime.Dispose();
        // Thrown only after every resource was tried, and because the task is cached, later
        // DisposeAsync calls rethrow the same failure.
        if (failures.Count > 0) throw new AggregateException("Mail service cleanup failed.", failures);
    }
}
