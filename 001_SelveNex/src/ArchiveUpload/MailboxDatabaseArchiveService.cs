/*
 * Runs database archive uploads for each mailbox. It reads the saved database selection through
 * the provider mailbox manager, checks bindings and consent with the capture API, and runs a
 * background loop per mailbox that queues retained originals and uploads them in small parallel
 * batches. Per-mailbox state sits in concurrent dictionaries keyed by mailbox id and is pushed out
 * as MailboxDatabaseState and FolderDatabaseState snapshots through Changed. Enable, disable,
 * retry and removal pause scheduling, cancel the worker, wait for it and then take a per-mailbox
 * gate semaphore, which each upload pass also holds. Identity and retention changes clear caches
 * and queue a coalesced resume that restarts workers for enabled mailboxes.
 */
using System.Security.Cryptography;
using System.Collections.Concurrent;
using System.Text.Json;
using SelveNex.ArchiveRead;
using System.Linq;
using SelveNex.Accounts;
using SelveNex.Archives;
using SelveNex.LocalStore;
using SelveNex.Providers;

namespace SelveNex.ArchiveUpload;
internal sealed class MailboxDatabaseArchiveService : IMailboxDatabaseArchive, IAsyncDisposable
{
    /// <summary>
    /// Token returned by PauseScheduling. The Interlocked exchange clears the callback before
    /// invoking it, so a second or concurrent Dispose never runs the release twice.
    /// </summary>
    private sealed class SchedulingPause(
        Action release) : IDisposable
    {
        public void Dispose() => Interlocked.Exchange(ref release, null)?.Invoke();
    }
    /// <summary>
    /// Per-mailbox upload bookkeeping for one ArchiveUploadTarget. RunScheduledPassAsync reuses it
    /// while the target stays equal and replaces it when the target changes. IsCurrentRun compares
    /// by reference, so a replaced run stops publishing. Sync guards Rows, SizeExclusions,
    /// Projected and the projection and progress fields.
    /// </summary>
    private sealed class UploadRun
    {
        public readonly object Sync = new();
        public readonly ArchiveUploadTarget Target;
        /// <summary>
        /// Position in the walk over capture candidates, taken from NextBeforeSequence. Null means
        /// the next advancing read starts from the first page, and a null result means the walk
        /// reached its end.
        /// </summary>
        public long? CaptureCursor;
        /// <summary>
        /// Hex SHA-256 of the sorted folder path and parent list. When this changes, CaptureCursor
        /// is reset so the candidate walk restarts under the new folder layout.
        /// </summary>
        public string? EvidenceSignature;
        /// <summary>
        /// Source folder of the last item in the previous batch. It is handed to
        /// ArchiveUploadSchedule.Select on the next pass.
        /// </summary>
        public string? LastFolder;
        /// <summary>
        /// How long RunLoopAsync waits before the next pass. Each pass first sets it to 5 seconds,
        /// so a pass that fails partway leaves that default.
        /// </summary>
        public TimeSpan NextDelay = TimeSpan.Zero;
        /// <summary>
        /// Latest upload-status snapshot keyed by UploadId. It is replaced after each store read
        /// and patched in place when an item reaches original_retained, so progress can be
        /// published between reads.
        /// </summary>
        public Dictionary<Guid, LocalArchiveUploadStatus> Rows = [];
        public IReadOnlyDictionary<string, ArchiveCaptureSizeCounts> SizeExclusions = new Dictionary<string, ArchiveCaptureSizeCounts>();
        /// <summary>
        /// Upload ids that the reader last reported with projection state "completed". It is only
        /// read when HasProjectionObservation is true.
        /// </summary>
        public readonly HashSet<Guid> Projected = [];
        public bool HasProjectionObservation;
        /// <summary>
        /// Earliest time for the next projection poll. It is set one minute ahead and only enforced
        /// while automatic uploads are on.
        /// </summary>
        public DateTimeOffset NextProjectionCheck;
        public Task? ProjectionTask;
        public string? ProjectionNotice;
        /// <summary>
        /// Throttle for non-forced progress publications: at most one per second.
        /// </summary>
        public DateTimeOffset NextProgress;
        public UploadRun(ArchiveUploadTarget target) => Target = target;
    }
    private readonly IProviderMailboxManagerFactory _managers;
    private readonly IMailAccountSession _identity;
    private readonly IArchiveCaptureApi _api;
    private readonly IArchiveIngestionTransport _transport;
    private readonly PacedArchiveIngestionTransport _pacedTransport;
    private readonly ArchiveRead.IMailArchiveReader? _reader;
    /// <summary>
    /// First manager opened through ManagerAsync. It is kept so DisposeAsync can unsubscribe
    /// RetentionChanged.
    /// </summary>
    private ProviderMailboxManager? _manager;
    private readonly bool _automaticUploads;
    /// <summary>
    /// Set to 1 while a ResumeAfterIdentityAsync task is posted, so only one resume task runs at a
    /// time.
    /// </summary>
    private int _resumePosted;
    /// <summary>
    /// Set whenever another resume is requested. The running resume loop repeats while it is set.
    /// </summary>
    private int _resumeAgain;
    /// <summary>
    /// Error notice from the last failed ResumeAsync. CachedState shows it for mailboxes with no
    /// published state.
    /// </summary>
    private string? _resumeNotice;
    private bool _disposed;
    private long _nextProjectionTask;
    private long _nextPass;
    /// <summary>
    /// Cancelled only in DisposeAsync. It is linked into every worker and mailbox operation token.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private readonly ConcurrentDictionary<Guid, MailboxDatabaseState> _states = [];
    private readonly ConcurrentDictionary<Guid, CancellationTokenSource> _workers = [];
    private readonly ConcurrentDictionary<Guid, Task> _tasks = [];
    /// <summary>
    /// One single-slot semaphore per mailbox. Selection changes, removal and each upload pass hold
    /// it, so they never overlap for the same mailbox.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, SemaphoreSlim> _gates = [];
    private Task _resumeTask = Task.CompletedTask;
    private readonly ConcurrentDictionary<(Guid Mailbox, string Folder), FolderDatabaseState> _folderStates = [];
    /// <summary>
    /// Removed mailbox ids. Entries are only added in this class, so once a mailbox is marked it
    /// can never be started again by this instance.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, byte> _retiring = [];
    /// <summary>
    /// Per-mailbox cancellation sources linked into every operation and worker for that mailbox.
    /// StopMailboxOperations cancels one on removal.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, CancellationTokenSource> _mailboxStops = [];
    /// <summary>
    /// Two upload slots shared by all mailboxes. Together with the per-batch parallelism of 2, this
    /// caps concurrent uploads across the whole service at two.
    /// </summary>
    private readonly SemaphoreSlim _uploadSlots = new(2);
    private readonly ConcurrentDictionary<Guid, UploadRun> _scheduleRuns = new();
    /// <summary>
    /// Count of control operations in progress per mailbox. While an entry exists, Start and
    /// ResumeAsync leave the mailbox alone.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, int> _controlOperations = new();
    /// <summary>
    /// Marks a Start request that arrived while the worker was cancelled but still exiting. The
    /// loop's finally turns the mark into a queued resume.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, byte> _requestedRestarts = [];
    /// <summary>
    /// Folder most recently enabled by the user. A pass favours it until a batch contains one of
    /// its items.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, string> _preferredFolders = new();
    /// <summary>
    /// Projection and pass tasks keyed by a running counter, so DisposeAsync can await them. Each
    /// task's continuation removes its own entry.
    /// </summary>
    private readonly ConcurrentDictionary<long, Task> _projectionTasks = new();
    private readonly ConcurrentDictionary<long, Task> _activePasses = new();
    internal MailboxDatabaseArchiveService(
        IProviderMailboxManagerFactory managers,
        IMailAccountSession identity,
        IArchiveCaptureApi api,
        IArchiveIngestionTransport transport,
        ArchiveRead.IMailArchiveReader? reader = null,
        bool automaticUploads = true)
    {
        _managers = managers; _identity = identity; _api = api;
        // Scheduled passes and projection checks send requests through the paced wrapper. The raw
        // transport is kept so disposal can release it.
        _transport = transport; _pacedTransport = new PacedArchiveIngestionTransport(transport);
        _reader = reader;
        _automaticUploads = automaticUploads;
        _identity.Changed += IdentityChanged;
    }
    public bool IsConfigured => true;
    public event EventHandler? Changed;
    /// <summary>
    /// Returns the last published state. When none exists, it returns an all-off state whose notice
    /// is either the default off text or the pending resume-failure notice.
    /// </summary>
    public MailboxDatabaseState CachedState(Guid mailbox) =>
        _states.GetValueOrDefault(mailbox) ?? (_resumeNotice is null
            ? new MailboxDatabaseState(false, false, false, false, false, 0, 0, 0, null, 0,
                "Database storage is off for this mailbox.",
                false,
                false,
                default)
            : new MailboxDatabaseState(false, false, false, false, false, 0, 0, 0, null, 0, _resumeNotice,
                false, false, default));
    /// <summary>
    /// Equality with the stored state suppresses duplicate Changed events. Exceptions from handlers
    /// are swallowed so a subscriber cannot break the upload or control path.
    /// </summary>
    private void Publish(Guid id, MailboxDatabaseState state)
    {
        if (_states.TryGetValue(id, out var previous) && previous == state) return;
        _states[id] = state;
        try { Changed?.Invoke(this, EventArgs.Empty); } catch { }
    }
    /// <summary>
    /// Throws sign_in_required when no profile is signed in.
    /// </summary>
    private string Subject() => _identity.Profile?.Subject ?? throw new DatabaseArchiveException("sign_in_required", false);
    /// <summary>
    /// Opens the manager on every call, but subscribes to retention changes only when no manager
    /// had been recorded yet. This keeps the handler from being attached repeatedly.
    /// </summary>
    private async Task<ProviderMailboxManager> ManagerAsync(CancellationToken token)
    {
        var manager = await _managers.OpenAsync(token);
        if (Interlocked.CompareExchange(ref _manager, manager, null) is null)
            manager.RetentionChanged += RetainedChanged;
        return manager;
    }
    /// <summary>
    /// Rebuilds the mailbox state from the saved selection, the service bindings and the consent.
    /// Only DatabaseArchiveException is turned into a published error state, and cancellation is
    /// rethrown.
    /// </summary>
    public async Task<MailboxDatabaseState> RefreshAsync(ProviderMailbox mailbox, CancellationToken token)
    {
        // Kept outside the try so the error path can still report whether the selection was
        // enabled.
        MailboxDatabaseSelection? staleSelection = null;
        try
        {
            using var operation = MailboxOperation(mailbox, token);
            token = operation.Token;
            var manager = await RequireActiveMailboxAsync(mailbox, token);
            var selection = await manager.DatabaseSelectionAsync(mailbox, token);
            staleSelection = selection;
            var subject = Subject();
            if (selection is not null && selection.Subject != subject) throw new DatabaseArchiveException("different_account", false);
            var bindings = await BindingsForSelectionAsync(mailbox, subject, selection, token);
            // Rechecks after the awaits above, because the signed-in account can change while
            // requests are in flight.
            RequireCurrentSubject(subject);
            // No saved selection and no matching legacy binding means the mailbox was never
            // enrolled. The returned state offers enrollment, or asks for a subscription when
            // storage is unavailable.
            if (selection is null && !LegacyMatches(mailbox, bindings).Any())
            {
                var enrollment = CachedState(mailbox.Id) with
                {
                    Enabled = false,
                    Available = bindings.DatabaseStorageAvailable,
                    Eligible = false, EnrollmentNeeded = true, AuthorizationNeeded = false,
                    NeedsAttention = !bindings.DatabaseStorageAvailable,
                    Notice = bindings.DatabaseStorageAvailable
                        ? "Choose Enable to set up a private database archive for this mailbox."
                        : Describe("subscription_required")
                };
                Publish(mailbox.Id, enrollment);
                return enrollment;
            }
            var binding = SelectBinding(mailbox, bindings, selection);
            var consent = await _api.ConsentAsync(subject, binding, token);
            RequireCurrentSubject(subject);
            // A withdrawal that is not yet confirmed takes precedence in the notice, so Retry can
            // finish it.
            var state = CachedState(mailbox.Id) with
            {
                Enabled = selection?.Enabled == true,
                Available = consent.DatabaseStorageAvailable,
                NeedsAttention = selection?.Enabled == true && (!consent.DatabaseStorageAvailable || !consent.Eligible),
                Eligible = consent.Eligible, EnrollmentNeeded = false, AuthorizationNeeded = false,
                Notice = selection?.WithdrawalPending == true
                    ? "Uploads are paused on this PC. Retry to confirm withdrawal with the service."
                    : !consent.DatabaseStorageAvailable ? "A database archive subscription is required. Your local archive is available independently."
                    : selection?.Enabled == true ? "Database saving is selected for this mailbox." : "Database storage is off for this mailbox."
            };
            Publish(mailbox.Id, state);
            return state;
        }
        catch (OperationCanceledException) { throw; }
        catch (DatabaseArchiveException error)
        {
            // Removal is reported as not enabled, not running and not needing attention. Every
            // other code keeps the enabled flag and asks for attention, and the sign-in codes also
            // set AuthorizationNeeded.
            var cached = CachedState(mailbox.Id);
            var state = cached with
            {
                Enabled = error.Code != "mailbox_removed" && (staleSelection?.Enabled ?? cached.Enabled),
                Running = error.Code != "mailbox_removed" && cached.Running,
                Available = false, NeedsAttention = error.Code != "mailbox_removed",
                AuthorizationNeeded = error.Code is "authorization_required" or "sign_in_required",
                Notice = Describe(error.Code)
            };
            Publish(mailbox.Id, state);
            return state;
        }
    }
    /// <summary>
    /// Picks the binding that uploads use. A client-retained selection must match this mailbox's
    /// registration. Otherwise exactly one legacy match must exist and must equal any saved
    /// binding: two matching bindings, or a saved binding that differs from the single match, give
    /// mailbox_not_enrolled.
    /// </summary>
    private static ArchiveCaptureBinding SelectBinding(ProviderMailbox mailbox, ArchiveCaptureBindings bindings, MailboxDatabaseSelection? selection)
    {
        if (selection?.Binding.SourceNamespace == "client-retained-v1")
        {
            if (!ArchiveMailboxRegistration.From(mailbox).Matches(selection.Binding)) throw new DatabaseArchiveException("consent_conflict", false);
            return selection.Binding;
        }
        var matches = LegacyMatches(mailbox, bindings).ToArray();
        if (matches.Length != 1 || selection is not null && selection.Binding != matches[0])
            throw new DatabaseArchiveException("mailbox_not_enrolled", false);
        return matches[0];
    }
    /// <summary>
    /// Legacy bindings match on case-insensitive address, equal region, the imap-uid-v1 namespace,
    /// the fixed provider value, and no client mailbox or connection id.
    /// </summary>
    private static IEnumerable<ArchiveCaptureBinding> LegacyMatches(ProviderMailbox mailbox, ArchiveCaptureBindings bindings)
        => bindings.Items.Where(b => b.MailboxAddress.Equals(mailbox.Address, StringComparison.OrdinalIgnoreCase)
            && b.Region == mailbox.Region && b.SourceNamespace == "imap-uid-v1" && b.Provider == "workmail"
            && b.ClientMailboxId is null && b.ClientConnectionId is null);
    /// <summary>
    /// Client-retained selections are answered locally from the saved binding with storage reported
    /// as available, so the real storage check is left to the consent call. Other selections ask
    /// the API for all bindings of the subject.
    /// </summary>
    private Task<ArchiveCaptureBindings> BindingsForSelectionAsync(ProviderMailbox mailbox, string subject, MailboxDatabaseSelection? selection, CancellationToken token)
    {
        if (selection?.Binding.SourceNamespace != "client-retained-v1") return _api.BindingsAsync(subject, token);
        if (selection.Subject != subject || !ArchiveMailboxRegistration.From(mailbox).Matches(selection.Binding))
            throw new DatabaseArchiveException("different_account", false);
        return Task.FromResult(new ArchiveCaptureBindings([selection.Binding], true));
    }
    private void RequireCurrentSubject(string subject)
    {
        if (_identity.Profile?.Subject != subject) throw new DatabaseArchiveException("different_account", false);
    }
    public Task SetEnabledAsync(ProviderMailbox mailbox, bool enabled, CancellationToken token)
        => SetEnabledCoreAsync(mailbox, enabled, null, token);
    public Task SetFolderEnabledAsync(ProviderMailbox mailbox, string folder, bool enabled, CancellationToken token)
        => SetEnabledCoreAsync(mailbox, enabled, folder, token);
    /// <summary>
    /// Shared core of mailbox and folder toggling. Order matters: pausing scheduling keeps Start
    /// from relaunching the worker, stopping and awaiting the worker lets its pass release the
    /// gate, and only then is the gate taken. Disposing the pause queues a resume that restarts
    /// uploads where they still apply.
    /// </summary>
    private async Task SetEnabledCoreAsync(ProviderMailbox mailbox, bool enabled, string? folder, CancellationToken token)
    {
        using var operation = MailboxOperation(mailbox, token);
        token = operation.Token;
        using var scheduling = PauseScheduling(mailbox.Id);
        Stop(mailbox.Id);
        if (_tasks.TryGetValue(mailbox.Id, out var work))
        {
            // Only the caller's own cancellation escapes here. A cancellation that ends the
            // worker's task is ignored.
            try { await work.WaitAsync(token); }
            catch (OperationCanceledException) when (!token.IsCancellationRequested) { }
        }
        var gate = _gates.GetOrAdd(mailbox.Id, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(token);
        try
        {
        var manager = await RequireActiveMailboxAsync(mailbox, token);
        var previous = await manager.DatabaseSelectionAsync(mailbox, token);
        string[]? selectedFolders = null;
        if (folder is not null)
        {
            var folders = await manager.FoldersAsync(mailbox, token);
            if (!folders.Any(item => item.Path == folder && item.CanOpen))
                throw new DatabaseArchiveException("folder_unavailable", false);
            // The folder is already in the requested state. Folder states are refreshed and the
            // worker is restarted if the mailbox is enabled, with no service call.
            if ((previous?.IncludesFolder(folder) == true) == enabled)
            {
                await RefreshFolderSelectionsAsync(manager, mailbox, previous, token);
                if (previous?.Enabled == true) Start(mailbox);
                return;
            }
            // An enabled selection with no folder list covers every openable folder, so that list
            // becomes explicit before the one folder is changed. Example: A, B and C all openable,
            // disabling B gives [A, C]. The mailbox stays enabled only while at least one folder
            // remains.
            var selected = (previous?.Enabled == true && previous.Folders is null
                ? folders.Where(item => item.CanOpen).Select(item => item.Path)
                : previous?.Folders ?? [])
                .ToHashSet(StringComparer.Ordinal);
            if (enabled) selected.Add(folder); else selected.Remove(folder);
            selectedFolders = selected.Order(StringComparer.Ordinal).ToArray();
            enabled = selectedFolders.Length > 0;
        }
        // A disable uses the saved selection's subject, so withdrawal works even after a different
        // account signs in. An enable always needs the current account.
        var subject = enabled ? Subject() : previous?.Subject ?? Subject();
        if (enabled && previous is not null && previous.Subject != subject) throw new DatabaseArchiveException("different_account", false);
        if (!enabled && previous is not null)
        {
            // The withdrawal is recorded locally as pending before the service is contacted. If
            // the call fails or the app stops, the pending flag lets RetryAsync and RefreshAsync
            // finish it later.
            var paused = previous with { Enabled = false, WithdrawalPending = true, Folders = selectedFolders ?? previous.Folders };
            await manager.SaveDatabaseSelectionAsync(mailbox, previous, paused, token);
            Publish(mailbox.Id, CachedState(mailbox.Id) with
            {
                Enabled = false,
                Running = false,
                Notice = "Database uploads paused on this PC. Confirming withdrawal…"
            });
            ArchiveCaptureConsent current;
            try
            {
                current = await _api.ConsentAsync(subject, previous.Binding, token);
                // Consent is switched off only if the service still has it enabled, so repeating a
                // withdrawal is harmless.
                var withdrawn = current.Enabled
                    ? await _api.SetConsentAsync(subject, previous.Binding, current.Version, false, token)
                    : current;
                var version = withdrawn.Version;
                // The withdrawal is confirmed locally by storing the service's consent version and
                // clearing the pending flag.
                await manager.SaveDatabaseSelectionAsync(mailbox, paused,
                    paused with { ConsentVersion = version, WithdrawalPending = false }, token);
            }
            catch
            {
                // The pending selection stays saved. The notice asks for Retry and the error
                // reaches the caller.
                Publish(mailbox.Id, CachedState(mailbox.Id) with
                {
                    Notice = "Uploads are paused on this PC. Service withdrawal is not confirmed; choose Retry."
                });
                throw;
            }
            Publish(mailbox.Id, CachedState(mailbox.Id) with
            {
                NeedsAttention = false,
                Notice = "Database storage is off. Retained local and server mail is preserved."
            });
            return;
        }
        // Disabling a mailbox that has no saved selection has nothing to undo.
        if (!enabled) return;
        var bindings = await BindingsForSelectionAsync(mailbox, subject, previous, token);
        RequireCurrentSubject(subject);
        ArchiveCaptureBinding binding;
        // No saved selection and no legacy binding means a new enrollment. The mailbox and account
        // are rechecked on both sides of the remote call, and the returned binding must match the
        // registration that was sent.
        if (previous is null && !LegacyMatches(mailbox, bindings).Any())
        {
            if (!bindings.DatabaseStorageAvailable) throw new DatabaseArchiveException("subscription_required", false);
            Publish(mailbox.Id, CachedState(mailbox.Id) with
            {
                EnrollmentNeeded = true,
                Notice = "Setting up your private database archive…"
            });
            await RequireActiveMailboxAsync(mailbox, token);
            RequireCurrentSubject(subject);
            var registration = ArchiveMailboxRegistration.From(mailbox);
            binding = await _api.EnrollAsync(subject, registration, token);
            await RequireActiveMailboxAsync(mailbox, token);
            RequireCurrentSubject(subject);
            if (!registration.Matches(binding)) throw new DatabaseArchiveException("invalid_response", false);
        }
        else binding = SelectBinding(mailbox, bindings, previous);
        var consent = await _api.ConsentAsync(subject, binding, token);
        await RequireActiveMailboxAsync(mailbox, token);
        RequireCurrentSubject(subject);
        // Both the bindings answer and the consent answer must report storage as available.
        if (!bindings.DatabaseStorageAvailable || !consent.DatabaseStorageAvailable)
            throw new DatabaseArchiveException("subscription_required", false);
        if (!consent.Eligible) throw new DatabaseArchiveException("mailbox_not_enrolled", false);
        RequireNotRetiring(mailbox, token);
        RequireCurrentSubject(subject);
        Publish(mailbox.Id, CachedState(mailbox.Id) with
        {
            Notice = "Enabling database saving for your selected folders…"
        });
        // Adding a folder while consent is already on keeps the current consent version. Any other
        // enable sets consent to true against the version just read.
        var accepted = folder is not null && consent.Enabled
            ? consent
            : await _api.SetConsentAsync(subject, binding, consent.Version, true, token);
        await RequireActiveMailboxAsync(mailbox, token);
        RequireCurrentSubject(subject);
        // A fresh enabled selection with no pending withdrawal, carrying the accepted consent
        // version and the folder list (null covers every folder). It is saved against the previous
        // selection.
        var selection = new MailboxDatabaseSelection(subject, binding, accepted.Version, true, false, selectedFolders);
        await manager.SaveDatabaseSelectionAsync(mailbox, previous, selection, token);
        RequireCurrentSubject(subject);
        // A newly enabled folder becomes the preferred folder for the next passes. A folder that
        // ended up excluded drops its preference only if it is still the stored one.
        if (folder is not null && selection.IncludesFolder(folder)) _preferredFolders[mailbox.Id] = folder;
        else if (folder is not null) _preferredFolders.TryRemove(new KeyValuePair<Guid, string>(mailbox.Id, folder));
        Publish(mailbox.Id, CachedState(mailbox.Id) with
        {
            Enabled = true, Available = true, Eligible = true, EnrollmentNeeded = false,
            AuthorizationNeeded = false, NeedsAttention = false,
            Notice = "Preparing this mailbox's retained originals for database saving…"
        });
        await RefreshFolderSelectionsAsync(manager, mailbox, selection, token);
        Start(mailbox);
        }
        finally
        {
            gate.Release();
        }
    }
    /// <summary>
    /// Restarts uploads for every enabled mailbox after startup, sign-in changes or retention
    /// changes. Removed mailboxes are stopped and published as removed first. Mailboxes being
    /// retired or under a control operation are skipped.
    /// </summary>
    public async Task ResumeAsync(CancellationToken token)
    {
        if (_disposed) return;
        try
        {
            var manager = await ManagerAsync(token);
            // A successful manager open clears any earlier resume failure notice.
            _resumeNotice = null;
            foreach (var removedMailbox in await manager.RemovedMailboxesAsync(token))
            {
                StopMailboxOperations(removedMailbox.Id);
                PublishRemovedMailbox(removedMailbox.Id);
            }
            foreach (var mailbox in await manager.MailboxesAsync(token))
            {
                if (_retiring.ContainsKey(mailbox.Id) || _controlOperations.ContainsKey(mailbox.Id)) continue;
                var selection = await manager.DatabaseSelectionAsync(mailbox, token);
                // Folder states are refreshed even for disabled mailboxes, so folder toggles
                // reflect the saved selection.
                await RefreshFolderSelectionsAsync(manager, mailbox, selection, token);
                if (selection?.Enabled != true || selection.WithdrawalPending) continue;
                var subject = _identity.Profile?.Subject;
                // Sign-in that is still in progress counts as pending rather than as a problem, so
                // the mailbox is not flagged for attention while it waits.
                var pendingAuthentication = _identity.IsBusy || (_identity as IMailStartupAccountSession)?.IsStartupResumePending == true;
                // With no account, a busy sign-in, or a selection owned by another account, the
                // worker stays stopped and the notice explains which case applies.
                if (subject is null || _identity.IsBusy || selection.Subject != subject)
                {
                    Stop(mailbox.Id);
                    Publish(mailbox.Id, CachedState(mailbox.Id) with
                    {
                        Enabled = true,
                        Running = false,
                        Available = false,
                        NeedsAttention = !pendingAuthentication,
                        AuthorizationNeeded = subject is null && !pendingAuthentication,
                        Notice = _identity.IsBusy
                            ? "Restoring your IxberexAI sign-in before database saving resumes…"
                            : pendingAuthentication
                            ? "Waiting for IxberexAI. Database saving will resume automatically when the connection is restored."
                            : subject is null
                                ? "Database saving is selected but paused. Sign in to IxberexAI to resume saving new mail."
                                : Describe("different_account")
                    });
                    continue;
                }
                Publish(mailbox.Id, CachedState(mailbox.Id) with { Enabled = true, AuthorizationNeeded = false });
                Start(mailbox);
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception error)
        {
            // A failure opening the local archive gets its own notice. Any other failure gets a
            // generic retry notice. The notice reaches mailboxes through CachedState, so only the
            // global Changed event is raised.
            _resumeNotice = error is PortableArchiveException
                ? "Database saving is waiting for your local archive to be opened or unlocked."
                : "Database saving could not resume. Open Manage mailboxes and choose Retry / Check status. Saved mail is preserved.";
            try { Changed?.Invoke(this, EventArgs.Empty); } catch { }
        }
    }
    /// <summary>
    /// Repeats an unconfirmed withdrawal, or revalidates consent and unblocks blocked uploads
    /// before running one pass and restarting the worker. It does not take the gate itself, because
    /// RunPassAsync takes it.
    /// </summary>
    public async Task RetryAsync(ProviderMailbox mailbox, CancellationToken token)
    {
        using var operation = MailboxOperation(mailbox, token);
        token = operation.Token;
        using var scheduling = PauseScheduling(mailbox.Id);
        Stop(mailbox.Id);
        if (_tasks.TryGetValue(mailbox.Id, out var work))
        {
            try { await work.WaitAsync(token); }
            catch (OperationCanceledException) when (!token.IsCancellationRequested) { }
        }
        var manager = await RequireActiveMailboxAsync(mailbox, token);
        var selection = await manager.DatabaseSelectionAsync(mailbox, token);
        if (selection?.WithdrawalPending == true)
        {
            // The nested call adds a second scheduling pause. The counter goes to 2 and only
            // reaches zero after both are disposed.
            await SetEnabledAsync(mailbox, false, token);
            return;
        }
        if (selection?.Enabled != true || selection.Subject != Subject()) return;
        var consent = await _api.ConsentAsync(selection.Subject, selection.Binding, token);
        if (!consent.DatabaseStorageAvailable) throw new DatabaseArchiveException("subscription_required", false);
        // The service consent must still be enabled, eligible and at the version saved locally.
        // Any drift needs the user to select the mailbox again.
        if (!consent.Enabled || !consent.Eligible || consent.Version != selection.ConsentVersion)
            throw new DatabaseArchiveException("consent_conflict", false);
        var target = new ArchiveUploadTarget(selection.Subject, selection.Binding.AccountId,
            new ArchiveCaptureConnection(selection.Binding.BindingId, selection.Binding.Generation, selection.ConsentVersion));
        var store = await manager.DatabaseCaptureStoreAsync(mailbox, token);
        // Every upload in the blocked state for this target is moved back to schedulable with the
        // current time.
        foreach (var blocked in await UploadStatesAsync(store, mailbox.Id, target, token))
            if (blocked.State == "blocked") await store.ResumeBlockedAsync(mailbox.Id, target, blocked.UploadId, DateTimeOffset.UtcNow, token);
        await RunPassAsync(mailbox, null, token);
        Start(mailbox);
    }
    /// <summary>
    /// Cached folder states, upload runs and preferred folders belong to the previous account, so
    /// they are dropped before every worker is cancelled and a resume is queued.
    /// </summary>
    private void IdentityChanged(object? sender, EventArgs args)
    {
        _folderStates.Clear();
        _scheduleRuns.Clear();
        _preferredFolders.Clear();
        foreach (var id in _workers.Keys) Stop(id);
        QueueResume();
    }
    /// <summary>
    /// Coalesces resume requests. The again flag is always set, but a task is posted only when none
    /// is pending. Example: three identity events in quick succession post one task, which repeats
    /// until no request arrived during its last round.
    /// </summary>
    private void QueueResume()
    {
        if (_disposed) return;
        Interlocked.Exchange(ref _resumeAgain, 1);
        if (Interlocked.CompareExchange(ref _resumePosted, 1, 0) != 0) return;
        _resumeTask = Task.Run(ResumeAfterIdentityAsync);
    }
    private async Task ResumeAfterIdentityAsync()
    {
        try
        {
            do
            {
                Interlocked.Exchange(ref _resumeAgain, 0);
                // The short delay lets bursts of change events settle before resuming.
                await Task.Delay(250, _lifetime.Token);
                // Waits for cancelled workers to finish first. Otherwise Start would still find
                // their entries and only mark a restart instead of starting.
                foreach (var (id, work) in _tasks.ToArray())
                {
                    if (_workers.TryGetValue(id, out var worker) && worker.IsCancellationRequested)
                    {
                        try { await work; } catch { }
                    }
                }
                await ResumeAsync(_lifetime.Token);
            } while (!_disposed && Interlocked.Exchange(ref _resumeAgain, 0) != 0);
        }
        catch { }
        finally
        {
            // Clearing the posted flag and then checking the again flag catches a request that
            // arrived after the loop's final check, so no request is lost.
            Interlocked.Exchange(ref _resumePosted, 0);
            if (!_disposed && Volatile.Read(ref _resumeAgain) != 0) QueueResume();
        }
    }
    /// <summary>
    /// Retention changes matter only while someone is signed in.
    /// </summary>
    private void RetainedChanged(object? sender, EventArgs args)
    {
        if (!_disposed && _identity.Profile is not null) QueueResume();
    }
    /// <summary>
    /// Cancels the worker and drops any pending restart. Disposed sources are ignored because the
    /// worker loop disposes its own source when it exits.
    /// </summary>
    private void Stop(Guid id)
    {
        _requestedRestarts.TryRemove(id, out _);
        if (_workers.TryGetValue(id, out var worker))
        {
            try { worker.Cancel(); }
            catch (ObjectDisposedException) { }
        }
    }
    /// <summary>
    /// Starts one background loop per mailbox. If a cancelled worker is still exiting, Start only
    /// records a restart, which that loop turns into a queued resume when it ends.
    /// </summary>
    private void Start(ProviderMailbox mailbox)
    {
        if (_disposed || !_automaticUploads || _controlOperations.ContainsKey(mailbox.Id) || _retiring.ContainsKey(mailbox.Id)) return;
        if (_workers.TryGetValue(mailbox.Id, out var existing))
        {
            if (existing.IsCancellationRequested) _requestedRestarts[mailbox.Id] = 0;
            return;
        }
        var stop = _mailboxStops.GetOrAdd(mailbox.Id, _ => new CancellationTokenSource());
        // The worker token ends on service disposal or when the mailbox is removed.
        var cancel = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token, stop.Token);
        // Checked again after creating the source, in case removal began in between.
        if (_retiring.ContainsKey(mailbox.Id))
        {
            cancel.Dispose();
            return;
        }
        // Another caller may have added a worker in the meantime. The source is discarded and a
        // restart is requested only if that worker is already cancelled.
        if (!_workers.TryAdd(mailbox.Id, cancel))
        {
            cancel.Dispose();
            if (_workers.TryGetValue(mailbox.Id, out var current) && current.IsCancellationRequested)
                _requestedRestarts[mailbox.Id] = 0;
            return;
        }
        _requestedRestarts.TryRemove(mailbox.Id, out _);
        // The loop waits until the task is stored in _tasks before it runs. The asynchronous
        // continuation keeps SetResult from running the loop inline on this thread.
        var ready = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _tasks[mailbox.Id] = Task.Run(async () =>
        {
            await ready.Task.ConfigureAwait(false);
            await RunLoopAsync(mailbox, cancel).ConfigureAwait(false);
        });
        ready.SetResult();
    }
    /// <summary>
    /// Runs passes until the worker is cancelled. Service errors and unexpected failures are
    /// published and retried after the run's delay, and only cancellation of this worker ends the
    /// loop.
    /// </summary>
    private async Task RunLoopAsync(ProviderMailbox mailbox, CancellationTokenSource cancel)
    {
        try
        {
            do
            {
                // Defaults the delay to 5 seconds before the pass, so a pass that fails early
                // waits before retrying.
                if (_scheduleRuns.TryGetValue(mailbox.Id, out var previousRun))
                    previousRun.NextDelay = TimeSpan.FromSeconds(5);
                try
                {
                    await RunPassAsync(mailbox, null, cancel.Token);
                }
                catch (DatabaseArchiveException error)
                {
                    Publish(mailbox.Id, CachedState(mailbox.Id) with
                    {
                        Running = false,
                        Available = false,
                        NeedsAttention = true,
                        AuthorizationNeeded = error.Code is "authorization_required" or "sign_in_required",
                        Notice = Describe(error.Code)
                    });
                }
                catch (OperationCanceledException) when (cancel.IsCancellationRequested)
                {
                    break;
                }
                catch
                {
                    if (_scheduleRuns.TryGetValue(mailbox.Id, out var failedRun))
                        failedRun.NextDelay = TimeSpan.FromSeconds(5);
                    Publish(mailbox.Id, CachedState(mailbox.Id) with
                    {
                        Running = false,
                        NeedsAttention = true,
                        Notice = "Mail could not finish this database saving pass. Your originals are safe on this PC. Mail will retry automatically."
                    });
                }
                // Without a run, for example when the pass returned because the selection is off,
                // the loop waits 5 seconds. A zero delay starts the next pass at once.
                var delay = _scheduleRuns.TryGetValue(mailbox.Id, out var run) ? run.NextDelay : TimeSpan.FromSeconds(5);
                if (delay > TimeSpan.Zero)
                    await Task.Delay(delay, cancel.Token).ConfigureAwait(false);
            } while (!cancel.IsCancellationRequested);
        }
        catch (OperationCanceledException) { }
        finally
        {
            // Removes the entry only if it still maps to this source, so a newer worker's entry is
            // not removed.
            _workers.TryRemove(new KeyValuePair<Guid, CancellationTokenSource>(mailbox.Id, cancel));
            cancel.Dispose();
            Publish(mailbox.Id, CachedState(mailbox.Id) with { Running = false });
            // A Start that arrived while this loop was exiting is honoured by queueing a resume,
            // unless the service is disposed or the mailbox is being removed.
            if (_requestedRestarts.TryRemove(mailbox.Id, out _) && !_disposed && !_retiring.ContainsKey(mailbox.Id))
                QueueResume();
        }
    }
    /// <summary>
    /// Null means no cap on newly queued originals. Otherwise the cap must be between 1 and 10000.
    /// The pass runs on the thread pool and is tracked until it completes, so disposal can await
    /// it.
    /// </summary>
    public Task RunPassAsync(ProviderMailbox mailbox, int? maximumNewOriginals, CancellationToken token)
    {
        if (maximumNewOriginals is < 1 or > 10000)
            throw new ArgumentOutOfRangeException(nameof(maximumNewOriginals));
        var id = Interlocked.Increment(ref _nextPass);
        var pass = Task.Run(() => RunScheduledPassAsync(mailbox, maximumNewOriginals, token), token);
        _activePasses[id] = pass;
        pass.ContinueWith(completedTask => _activePasses.TryRemove(id, out _), CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        return pass;
    }
    /// <summary>
    /// Marks the mailbox as retiring before cancelling, so any new Start or operation fails at
    /// once. Cancelling the mailbox stop source then ends every linked operation token.
    /// </summary>
    private void StopMailboxOperations(Guid id)
    {
        _retiring[id] = 0;
        if (_mailboxStops.TryGetValue(id, out var stop))
        {
            try { stop.Cancel(); }
            catch (ObjectDisposedException) { }
        }
        Stop(id);
    }
    /// <summary>
    /// Stops uploads, waits for the worker, switches the saved selection off and asks the manager
    /// to remove the mailbox, publishing the removed state even when cleanup reports a failure.
    /// </summary>
    public async Task RemoveMailboxAsync(ProviderMailbox mailbox, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        ObjectDisposedException.ThrowIf(_disposed, this);
        var manager = await ManagerAsync(token);
        await manager.IsRemovedAsync(mailbox, token);
        token.ThrowIfCancellationRequested();
        StopMailboxOperations(mailbox.Id);
        if (_tasks.TryGetValue(mailbox.Id, out var work))
        {
            try { await work.WaitAsync(token); }
            catch (OperationCanceledException) when (!token.IsCancellationRequested) { }
        }
        // The gate wait uses a token linked only to the caller and service lifetime. The mailbox
        // stop token is already cancelled, and MailboxOperation would throw for a retiring
        // mailbox.
        using var removal = CancellationTokenSource.CreateLinkedTokenSource(token, _lifetime.Token);
        var gate = _gates.GetOrAdd(mailbox.Id, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(removal.Token);
        try
        {
            await manager.IsRemovedAsync(mailbox, removal.Token);
            var selection = await manager.DatabaseSelectionAsync(mailbox, removal.Token);
            // The selection is switched off and any pending withdrawal is cleared. The service
            // consent is not contacted here.
            if (selection is not null && (selection.Enabled || selection.WithdrawalPending))
                await manager.SaveDatabaseSelectionAsync(mailbox, selection,
                    selection with { Enabled = false, WithdrawalPending = false }, removal.Token);
            try { await manager.RemoveMailboxAsync(mailbox, removal.Token); }
            catch (ProviderMailboxException error) when (error.Code == "mailbox_removed_cleanup_failed")
            {
                PublishRemovedMailbox(mailbox.Id);
                throw;
            }
            PublishRemovedMailbox(mailbox.Id);
        }
        finally { gate.Release(); }
    }
    private void PublishRemovedMailbox(Guid id)
    {
        Publish(id, CachedState(id) with
        {
            Enabled = false, Available = false, Eligible = false,
            AuthorizationNeeded = false, Running = false,
            Notice = "Mailbox removed from this PC. Database uploads are stopped; retained local and server mail is preserved."
        });
    }
    /// <summary>
    /// Counts nested control operations. The release decrements the count and removes the entry
    /// only when it is still 0, so a concurrent increment is kept. It then queues a resume to
    /// restart uploads.
    /// </summary>
    private IDisposable PauseScheduling(Guid mailbox)
    {
        _controlOperations.AddOrUpdate(mailbox, 1, (_, count) => count + 1);
        return new SchedulingPause(() =>
        {
            if (_controlOperations.AddOrUpdate(mailbox, 0, (_, count) => count - 1) == 0)
                _controlOperations.TryRemove(new KeyValuePair<Guid, int>(mailbox, 0));
            if (_automaticUploads && !_disposed)
                QueueResume();
        });
    }
    /// <summary>
    /// A run stays current only while the service is live, the mailbox is not retiring, the same
    /// account is signed in and the run is still the one registered for the mailbox.
    /// </summary>
    private bool IsCurrentRun(ProviderMailbox mailbox, UploadRun run)
    {
        if (_disposed || _retiring.ContainsKey(mailbox.Id)) return false;
        return _identity.Profile?.Subject == run.Target.VerifiedSubject && _scheduleRuns.TryGetValue(mailbox.Id, out var current) && ReferenceEquals(current, run);
    }
    /// <summary>
    /// One upload pass. It validates selection, bindings and consent, queues new candidates from
    /// retained mail, uploads a scheduled batch under the shared slots, and sets the run's next
    /// delay and progress. A selection that is off or owned by another account ends the pass
    /// silently.
    /// </summary>
    private async Task RunScheduledPassAsync(ProviderMailbox mailbox, int? maximumNewOriginals, CancellationToken token)
    {
        using var operation = MailboxOperation(mailbox, token);
        token = operation.Token;
        var gate = _gates.GetOrAdd(mailbox.Id, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
        var manager = await RequireActiveMailboxAsync(mailbox, token).ConfigureAwait(false);
        var subject = Subject();
        var selection = await manager.DatabaseSelectionAsync(mailbox, token).ConfigureAwait(false);
        if (selection is null || !selection.Enabled || selection.Subject != subject) return;
        // Client-retained bindings are resolved locally, so only the remote bindings request goes
        // through the paced transport.
        var bindings = selection.Binding.SourceNamespace == "client-retained-v1"
            ? await BindingsForSelectionAsync(mailbox, subject, selection, token).ConfigureAwait(false)
            : await _pacedTransport.RunRequestAsync(
                () => BindingsForSelectionAsync(mailbox, subject, selection, token), token).ConfigureAwait(false);
        var binding = SelectBinding(mailbox, bindings, selection);
        var consent = await _pacedTransport.RunRequestAsync(
            () => _api.ConsentAsync(subject, binding, token), token).ConfigureAwait(false);
        RequireCurrentSubject(subject);
        if (!bindings.DatabaseStorageAvailable || !consent.DatabaseStorageAvailable)
            throw new DatabaseArchiveException("subscription_required", false);
        if (!consent.Enabled || !consent.Eligible || consent.Version != selection.ConsentVersion)
            throw new DatabaseArchiveException("consent_conflict", false);
        var target = new ArchiveUploadTarget(subject, binding.AccountId,
            new ArchiveCaptureConnection(binding.BindingId, binding.Generation, selection.ConsentVersion));
        // An equal target keeps the existing run with its cursor and counters. Any change to
        // subject, account, binding or consent version starts a fresh run.
        var run = _scheduleRuns.AddOrUpdate(mailbox.Id,
            _ => new UploadRun(target),
            (_, prior) => prior.Target == target ? prior : new UploadRun(target));
        run.NextDelay = TimeSpan.FromSeconds(5);
        var store = await manager.DatabaseCaptureStoreAsync(mailbox, token).ConfigureAwait(false);
        var folders = await manager.FoldersAsync(mailbox, token).ConfigureAwait(false);
        // Only folder paths and parents are hashed, sorted by path, so a rename or move changes
        // the signature and a reordered list does not. The buffer is zeroed after hashing.
        var evidence = JsonSerializer.SerializeToUtf8Bytes(folders.OrderBy(folder => folder.Path, StringComparer.Ordinal)
            .Select(folder => new { folder.Path, folder.ParentPath }));
        var signature = Convert.ToHexString(SHA256.HashData(evidence));
        CryptographicOperations.ZeroMemory(evidence);
        if (run.EvidenceSignature != signature)
        {
            run.EvidenceSignature = signature;
            run.CaptureCursor = null;
        }
        var evidenceIsCurrent = ImapCaptureIdentity.CreateEvidenceValidator(folders);
        _preferredFolders.TryGetValue(mailbox.Id, out var preferred);
        // A preferred folder that is no longer selected is forgotten.
        if (preferred is not null && !selection.IncludesFolder(preferred))
        {
            _preferredFolders.TryRemove(new KeyValuePair<Guid, string>(mailbox.Id, preferred));
            preferred = null;
        }
        bool discoveringPreferred;
        // Searching for the preferred folder is needed only while no current-consent row from that
        // folder is in the run's rows.
        lock (run.Sync) discoveringPreferred = preferred is not null && !run.Rows.Values.Any(row => row.CurrentConsent && row.SourceFolder == preferred);
        var foundPreferred = false;
        Publish(mailbox.Id, CachedState(mailbox.Id) with
        {
            Enabled = true, Available = true, Eligible = true, Running = true, AuthorizationNeeded = false, NeedsAttention = false,
            Notice = "Saving selected folders to your database archive…"
        });
        int added = 0;
        // While part-way through the walk, up to 32 candidates are first read from the start
        // without moving the cursor, so newly retained mail is not left waiting for the walk to
        // finish.
        if (run.CaptureCursor is not null) added += await QueueMorePlannedAsync(null, 32).ConfigureAwait(false);
        // Advances the walk by one page, or by up to eight pages while searching for the preferred
        // folder. It stops early at the end of the walk, once the preferred folder is found, or at
        // the cap. Example: cap 10 gives a first page of at most 10.
        for (var attempt = 0; (discoveringPreferred ? attempt < 8 : attempt < 1)
                                  && (maximumNewOriginals is null || added < maximumNewOriginals); attempt++)
        {
            var limit = Math.Min(32, maximumNewOriginals.HasValue ? maximumNewOriginals.Value - added : 32);
            added += await QueueMorePlannedAsync(run.CaptureCursor, limit, true).ConfigureAwait(false);
            if (run.CaptureCursor is null || foundPreferred) break;
        }

        var before = await store.ReadUploadSchedulingSnapshotAsync(mailbox.Id, target, DateTimeOffset.UtcNow, token, true).ConfigureAwait(false);
        // Only folders that appear in the snapshot and are selected are offered to the scheduler.
        var selectedFolders = before.Where(item => item.SourceFolder is not null && selection.IncludesFolder(item.SourceFolder)).Select(item => item.SourceFolder!).Distinct(StringComparer.Ordinal).ToArray();
        var exclusions = await store.ReadCaptureSizeExclusionsAsync(mailbox.Id, target, token).ConfigureAwait(false);
        lock (run.Sync)
        {
            run.Rows = before.ToDictionary(item => item.UploadId);
            run.SizeExclusions = exclusions;
        }
        // The batch is 8 while still searching a walk that has not found the preferred folder, so
        // the pass returns to discovery sooner. Otherwise the batch is 64.
        var batch = ArchiveUploadSchedule.Select(before, selectedFolders, preferred, run.LastFolder,
            discoveringPreferred && !foundPreferred && run.CaptureCursor is not null ? 8 : 64);
        if (preferred is not null && batch.Any(item => item.SourceFolder == preferred))
            _preferredFolders.TryRemove(new KeyValuePair<Guid, string>(mailbox.Id, preferred));
        if (batch.Count > 0) run.LastFolder = batch[^1].SourceFolder;
        PublishProgress(mailbox, selection, run, true);
        using var batchStop = CancellationTokenSource.CreateLinkedTokenSource(token);
        string? accessFailure = null;
        var completed = 0;
        try
        {
            // At most two items of the batch run at once, and each also holds one of the two
            // service-wide upload slots.
            await Parallel.ForEachAsync(batch, new ParallelOptions
            {
                CancellationToken = batchStop.Token,
                MaxDegreeOfParallelism = 2
            }, async (item, workToken) =>
            {
                await _uploadSlots.WaitAsync(workToken).ConfigureAwait(false);
                try
                {
                    // Each item rechecks removal, account and mailbox before uploading, because an
                    // earlier upload may have taken a long time.
                    RequireNotRetiring(mailbox, workToken);
                    RequireCurrentSubject(subject);
                    await RequireActiveMailboxAsync(mailbox, workToken).ConfigureAwait(false);
                    // A new processor for each item, so LastErrorCode describes only this upload.
                    var processor = new ArchiveUploadProcessor(store, _pacedTransport);
                    var outcome = await processor.ProcessOneAsync(mailbox.Id, target, workToken, item.UploadId).ConfigureAwait(false);
                    // An authorization, permission, consent or subscription error cancels the rest
                    // of the batch. Only the first such code is kept.
                    if (AccessFailureCode(processor.LastErrorCode) is { } failure)
                    {
                        Interlocked.CompareExchange(ref accessFailure, failure, null);
                        batchStop.Cancel();
                        return;
                    }
                    // A retained original is patched into the run's rows right away, so throttled
                    // progress reflects it before the next store read.
                    if (outcome == ArchiveUploadOutcome.OriginalRetained)
                    {
                        Interlocked.Increment(ref completed);
                        lock (run.Sync)
                            run.Rows[item.UploadId] = item with
                            {
                                State = "original_retained",
                                AcceptedBytes = item.TotalBytes,
                                ErrorCode = null
                            };
                        PublishProgress(mailbox, selection, run);
                    }
                }
                finally { _uploadSlots.Release(); }
            }).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested && accessFailure is not null)
        {
        }
        // Cancellation caused by an access failure is turned into that failure's service error.
        // Cancellation of the caller's token still surfaces as cancellation.
        if (accessFailure is not null) throw new DatabaseArchiveException(accessFailure, false);
        token.ThrowIfCancellationRequested();
        RequireCurrentSubject(subject);
        // An empty batch changed nothing, so the earlier snapshot is reused.
        var after = batch.Count == 0
            ? before
            : await store.ReadUploadSchedulingSnapshotAsync(mailbox.Id, target, DateTimeOffset.UtcNow, token, true).ConfigureAwait(false);
        lock (run.Sync)
        {
            run.Rows = after.ToDictionary(item => item.UploadId);
        }
        var hasImmediateWork = after.Any(item => item.CurrentConsent && item.State == "queued"
            && item.SourceFolder is { } folder && selection.IncludesFolder(folder));
        // No queued work and a finished walk wait 5 seconds. Progress made, or an empty batch
        // while the walk continues, runs the next pass at once. A batch that retained nothing
        // waits 2 seconds. Example: 8 attempts with 0 completed gives 2 seconds.
        run.NextDelay = !hasImmediateWork && run.CaptureCursor is null
            ? TimeSpan.FromSeconds(5)
            : completed > 0 || batch.Count == 0 ? TimeSpan.Zero : TimeSpan.FromSeconds(2);
        PublishProgress(mailbox, selection, run, true);
        ScheduleProjectionCheck(mailbox, selection, run, token);
        // With automatic uploads off, the pass waits for the projection check so the caller sees
        // its result.
        if (!_automaticUploads && run.ProjectionTask is { } projection)
            await projection.ConfigureAwait(false);

            // Reads one page of capture candidates, keeps those that map to a source identity,
            // have a raw MIME hash and lie in a selected folder, and queues them in one store
            // call. It returns how many were newly queued, and moves the cursor only when asked.
            async Task<int> QueueMorePlannedAsync(long? cursor, int limit, bool advance = false)
            {
                if (maximumNewOriginals.HasValue) limit = Math.Min(limit, maximumNewOriginals.Value - added);
                if (limit < 1) return 0;
                var page = await store.ReadArchiveCaptureCandidatesAsync(mailbox.Id, target, cursor,
                    limit, token, evidenceIsCurrent: evidenceIsCurrent).ConfigureAwait(false);
                var candidates = new List<LocalArchiveQueueExisting>(page.Messages.Count);
                foreach (var source in page.Messages)
                {
                    RequireNotRetiring(mailbox, token);
                    RequireCurrentSubject(subject);
                    var mapped = binding.SourceNamespace == "client-retained-v1"
                        ? ClientRetainedCaptureIdentity.FromRetained(mailbox, source, folders, DateTimeOffset.UtcNow)
                        : ImapCaptureIdentity.FromRetained(mailbox, source, folders, DateTimeOffset.UtcNow);
                    if (mapped is null || source.Content.RawMimeHash is null) continue;
                    // Single requires exactly one evidence folder to match the mapped folder ids.
                    // Any other count throws and fails the pass.
                    var folder = mapped.Value.Evidence.Folders.Single(location => mapped.Value.Evidence.FolderIds.Contains(location.Id)).Name;
                    if (!selection.IncludesFolder(folder)) continue;
                    candidates.Add(new(mailbox.Id, source.Id, source.ContentRevision, target,
                        binding.SourceNamespace, mapped.Value.SourceId, mapped.Value.Evidence));
                    // Finding a candidate in the preferred folder ends the search loop in the
                    // caller.
                    if (folder == preferred) foundPreferred = true;
                }
                var results = candidates.Count == 0
                    ? Array.Empty<LocalArchiveCaptureResult>()
                    : await store.QueueEligibleExistingBatchAsync(candidates, token).ConfigureAwait(false);
                if (advance) run.CaptureCursor = page.NextBeforeSequence;
                return results.Count(result => !result.AlreadyQueued);
            }
        }
        finally { gate.Release(); }
    }
    private static async Task<List<LocalArchiveUploadStatus>> UploadStatesAsync(SqliteLocalMailStore store,
        Guid account, ArchiveUploadTarget target, CancellationToken token, bool consentHistory = false)
        => (await store.ReadUploadSchedulingSnapshotAsync(account, target, DateTimeOffset.UtcNow, token, consentHistory).ConfigureAwait(false)).ToList();
    /// <summary>
    /// Maps processor error codes onto the service errors that stop a batch. Example:
    /// "unauthorized" becomes "authorization_required". Any other code returns null and the batch
    /// continues.
    /// </summary>
    private static string? AccessFailureCode(string? code) => code is "unauthorized" or "authorization_required"
        ? "authorization_required" : code is "forbidden" or "account_forbidden" ? "account_forbidden"
        : code is "conflict" or "consent_conflict" ? "consent_conflict"
        : code == "subscription_required" ? "subscription_required" : null;
    /// <summary>
    /// Publishes mailbox and folder counts from the run's rows under run.Sync. Stale runs are
    /// ignored, and non-forced calls are limited to one per second.
    /// </summary>
    private void PublishProgress(ProviderMailbox mailbox, MailboxDatabaseSelection selection, UploadRun run, bool force = false)
    {
        lock (run.Sync)
        {
            if (!IsCurrentRun(mailbox, run) || (!force && DateTimeOffset.UtcNow < run.NextProgress)) return;
            run.NextProgress = DateTimeOffset.UtcNow.AddSeconds(1);
            var allRows = run.Rows.Values.ToArray();
            // Mailbox totals count only current-consent rows in selected folders. Folder coverage
            // below receives all rows.
            var rows = allRows
                .Where(item => item.CurrentConsent && item.SourceFolder is { } folder && selection.IncludesFolder(folder))
                .ToArray();
            var queued = rows.LongCount(item => item.State != "original_retained");
            var retained = rows.LongCount(item => item.State == "original_retained");
            var failed = rows.LongCount(item => item.State == "blocked");
            var kept = SelectedSizeExclusions(selection, run.SizeExclusions);
            PublishFolderCoverage(mailbox, selection, allRows, run.HasProjectionObservation ? run.Projected : null, run.SizeExclusions);
            // When every folder is selected, the whole completed set is counted. Otherwise only
            // completed ids among selected-folder rows count. Before the first observation, the
            // cached value is kept.
            var projected = run.HasProjectionObservation
                ? selection.Folders is null ? run.Projected.Count : allRows.LongCount(row => row.SourceFolder is { } folder && selection.IncludesFolder(folder) && run.Projected.Contains(row.UploadId))
                : CachedState(mailbox.Id).Projected;
            Publish(mailbox.Id, CachedState(mailbox.Id) with
            {
                Local = rows.Length + kept.Total,
                Queued = queued,
                Retained = retained,
                Failed = failed,
                KeptLocal = kept,
                Projected = projected,
                Notice = (queued > 0
                         ? failed > 0 ? "Saving ready messages. Some originals need attention." : "Saving selected folders in the background…"
                         : run.CaptureCursor is not null ? "Preparing more retained originals…"
                         : kept.Total > 0 && retained == 0 ? "Database saving is enabled for eligible originals."
                         : "Queued messages have reached the server. Database completion is checked in the background.")
                    + (run.ProjectionNotice is { } warning ? " " + warning : "")
            });
        }
    }
    /// <summary>
    /// Starts a background poll of the reader's processing pages, so the published count shows what
    /// the database has completed. There is at most one poll per run at a time, and at most one per
    /// minute while automatic uploads are on.
    /// </summary>
    private void ScheduleProjectionCheck(ProviderMailbox mailbox, MailboxDatabaseSelection selection, UploadRun run, CancellationToken workerToken)
    {
        if (_reader is null) return;
        lock (run.Sync)
        {
            if (!IsCurrentRun(mailbox, run) || run.ProjectionTask?.IsCompleted == false ||
                (_automaticUploads && DateTimeOffset.UtcNow < run.NextProjectionCheck)) return;
            run.NextProjectionCheck = DateTimeOffset.UtcNow.AddMinutes(1);
            var id = Interlocked.Increment(ref _nextProjectionTask);
            // Started with no token so it always runs its own handlers. The worker token still
            // cancels each request.
            var task = Task.Run(async () =>
            {
                try
                {
                    var completed = new HashSet<Guid>();
                    var cursors = new HashSet<string>(StringComparer.Ordinal);
                    string? cursor = null;
                    do
                    {
                        if (!IsCurrentRun(mailbox, run)) return;
                        var page = await _pacedTransport.RunRequestAsync(() => _reader.ProcessingAsync(
                            new(selection.Subject, selection.Binding.AccountId),
                            new(selection.Binding.BindingId, selection.Binding.Generation,
                                selection.Binding.SourceNamespace),
                            cursor, 100, workerToken), workerToken).ConfigureAwait(false);
                        foreach (var item in page.Items.Where(item => item.ProjectionState == "completed"))
                            completed.Add(item.UploadId);
                        cursor = page.NextCursor;
                        // A repeated cursor, or more than 1000 distinct cursors, is treated as an
                        // invalid response, so a looping server cannot keep the poll going
                        // forever.
                        if (cursor is not null && (!cursors.Add(cursor) || cursors.Count > 1000))
                            throw new ArchiveReadException("invalid_response", false);
                    } while (cursor is not null);
                    lock (run.Sync)
                    {
                        if (!IsCurrentRun(mailbox, run)) return;
                        // The completed set is replaced only after every page was read, so a
                        // partial read never shrinks the count.
                        run.Projected.Clear(); run.Projected.UnionWith(completed);
                        run.HasProjectionObservation = true;
                        run.ProjectionNotice = null;
                        run.NextProjectionCheck = DateTimeOffset.UtcNow.AddMinutes(1);
                    }
                    PublishProgress(mailbox, selection, run, true);
                }
                catch (OperationCanceledException) { }
                catch (ArchiveReadException)
                {
                    // A failed read keeps the last projected set and explains whether any earlier
                    // count exists.
                    lock (run.Sync)
                        run.ProjectionNotice = run.HasProjectionObservation
                            ? "Database status could not be checked. The displayed database count is from the last successful check."
                            : "Database status could not be checked yet. No completed database count has been confirmed.";
                    PublishProgress(mailbox, selection, run, true);
                }
            }, CancellationToken.None);
            run.ProjectionTask = task;
            _projectionTasks[id] = task;
            task.ContinueWith(completedTask => _projectionTasks.TryRemove(id, out _), CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }
    }
    /// <summary>
    /// Sums too-large and empty counts over selected folders only. Example: A has (2, 1) and B has
    /// (3, 0); with only A selected the result is (2, 1).
    /// </summary>
    private static SelveNex.LocalStore.ArchiveCaptureSizeCounts SelectedSizeExclusions(
        MailboxDatabaseSelection selection,
        IReadOnlyDictionary<string, SelveNex.LocalStore.ArchiveCaptureSizeCounts> exclusions)
    {
        long tooLarge = 0, empty = 0;
        foreach (var (folder, counts) in exclusions)
            if (selection.IncludesFolder(folder)) { tooLarge += counts.TooLarge; empty += counts.Empty; }
        return new SelveNex.LocalStore.ArchiveCaptureSizeCounts(tooLarge, empty);
    }
    /// <summary>
    /// Builds the kept-local label. Example in en-US formatting: (1200, 3) gives "Kept on this PC ·
    /// 1,200 over the 32 MiB database upload limit · 3 empty". A zero total gives an empty string.
    /// </summary>
    internal static string KeptLocalNotice(SelveNex.LocalStore.ArchiveCaptureSizeCounts counts)
    {
        if (counts.Total == 0) return "";
        var parts = new List<string>(2);
        if (counts.TooLarge > 0) parts.Add($"{counts.TooLarge:N0} over the 32 MiB database upload limit");
        if (counts.Empty > 0) parts.Add($"{counts.Empty:N0} empty");
        return "Kept on this PC · " + string.Join(" · ", parts);
    }
    /// <summary>
    /// Recomputes per-folder counts from upload statuses. It updates projected counts and the
    /// verification time only when a projected set is passed, and does nothing once a different
    /// account is signed in.
    /// </summary>
    private void PublishFolderCoverage(ProviderMailbox mailbox, MailboxDatabaseSelection selection,
        IReadOnlyList<LocalArchiveUploadStatus> statuses, HashSet<Guid>? projected,
        IReadOnlyDictionary<string, SelveNex.LocalStore.ArchiveCaptureSizeCounts> exclusions)
    {
        if (_identity.Profile?.Subject != selection.Subject) return;
        var byFolder = statuses.Where(item => item.SourceFolder is not null)
            .ToLookup(item => item.SourceFolder!, StringComparer.Ordinal);
        // Folders that earlier had kept-local counts are included too, so a folder that drops out
        // of the exclusions has its counts reset.
        var folderNames = byFolder.Select(group => group.Key)
            .Concat(exclusions.Keys)
            .Concat(_folderStates.Where(entry => entry.Key.Mailbox == mailbox.Id
                    && entry.Value.KeptLocal.Total > 0)
                .Select(entry => entry.Key.Folder))
            .Distinct(StringComparer.Ordinal);
        foreach (var folder in folderNames)
        {
            var previous = CachedFolderState(mailbox.Id, folder);
            var included = selection.IncludesFolder(folder);
            // Excluded folders show no kept-local originals.
            var kept = included
                ? exclusions.GetValueOrDefault(folder)
                : default;
            // Rows are grouped by message, or by upload id when the message id is empty, so
            // several uploads of one message count once. Example: one retained and one queued row
            // for the same message add 1 to Retained and 1 to Queued.
            var logicalByMessage = byFolder[folder].GroupBy(item => item.MessageId == Guid.Empty
                    ? item.UploadId
                    : item.MessageId)
                .ToArray();
            _folderStates[(mailbox.Id, folder)] = previous with
            {
                Checked = true, Enabled = included,
                Originals = logicalByMessage.Length + kept.Total,
                KeptLocal = kept,
                Retained = logicalByMessage.LongCount(items =>
                    items.Any(item => item.State == "original_retained")),
                Queued = logicalByMessage.LongCount(items => items.Any(item =>
                    item.CurrentConsent && item.State != "original_retained")),
                Failed = logicalByMessage.LongCount(items => items.Any(item =>
                    item.CurrentConsent && item.State == "blocked")),
                Projected = projected is null
                    ? previous.Projected
                    : logicalByMessage.LongCount(items => items.Any(item =>
                        projected.Contains(item.UploadId))),
                VerifiedAt = projected is null ? previous.VerifiedAt : DateTimeOffset.UtcNow
            };
        }
        try { Changed?.Invoke(this, EventArgs.Empty); } catch { }
    }
    /// <summary>
    /// Fetches one recovery page for the mailbox's account. It requires a selection owned by the
    /// current account with no pending withdrawal, and checks the mailbox and account again after
    /// the read.
    /// </summary>
    public async Task<RecoveryPage> RecoveryPageAsync(ProviderMailbox mailbox, string kind, string? cursor, CancellationToken token)
    {
        var subject = Subject();
        using var operation = MailboxOperation(mailbox, token);
        var selection = await (await RequireActiveMailboxAsync(mailbox, operation.Token).ConfigureAwait(false)).DatabaseSelectionAsync(mailbox, operation.Token).ConfigureAwait(false);
        RequireCurrentSubject(subject);
        if (selection is null || selection.Subject != subject || selection.WithdrawalPending || _reader is null)
            throw new DatabaseArchiveException("recovery_archive_unavailable", false);
        var page = await _reader.RecoveryAsync(new(subject, selection.Binding.AccountId), kind, cursor, operation.Token).ConfigureAwait(false);
        await RequireActiveMailboxAsync(mailbox, operation.Token).ConfigureAwait(false);
        RequireCurrentSubject(subject);
        return page;
    }
    /// <summary>
    /// Turns service error codes into user notices. Unknown codes get the generic
    /// temporarily-unavailable text.
    /// </summary>
    internal static string Describe(string code) => code switch
    {
        "mailbox_removed" => "This mailbox was removed from this PC. Database uploads are stopped; retained local and server mail is preserved.",
        "sign_in_required" => "Sign in to IxberexAI before choosing database storage.",
        "authorization_required" => "Authorize database storage using your IxberexAI account. This permission is separate from reading mail.",
        "different_account" => "This selection belongs to a different IxberexAI account. Database saving is paused.",
        "mailbox_not_enrolled" => "This saved archive connection needs attention. Its existing identity cannot be replaced automatically.",
        "account_forbidden" or "enrollment_revoked" => "Database access for this archive was revoked. Contact support to restore access; saved mail is preserved.",
        "enrollment_conflict" => "This archive registration belongs to different connection details. Reopen the mailbox and try again.",
        "enrollment_limit" => "Your account has reached its database mailbox limit. Contact support before adding another archive.",
        "invalid_source_identity" => "A retained message has an unsupported source identity. Its original is safe locally; database saving needs attention.",
        "subscription_required" => "Database saving requires an active database archive plan. Local mail remains available.",
        "consent_conflict" => "Mailbox permission changed. Review and select this mailbox again before uploading.",
        _ => "Database storage is temporarily unavailable. Local originals and queued work are preserved."
    };
    /// <summary>
    /// Fails in this order: cancellation, then disposal, then mailbox removal.
    /// </summary>
    private void RequireNotRetiring(ProviderMailbox mailbox, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_retiring.ContainsKey(mailbox.Id)) throw new DatabaseArchiveException("mailbox_removed", false);
    }
    /// <summary>
    /// Returns a token source linked to the caller, the service lifetime and the mailbox stop
    /// source, which the caller must dispose. Removal is checked before and after linking, because
    /// it can start in between.
    /// </summary>
    private CancellationTokenSource MailboxOperation(ProviderMailbox mailbox, CancellationToken token)
    {
        RequireNotRetiring(mailbox, token);
        var stop = _mailboxStops.GetOrAdd(mailbox.Id, _ => new CancellationTokenSource());
        var source = CancellationTokenSource.CreateLinkedTokenSource(token, _lifetime.Token, stop.Token);
        try { RequireNotRetiring(mailbox, source.Token); return source; }
        catch { source.Dispose(); throw; }
    }
    /// <summary>
    /// Rechecks removal after the manager calls, because removal can begin during them.
    /// </summary>
    private async Task<ProviderMailboxManager> RequireActiveMailboxAsync(ProviderMailbox mailbox, CancellationToken token)
    {
        RequireNotRetiring(mailbox, token);
        var manager = await ManagerAsync(token);
        if (await manager.IsRemovedAsync(mailbox, token)) throw new DatabaseArchiveException("mailbox_removed", false);
        await manager.RequireActiveMailboxAsync(mailbox, token);
        RequireNotRetiring(mailbox, token);
        return manager;
    }
    /// <summary>
    /// Unsubscribes and cancels everything, then awaits the resume task, workers, passes and
    /// projection polls before disposing the transports and token sources. The order keeps running
    /// work from using disposed objects.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;
        _identity.Changed -= IdentityChanged;
        if (_manager is not null) _manager.RetentionChanged -= RetainedChanged;
        _lifetime.Cancel();
        foreach (var id in _workers.Keys) Stop(id);
        try { await _resumeTask.ConfigureAwait(false); } catch { }
        try { await Task.WhenAll(_tasks.Values); } catch { }
        try { await Task.WhenAll(_activePasses.Values); } catch { }
        try { await Task.WhenAll(_projectionTasks.Values); } catch { }
        _pacedTransport.Dispose();
        _uploadSlots.Dispose();
        if (_transport is IDisposable disposable) disposable.Dispose();
        if (_api is IDisposable disposable2) disposable2.Dispose();
        if (_reader is IDisposable disposable3) disposable3.Dispose();
        foreach (var stop in _mailboxStops.Values) stop.Dispose();
        _lifetime.Dispose();
    }
    /// <summary>
    /// NeedsAttention is derived live: an enabled folder needs attention whenever its mailbox does.
    /// </summary>
    public FolderDatabaseState CachedFolderState(Guid mailbox, string folder)
    {
        var state = _folderStates.GetValueOrDefault((mailbox, folder))
            ?? new FolderDatabaseState(false, false, 0, 0, 0, null, 0, null, false,
                default);
        return state with { NeedsAttention = state.Enabled && CachedState(mailbox).NeedsAttention };
    }
    /// <summary>
    /// Updates each openable folder's enabled flag from the selection. An excluded folder loses its
    /// kept-local count from Originals and resets it. Example: Originals 10 with 2 kept local
    /// becomes 8.
    /// </summary>
    private async Task RefreshFolderSelectionsAsync(ProviderMailboxManager manager,
        ProviderMailbox mailbox, MailboxDatabaseSelection? selection, CancellationToken token)
    {
        foreach (var folder in (await manager.FoldersAsync(mailbox, token).ConfigureAwait(false))
            .Where(folder => folder.CanOpen))
        {
            var previous = CachedFolderState(mailbox.Id, folder.Path);
            var included = selection?.IncludesFolder(folder.Path) == true;
            _folderStates[(mailbox.Id, folder.Path)] = previous with
            {
                Checked = true,
                Enabled = included,
                Originals = included ? previous.Originals : previous.Originals - previous.KeptLocal.Total,
                KeptLocal = included
                    ? previous.KeptLocal
                    : default
            };
        }
        try { Changed?.Invoke(this, EventArgs.Empty); } catch { }
    }
    /// <summary>
    /// Refreshes folder selections and, for a selection owned by the current account, recomputes
    /// folder coverage from the store including consent history. It rechecks the database count
    /// when the folder has retained mail and the last check is missing, over a minute old or
    /// forced.
    /// </summary>
    public async Task<FolderDatabaseState> RefreshFolderAsync(ProviderMailbox mailbox, string folder,
        CancellationToken token, bool force = false)
    {
        using var operation = MailboxOperation(mailbox, token);
        var manager = await RequireActiveMailboxAsync(mailbox, operation.Token).ConfigureAwait(false);
        var selection = await manager.DatabaseSelectionAsync(mailbox, operation.Token).ConfigureAwait(false);
        await RefreshFolderSelectionsAsync(manager, mailbox, selection, operation.Token).ConfigureAwait(false);
        if (selection is not null && selection.Subject == _identity.Profile?.Subject)
        {
            var store = await manager.DatabaseCaptureStoreAsync(mailbox, operation.Token).ConfigureAwait(false);
            var target = new ArchiveUploadTarget(selection.Subject, selection.Binding.AccountId,
                new ArchiveCaptureConnection(selection.Binding.BindingId, selection.Binding.Generation, selection.ConsentVersion));
            var statuses = await UploadStatesAsync(store, mailbox.Id, target, operation.Token, consentHistory: true).ConfigureAwait(false);
            var exclusions = await store.ReadCaptureSizeExclusionsAsync(mailbox.Id, target, operation.Token).ConfigureAwait(false);
            PublishFolderCoverage(mailbox, selection, statuses, null, exclusions);
            var state = CachedFolderState(mailbox.Id, folder);
            if (_reader is not null && state.Retained > 0
                && (force || state.VerifiedAt is null
                    || DateTimeOffset.UtcNow - state.VerifiedAt > TimeSpan.FromMinutes(1)))
            try
            {
                var completed = new HashSet<Guid>();
                var cursors = new HashSet<string>(StringComparer.Ordinal);
                string? cursor = null;
                do
                {
                    var page = await _reader.ProcessingAsync(new(selection.Subject, selection.Binding.AccountId),
                        new(selection.Binding.BindingId, selection.Binding.Generation,
                            selection.Binding.SourceNamespace), cursor, 100, operation.Token).ConfigureAwait(false);
                    foreach (var item in page.Items.Where(item => item.ProjectionState == "completed"))
                        completed.Add(item.UploadId);
                    cursor = page.NextCursor;
                    if (cursor is not null && (!cursors.Add(cursor) || cursors.Count > 1000))
                        throw new ArchiveReadException("invalid_response", false);
                } while (cursor is not null);
                PublishFolderCoverage(mailbox, selection, statuses, completed, exclusions);
            }
            catch (ArchiveReadException) { }
        }
        return CachedFolderState(mailbox.Id, folder);
    }
}
