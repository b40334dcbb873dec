/*
 * Builds the mail workspace page from the application services, then opens the other windows and
 * side panels that the page's requests and the menu ask for. Page requests and most menu items go
 * through Run, so a failed or cancelled task becomes a notice or nothing at all, and never an
 * unhandled exception. The provider mailbox manager is opened lazily through ManagerAsync and
 * cached, so mailboxes, search, rules and folder saving all share one engine. Side panels are kept
 * in _panels; the Present, DockSide, TogglePanel and ClosePanel methods move each one between the
 * docked column, its own window and closed. Closing can hide the window to the tray, while
 * Window_Closed cancels _lifetime, closes panels and disposes an unshared manager.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using SelveNex.ArchiveUpload;
using SelveNex.Composition;
using SelveNex.Intelligence;
using SelveNex.Providers;
using SelveNex.Reading;
using SelveNex.Responders;
using SelveNex.Themes;
using SelveNex.Workspace;

namespace SelveNex.Shell;

/// <summary>
/// The main window: hosts the mail workspace page and opens, from its requests and the menu, the
/// other windows and panels with the services they take.
/// </summary>
public partial class MailWindow : Window
{
    private readonly MailApplicationServices _services;
    /// <summary>
    /// When set, the constructor returns before account wiring and splash handling, and
    /// Window_Closing never hides the window to the tray.
    /// </summary>
    private readonly bool _verificationOnly;
    /// <summary>
    /// Upper bound after which the splash is closed even if the startup Inbox check never reports
    /// that it has ended.
    /// </summary>
    private static readonly TimeSpan SplashLimit = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Token given to the asynchronous service calls; Window_Closed cancels it, and Run stays
    /// silent on the cancellation that results.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Holds every open panel, docked or detached; a panel missing from here counts as closed, and
    /// Reveal and TogglePanel ignore it.
    /// </summary>
    private readonly Dictionary<FrameworkElement, PanelSlot> _panels = [];
    private MailLaunchSplash? _splash;
    /// <summary>
    /// Holds the opening task itself, not its result, so requests made while it is still opening
    /// share one open.
    /// </summary>
    private Task<ProviderMailboxManager>? _manager;
    /// <summary>
    /// The mailboxes and archive windows each exist at most once; their Closed handlers clear these
    /// fields so the next request builds a new window.
    /// </summary>
    private MailboxesWindow? _mailboxes;
    private MailArchiveWindow? _archive;
    /// <summary>
    /// The live instance of each panel kind; ClosePanel clears the matching field, so the next
    /// request builds a new panel.
    /// </summary>
    private RespondersPanel? _responders;
    private RulesPanel? _rules;
    private MailSearchPanel? _search;
    /// <summary>
    /// Lets Window_Closing allow the close instead of hiding the window to the tray.
    /// </summary>
    private bool _exiting;
    /// <summary>
    /// Set first in Window_Closed, so account updates and notices that arrive late are skipped.
    /// </summary>
    private bool _closed;

    internal MailWindow(MailApplicationServices services, bool verificationOnly, MailLaunchSplash? splash, bool startWithBottomReader)
    {
        _services = services ?? throw new ArgumentNullException(nameof(services));
        _verificationOnly = verificationOnly;
        _splash = splash;
        InitializeComponent();
        // The page is created even for a verification window, so WorkspacePage is never null after
        // construction.
        WorkspacePage = new MailWorkspacePage(services.Mailbox, services.Search, services.AppearancePreferences);
        PageHost.Content = WorkspacePage;
        WorkspacePage.ConfigureImageLoader(new RemoteMailImageLoader());
        // Each request handler wraps its work in Run, because these lambdas cannot await and an
        // escaped exception would reach the dispatcher.
        WorkspacePage.ComposeRequested += (_, _) => Run(ComposeAsync);
        WorkspacePage.SearchRequested += (_, _) => Run(() => OpenSearchAsync(null, null));
        // The retained search carries the page's current search text into the panel as its phrase.
        WorkspacePage.RetainedSearchRequested += (_, _) => Run(() => OpenSearchAsync(null, null, WorkspacePage.SearchText));
        WorkspacePage.FolderSearchRequested += (mailbox, folder) => Run(() => OpenSearchAsync(mailbox, folder));
        WorkspacePage.AccountRequested += (_, _) => Run(AccountAsync);
        WorkspacePage.ManageMailboxesRequested += (_, _) => Run(() => OpenMailboxesAsync(null));
        WorkspacePage.RulesRequested += (mailbox, folder) => Run(() => OpenRulesAsync(mailbox, folder));
        WorkspacePage.RespondersRequested += (row, mode) => Run(() => OpenRespondersAsync(row, mode));
        // The switch goes through the page's own layout selector, which applies and saves it.
        if (startWithBottomReader)
            _ = WorkspacePage.ExecuteMailboxCommandAsync("reader:" + ReadingPanePlacement.Bottom);
        // A verification window stops here: it does not subscribe to account changes, and it never
        // dismisses the splash on Loaded.
        if (verificationOnly) return;
        // The menu item is hidden when no startup registration service exists, for example in the
        // preview.
        StartWithWindowsItem.Visibility = services.StartupRegistration is null ? Visibility.Collapsed : Visibility.Visible;
        // Unsubscribed in Window_Closed, so the session does not keep calling into a closed
        // window.
        services.AccountSession.Changed += Account_Changed;
        UpdateAccount();
        // Deferred to Loaded so the splash is handed off only once the main window exists on
        // screen.
        Loaded += (_, _) => DismissSplashWhenReady();
    }

    internal MailWorkspacePage WorkspacePage { get; }

    /// <summary>Raised when closing hid the window into the notification area instead.</summary>
    internal event EventHandler? HiddenToTray;

    /// <summary>Releases an unshown verification window and its page without leaving a window behind.</summary>
    internal void CloseUnshownVerificationWindow()
    {
        // Marks the close as intended, so Window_Closing does not cancel it and hide the window
        // instead.
        _exiting = true;
        Close();
    }

    internal void ShowNotice(string text)
    {
        // A new notice replaces the previous text; the bar stays visible until DismissNotice_Click
        // collapses it.
        NoticeText.Text = text;
        NoticeBar.Visibility = Visibility.Visible;
    }

    internal void RestoreFromTray()
    {
        // Undoes what Window_Closing did when it hid the window: it shows the window, un-minimizes
        // it, resumes reading and brings it forward.
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        WorkspacePage.SetTrayReadingSuspended(false);
        StartupForegroundActivator.TryActivate(this);
    }

    internal void CloseForExit()
    {
        // Only this flag separates a real exit from a close that the tray setting would turn into
        // hiding.
        _exiting = true;
        Close();
    }

    // Composing.

    internal void OpenComposer(IMailComposerSessionFactory factory)
    {
        // The composer is owned by this window and reports its errors through this window's notice
        // bar.
        var composer = new ComposerWindow(factory, _services, ShowNotice) { Owner = this };
        composer.Show();
    }

    private async Task ComposeAsync()
    {
        // A connected workspace asks its provider for a new composer session, which can fail with
        // a provider error code; the preview uses the shared factory directly.
        if (_services.Mailbox is IRealMailboxWorkspace real)
        {
            try { OpenComposer(await real.NewComposerAsync(_lifetime.Token)); }
            catch (ProviderMailboxException exception) { ShowNotice(ProviderComposerHost.ErrorMessage(exception.Code)); }
            return;
        }
        OpenComposer(_services.Composers);
    }

    /// <summary>The local Outbox: saved drafts and queued messages of the selected mailbox; one reopens in a composer.</summary>
    internal async void ShowOutbox()
    {
        // This method is async void and is not routed through Run, so it catches its own failures
        // below.
        if (_services.Mailbox is not IRealMailboxWorkspace real)
        {
            ShowNotice("Outbox and drafts are not available in this preview.");
            return;
        }
        try
        {
            // Drafts are fetched before any window is built, so a failure shows a notice and no
            // empty window appears.
            var drafts = await real.SavedDraftsAsync(_lifetime.Token);
            // DisplayMemberPath makes each list entry show OutboxRow.Label.
            var list = new ListBox { Margin = new Thickness(12), DisplayMemberPath = nameof(OutboxRow.Label) };
            list.ItemsSource = drafts.Select(draft => new OutboxRow(draft)).ToArray();
            var open = new Button { Content = "Open", Padding = new Thickness(16, 4, 16, 4), Margin = new Thickness(12, 0, 12, 12), HorizontalAlignment = HorizontalAlignment.Right };
            var panel = new DockPanel();
            DockPanel.SetDock(open, Dock.Bottom);
            panel.Children.Add(open);
            panel.Children.Add(list);
            var window = new Window { Title = "Outbox and drafts", Width = 560, Height = 420, Owner = this, Content = panel, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            // Resource references rather than fixed brushes, so the dialog follows a theme change
            // made while it is open.
            window.SetResourceReference(BackgroundProperty, "SurfaceBrush");
            window.SetResourceReference(ForegroundProperty, "TextPrimaryBrush");
            // Shared by the Open button and a double-click; with nothing selected it does nothing.
            async void OpenSelected()
            {
                if (list.SelectedItem is not OutboxRow row) return;
                // The picker closes before the restore, so it is already gone even when the
                // restore then fails with a notice.
                window.Close();
                try { OpenComposer(await real.RestoreDraftAsync(row.Draft.Id, _lifetime.Token)); }
                catch (OperationCanceledException) { }
                catch (ProviderMailboxException exception) { ShowNotice(ProviderComposerHost.ErrorMessage(exception.Code)); }
            }
            open.Click += (_, _) => OpenSelected();
            list.MouseDoubleClick += (_, _) => OpenSelected();
            window.Show();
        }
        catch (OperationCanceledException) { }
        catch (ProviderMailboxException exception) { ShowNotice(ProviderComposerHost.ErrorMessage(exception.Code)); }
    }

    private sealed record OutboxRow(MailDraftInfo Draft)
    {
        /// <summary>
        /// A blank or whitespace subject shows as "(no subject)", followed by the state and the
        /// local time in the short general "g" format.
        /// </summary>
        public string Label => $"{(string.IsNullOrWhiteSpace(Draft.Subject) ? "(no subject)" : Draft.Subject)} · {Draft.State} · {Draft.UpdatedAt.LocalDateTime:g}";
    }

    // AI.

    internal void OpenAiForMessages(IReadOnlyList<MailMessageItem> rows, MailAiOperation operation)
    {
        // WorkItem returns an item for every row, so this returns early only when no rows were
        // passed in, and no empty review window opens.
        var items = rows.Select(WorkItem).ToArray();
        if (items.Length == 0) return;
        new MailAiReviewWindow(_services, operation, items) { Owner = this }.Show();
    }

    internal Task OpenAiResponseBatchOverlayAsync(MailMessageItem[] rows, string folder)
    {
        var items = rows.Select(WorkItem).ToArray();
        if (items.Length == 0) return Task.CompletedTask;
        // The operation is always Reply and the folder name goes into the title; the window is
        // modeless, so the task is already complete.
        new MailAiReviewWindow(_services, MailAiOperation.Reply, items) { Owner = this, Title = "AI responses · " + folder }.Show();
        return Task.CompletedTask;
    }

    /// <summary>A connected row reads its message and replies through its commands; a preview row offers its own text.</summary>
    private MailAiWorkItem WorkItem(MailMessageItem row)
    {
        // The message is read only when the AI work asks for it; the reply delegate exists only
        // when the session offers commands.
        if (_services.Mailbox is IRealMailboxWorkspace real && real.CreateMessageWindowSession(row) is { } session)
        {
            return new MailAiWorkItem(row.Id, row.Subject,
                async token =>
                {
                    var message = await session.ReadAsync(token);
                    return new MailAiSource(message.Subject, message.Sender, message.Body);
                },
                session.Commands is { } commands ? token => commands.ForWindowAsync(MailMessageAction.Reply, token) : null);
        }
        // A row without a session uses its own subject, sender and preview text, and has no reply
        // command.
        return new MailAiWorkItem(row.Id, row.Subject,
            _ => Task.FromResult(new MailAiSource(row.Subject, row.Sender, row.Preview)));
    }

    // Folder database saving (the page's folder menu).

    internal FolderDatabaseState FolderDatabaseStatus(Guid mailbox, string folder) =>
        _services.DatabaseArchive.CachedFolderState(mailbox, folder);

    /// <summary>
    /// Goes through the manager, so in the preview or for a mailbox that is no longer connected it
    /// throws InvalidOperationException.
    /// </summary>
    internal async Task<FolderDatabaseState> FolderDatabaseStatusAsync(Guid mailbox, string folder) =>
        await _services.DatabaseArchive.RefreshFolderAsync(await MailboxAsync(mailbox), folder, _lifetime.Token);

    /// <summary>
    /// The mailbox is resolved before the window is created, so a missing mailbox fails here
    /// instead of inside the folder window.
    /// </summary>
    internal async Task ShowFolderDatabaseStatusAsync(Guid mailbox, string folder) =>
        new FolderDatabaseWindow(_services, await MailboxAsync(mailbox), folder) { Owner = this }.Show();

    /// <summary>The change runs in the folder window, which asks for authorization when saving needs it.</summary>
    internal async Task SetFolderDatabaseBufferingAsync(Guid mailbox, string folder, bool enabled) =>
        new FolderDatabaseWindow(_services, await MailboxAsync(mailbox), folder, enabled) { Owner = this }.Show();

    // The services' mailbox manager.

    /// <summary>The application's manager, opened once; a manager that isn't shared is disposed with this window.</summary>
    private Task<ProviderMailboxManager> ManagerAsync()
    {
        // A pending or finished task is reused; only a faulted or cancelled one is replaced on the
        // next call, which retries the open.
        if (_manager is { IsFaulted: false, IsCanceled: false }) return _manager;
        // The in-memory preview has no mailbox engine: its mail is the sample list on the page.
        if (!_services.ProviderMailboxes.IsEnabled)
            throw new InvalidOperationException("Mailboxes, saved-mail search and rules are not available in this preview.");
        // Stored before anyone awaits it, so callers that arrive while it is still opening get the
        // same task.
        return _manager = _services.ProviderMailboxes.OpenAsync(_lifetime.Token);
    }

    private async Task<ProviderMailbox> MailboxAsync(Guid id)
    {
        // Awaits the shared manager, so the preview's InvalidOperationException reaches the caller
        // and Run shows its message.
        var manager = await ManagerAsync();
        return (await manager.MailboxesAsync(_lifetime.Token)).FirstOrDefault(box => box.Id == id)
            ?? throw new InvalidOperationException("This mailbox is no longer connected.");
    }

    /// <summary>The given mailbox, else the one selected in the workspace, else the first.</summary>
    private async Task<ProviderMailbox?> ChosenMailboxAsync(Guid? id)
    {
        // For example, with no id given and mailbox B selected in the workspace, B is returned; if
        // nothing matches, the first mailbox is returned; with no mailboxes at all, null.
        var boxes = await (await ManagerAsync()).MailboxesAsync(_lifetime.Token);
        var wanted = id ?? (_services.Mailbox as IRealMailboxWorkspace)?.SelectedMailbox?.Id;
        return boxes.FirstOrDefault(box => box.Id == wanted) ?? boxes.FirstOrDefault();
    }

    // Windows.

    private async Task OpenMailboxesAsync(Guid? mailbox)
    {
        // A second request only activates the mailboxes window that is already open.
        if (_mailboxes is { } open) { open.Activate(); return; }
        var manager = await ManagerAsync();
        // The mailboxes window is told it does not own the manager, so closing it leaves the
        // shared engine running; this window decides on disposal in Window_Closed.
        var window = new MailboxesWindow(manager, ownsManager: false, initialMailboxId: mailbox, returnToMainAfterConnect: true,
            databaseArchive: _services.DatabaseArchive, captureAuthorization: _services.CaptureAuthorization,
            databaseIdentity: _services.AccountSession) { Owner = this };
        // After a connection succeeds, the main window is brought forward again.
        window.ConnectedAndReturning += (_, _) => StartupForegroundActivator.TryActivate(this);
        window.Closed += (_, _) => _mailboxes = null;
        _mailboxes = window;
        window.Show();
    }

    private async Task AccountAsync()
    {
        var account = _services.AccountSession;
        // The preview has no sign-in.
        if (!account.IsEnabled)
        {
            ShowNotice("Sign-in is not available in this preview.");
            return;
        }
        // When signed in, the only action offered is sign-out, and answering No leaves the session
        // as it is.
        if (account.Profile is { } profile)
        {
            if (MessageBox.Show(this, $"Signed in to IxberexAI as {profile.Email}. Sign out?", "IxberexAI account",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                await account.SignOutAsync(_lifetime.Token);
            return;
        }
        // When signed out, the sign-in dialog is modal, so this task ends only when the dialog
        // closes.
        new MailSignInWindow(account) { Owner = this }.ShowDialog();
    }

    private void OpenArchive()
    {
        if (_archive is { } open) { open.Activate(); return; }
        // Archives is null in the preview, so a notice is shown and no window opens.
        if (_services.Archives is not { } archives)
        {
            ShowNotice("The local archive is not available in this preview.");
            return;
        }
        var window = new MailArchiveWindow(archives, _services.AccountSession) { Owner = this };
        // The archive window's sign-in request takes the same account flow as the menu.
        window.SignInRequested += (_, _) => Run(AccountAsync);
        window.Closed += (_, _) => _archive = null;
        _archive = window;
        window.Show();
    }

    // Panels: docked at the right of the page, or detached into their own window.

    private async Task OpenSearchAsync(Guid? mailbox, string? folder, string? phrase = null)
    {
        // The manager is opened first, so in the preview this throws before any panel is created.
        var manager = await ManagerAsync();
        if (_search is null)
        {
            // The panel is built and registered only once; later requests reveal it and then
            // refresh its mailbox list below.
            var panel = new MailSearchPanel(manager);
            panel.DockRequested += () => TogglePanel(panel);
            panel.HideRequested += () => ClosePanel(panel);
            // Result windows use the manager captured here, when the panel was created.
            panel.OpenResultRequested += (id, hit) => Run(() => OpenSearchResultAsync(manager, id, hit));
            _search = panel;
            Present(panel, "Search saved mail", detached => panel.SetDetached(detached, "mail window"));
        }
        else Reveal(_search);
        // The mailbox list and its selection are refreshed on every request, including when the
        // panel is reused.
        var boxes = await manager.MailboxesAsync(_lifetime.Token);
        var selected = (await ChosenMailboxAsync(mailbox))?.Id;
        _search.SetMailboxes(boxes, selected);
        // A folder scope is set only when a mailbox was found, a folder was given and the panel
        // accepts that mailbox.
        if (selected is { } id && folder is not null && _search.ChooseMailbox(id)) _search.SetFolderScope([folder]);
        // The phrase replaces the search text only when one is given, so a menu request keeps
        // whatever the user typed before.
        if (phrase is not null) _search.Phrase.Text = phrase;
    }

    private async Task OpenSearchResultAsync(ProviderMailboxManager manager, Guid mailbox, RetainedSearchHit hit)
    {
        var session = await manager.CreateSearchMessageSessionAsync(mailbox, hit, _lifetime.Token);
        new MailMessageWindow(session, WorkspacePage.Layout.LoadExternalImagesAutomatically) { Owner = this }.Show();
    }

    private async Task OpenRulesAsync(Guid? mailbox, string? folder)
    {
        var manager = await ManagerAsync();
        // Without any connected mailbox, a notice is shown and the panel is neither created nor
        // revealed.
        if (await ChosenMailboxAsync(mailbox) is not { } box)
        {
            ShowNotice("Connect a mailbox in Manage mailboxes before adding rules.");
            return;
        }
        if (_rules is null)
        {
            var panel = new RulesPanel(manager);
            // The authoring assistant is attached only when a rule-authoring service exists.
            if (_services.RuleAuthoring is { } authoring) panel.ConfigureAssistant(authoring);
            panel.DockRequested += (_, _) => TogglePanel(panel);
            panel.HideRequested += (_, _) => ClosePanel(panel);
            // After the authorization dialog closes, the panel rechecks its AI capability whatever
            // the dialog's result.
            panel.AuthorizeAiRequested += (_, _) => Run(async () => { await AuthorizeRulesAsync(); await panel.RefreshAiCapabilityAsync(); });
            _rules = panel;
            Present(panel, "Rules", panel.SetDetached);
        }
        else Reveal(_rules);
        // Every request points the panel at the chosen mailbox and folder, including a panel that
        // was already open.
        await _rules.SetMailboxAsync(box, folder);
    }

    private async Task AuthorizeRulesAsync()
    {
        // Needs both an authorization service and a signed-in profile; otherwise it falls back to
        // the account flow of sign-in or sign-out.
        if (_services.RulesAuthorization is { } authorization && _services.AccountSession.Profile is { } profile)
            new MailSignInWindow(authorization, profile.Subject, profile.Email) { Owner = this }.ShowDialog();
        else await AccountAsync();
    }

    private async Task OpenRespondersAsync(MailMessageItem? row, ResponderMode mode)
    {
        // Responders is null when the sign-in service is not offered.
        if (_services.Responders is not { } responders)
        {
            ShowNotice("AI Responders need the IxberexAI sign-in, which this preview doesn't offer.");
            return;
        }
        if (_responders is null)
        {
            // The responder workspace is opened once, when the panel is first built, and lives as
            // long as that panel.
            var workspace = await responders.OpenAsync(_lifetime.Token);
            var panel = new RespondersPanel(workspace) { SelectKnowledgeDocuments = PickDocuments };
            panel.DockRequested += () => TogglePanel(panel);
            panel.HideRequested += () => ClosePanel(panel);
            panel.AuthorizeAiRequested += () => Run(async () => { await AuthorizeRespondersAsync(); await panel.RefreshAuthorizationAsync(); });
            // Each conversation gets its own link panel, built on the responder workspace and its
            // status access.
            panel.LinkedWorkRequested += conversation => panel.SetLinkedWorkContent(new StatusEndpointLinkPanel(
                workspace, conversation, responders.StatusAccess, responders.StatusAccess.SaveAsync));
            _responders = panel;
            Present(panel, "AI Responders", panel.SetDetached);
        }
        else Reveal(_responders);
        // A conversation draft is prepared only for a given row in a connected workspace, and only
        // when the capture returns a result.
        if (row is not null && _services.Mailbox is RealMailboxWorkspace real
            && await real.CaptureResponderAsync(row, mode, _lifetime.Token) is { } capture)
            _responders.SetConversationDraft(capture.Activation, capture.Mailbox.Name);
    }

    private async Task AuthorizeRespondersAsync()
    {
        // The same fallback as for rules: without an authorization service or a profile, the
        // account flow runs instead.
        if (_services.ResponderAuthorization is { } authorization && _services.AccountSession.Profile is { } profile)
            new MailSignInWindow(authorization, profile.Subject, profile.Email) { Owner = this }.ShowDialog();
        else await AccountAsync();
    }

    private string[]? PickDocuments()
    {
        var dialog = new OpenFileDialog { Multiselect = true, Title = "Add knowledge documents" };
        // A cancelled dialog returns null rather than an empty array.
        return dialog.ShowDialog(this) == true ? dialog.FileNames : null;
    }

    /// <summary>
    /// Holds the title used for a detached window, the callback that tells the panel whether it is
    /// detached, and the window while it is detached.
    /// </summary>
    private sealed class PanelSlot(string title, Action<bool> setDetached)
    {
        internal string Title { get; } = title;
        internal Action<bool> SetDetached { get; } = setDetached;
        internal Window? Window { get; set; }
    }

    /// <summary>Docks a new panel; the panel docked before it is closed.</summary>
    private void Present(FrameworkElement panel, string title, Action<bool> setDetached)
    {
        // Only one panel is docked at a time: the one already docked is closed and disposed, not
        // detached; detached panels are left alone.
        if (SidePanelHost.Content is FrameworkElement previous) ClosePanel(previous);
        _panels[panel] = new PanelSlot(title, setDetached);
        DockSide(panel);
    }

    private void DockSide(FrameworkElement panel)
    {
        SidePanelHost.Content = panel;
        SidePanelFrame.Visibility = Visibility.Visible;
        // The width is 38% of the window, clamped to the range 380 to 560: at 1200 it is 456, at
        // 800 it rises to 380, at 2000 it stops at 560.
        SidePanelColumn.Width = new GridLength(Math.Min(560, Math.Max(380, ActualWidth * 0.38)));
        // The panel must already be in _panels, which Present does first, because the indexer
        // throws for an unknown panel.
        _panels[panel].SetDetached(false);
    }

    private void Undock()
    {
        // Only empties the column; the panel stays registered and is not disposed.
        SidePanelHost.Content = null;
        SidePanelFrame.Visibility = Visibility.Collapsed;
        SidePanelColumn.Width = new GridLength(0);
    }

    private void Reveal(FrameworkElement panel)
    {
        // A panel that was already closed is ignored.
        if (!_panels.TryGetValue(panel, out var slot)) return;
        // A detached panel's window is activated; a registered panel that is not docked is docked
        // again.
        if (slot.Window is { } window) window.Activate();
        else if (!ReferenceEquals(SidePanelHost.Content, panel)) DockSide(panel);
    }

    private void TogglePanel(FrameworkElement panel)
    {
        if (!_panels.TryGetValue(panel, out var slot)) return;
        if (slot.Window is { } detached)
        {
            // Attach: the detached window gives the panel back before it closes.
            slot.Window = null;
            // The content is removed before Close so the panel can be placed in the side column.
            detached.Content = null;
            detached.Close();
            // Docking takes the column, so a different panel docked there is closed.
            if (SidePanelHost.Content is FrameworkElement other) ClosePanel(other);
            DockSide(panel);
            return;
        }
        // Detaching: the panel leaves the column and becomes the content of its own window.
        Undock();
        var window = new Window { Title = slot.Title + " · SelveNex", Width = 760, Height = 780, Owner = this, Content = panel };
        window.SetResourceReference(BackgroundProperty, "SurfaceBrush");
        window.SetResourceReference(ForegroundProperty, "TextPrimaryBrush");
        // A user closing the detached window closes the panel; the reference check skips this when
        // reattaching has already cleared the slot.
        window.Closed += (_, _) => { if (ReferenceEquals(slot.Window, window)) ClosePanel(panel); };
        slot.Window = window;
        slot.SetDetached(true);
        window.Show();
    }

    private void ClosePanel(FrameworkElement panel)
    {
        // Removing first makes the call run once, so the Closed handler of the window closed below
        // returns early.
        if (!_panels.Remove(panel, out var slot)) return;
        if (ReferenceEquals(SidePanelHost.Content, panel)) Undock();
        // The content is taken out before Close, and slot.Window is already null by the time the
        // Closed handler runs.
        if (slot.Window is { } window) { slot.Window = null; window.Content = null; window.Close(); }
        // Clears whichever field held this panel, so the next request creates a new one.
        if (ReferenceEquals(panel, _search)) _search = null;
        if (ReferenceEquals(panel, _rules)) _rules = null;
        if (ReferenceEquals(panel, _responders)) _responders = null;
        (panel as IDisposable)?.Dispose();
    }

    // The account, the splash and the window's life.

    private void Account_Changed(object? sender, EventArgs e) => Dispatcher.BeginInvoke(UpdateAccount);

    private void UpdateAccount()
    {
        // An update queued through the dispatcher before the window closed is dropped here.
        if (_closed) return;
        var account = _services.AccountSession;
        WorkspacePage.UpdateAccountPresentation(account.IsEnabled, account.IsBusy, account.Profile?.DisplayName);
    }

    /// <summary>
    /// While the connected workspace checks the Inbox at startup the splash stays on top and offers
    /// the saved mail; it closes once the check ends.
    /// </summary>
    private void DismissSplashWhenReady()
    {
        // No splash was given, or it is already closed.
        if (_splash is not { } splash) return;
        // The splash is kept only while a connected workspace is still checking the Inbox at
        // startup; otherwise it closes at once.
        if (_services.Mailbox is RealMailboxWorkspace real && real.IsCheckingStartupInbox)
        {
            splash.Topmost = true;
            // While it waits, the splash offers to open the saved Inbox now.
            splash.OfferSavedMail(real.OpenSavedInboxNow);
            void Checked(object? sender, EventArgs e)
            {
                // Runs on every Changed: it keeps waiting while the check continues and the splash
                // is not dismissed, and closes once either condition ends.
                if (real.IsCheckingStartupInbox && !splash.Dismissed.IsCompleted) return;
                // The handler unsubscribes itself, so the close is queued once from this path.
                real.Changed -= Checked;
                Dispatcher.BeginInvoke(CloseSplash);
            }
            real.Changed += Checked;
            // A check that never settles (a failed open) still lets the window come forward.
            _ = Task.Delay(SplashLimit).ContinueWith(_ => Dispatcher.BeginInvoke(CloseSplash), TaskScheduler.Default);
            return;
        }
        CloseSplash();
    }

    private void CloseSplash()
    {
        // The field is taken and cleared, so the splash is closed at most once however many of the
        // handler, the timer and Window_Closed call this.
        var splash = _splash;
        _splash = null;
        splash?.Close();
        // Brings the window forward only while it is open and visible, not once it is hidden to
        // the tray.
        if (!_closed && IsVisible) StartupForegroundActivator.TryActivate(this);
    }

    /// <summary>
    /// The page is told of each window state change.
    /// </summary>
    private void Window_StateChanged(object? sender, EventArgs e) => WorkspacePage.SetColumnWindowState(WindowState);

    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        // With "Keep running in the notification area" closing hides the window; the tray's Exit ends the program.
        if (_exiting || _verificationOnly || !WorkspacePage.Layout.KeepRunningInTray) return;
        // The close is cancelled and the window hidden instead; reading is suspended until
        // RestoreFromTray resumes it.
        e.Cancel = true;
        Hide();
        WorkspacePage.SetTrayReadingSuspended(true);
        HiddenToTray?.Invoke(this, EventArgs.Empty);
    }

    private async void Window_Closed(object? sender, EventArgs e)
    {
        // Set before anything else, so work still finishing sees the window as closed and shows no
        // notices.
        _closed = true;
        _services.AccountSession.Changed -= Account_Changed;
        CloseSplash();
        // Copied first, because ClosePanel removes entries from the dictionary.
        foreach (var panel in _panels.Keys.ToArray()) ClosePanel(panel);
        WorkspacePage.Deactivate();
        // Outstanding service calls are cancelled after the page is deactivated; Run ignores the
        // cancellation that results.
        _lifetime.Cancel();
        // The manager is disposed only when it is not shared; the opening task may itself fault,
        // and any failure at this point is ignored.
        if (_manager is { } opening && !_services.ProviderMailboxes.SharesManager)
        {
            try { await (await opening).DisposeAsync(); }
            catch (Exception) { }
        }
    }

    /// <summary>Runs a request's work; a failure becomes a notice, a cancellation stays silent.</summary>
    private async void Run(Func<Task> work)
    {
        // Only the listed exception types become notices; any other type passes on to the
        // dispatcher.
        try { await work(); }
        catch (OperationCanceledException) { }
        catch (ProviderMailboxException exception) { if (!_closed) ShowNotice(ProviderComposerHost.ErrorMessage(exception.Code)); }
        catch (Exception exception) when (exception is InvalidOperationException or ResponderException or DatabaseArchiveException or IOException or HttpRequestException)
        {
            // Once the window is closed no notice is shown, because the notice bar belongs to a
            // closed window.
            if (!_closed) ShowNotice(exception.Message);
        }
    }

    // Menu.

    private void Account_Click(object sender, RoutedEventArgs e) => Run(AccountAsync);
    private void ManageMailboxes_Click(object sender, RoutedEventArgs e) => Run(() => OpenMailboxesAsync(null));
    private void Archive_Click(object sender, RoutedEventArgs e) => OpenArchive();
    private void Outbox_Click(object sender, RoutedEventArgs e) => ShowOutbox();
    /// <summary>
    /// The archive status is read first and then shown in an information window.
    /// </summary>
    private void ArchiveStatus_Click(object sender, RoutedEventArgs e) => Run(async () =>
        new MailInformationWindow("Archive status", await _services.ArchiveStatus.ReadAsync(_lifetime.Token)) { Owner = this }.Show());
    private void Search_Click(object sender, RoutedEventArgs e) => Run(() => OpenSearchAsync(null, null));
    private void Rules_Click(object sender, RoutedEventArgs e) => Run(() => OpenRulesAsync(null, null));
    /// <summary>
    /// Opened from the menu with no row, so no conversation draft is prepared, and with the default
    /// mode.
    /// </summary>
    private void Responders_Click(object sender, RoutedEventArgs e) => Run(() => OpenRespondersAsync(null, default));
    /// <summary>
    /// The About window is told whether the local archive is absent.
    /// </summary>
    private void About_Click(object sender, RoutedEventArgs e) => new MailAboutWindow(_services.Archives is null) { Owner = this }.ShowDialog();
    private void Exit_Click(object sender, RoutedEventArgs e) => CloseForExit();
    private void DismissNotice_Click(object sender, RoutedEventArgs e) => NoticeBar.Visibility = Visibility.Collapsed;

    private void KeepInTray_Click(object sender, RoutedEventArgs e)
    {
        // The check mark is taken as the requested value and then reset from the saved layout, so
        // a failed save shows the old state again.
        if (!WorkspacePage.TrySaveTrayPreference(KeepInTrayItem.IsChecked)) ShowNotice("The setting could not be saved.");
        KeepInTrayItem.IsChecked = WorkspacePage.Layout.KeepRunningInTray;
    }

    private void StartWithWindows_Click(object sender, RoutedEventArgs e)
    {
        if (_services.StartupRegistration is not { } registration) return;
        // The check mark is reread from the registry afterwards, so it shows the real Run entry
        // even when the change failed.
        if (!registration.TrySetEnabled(StartWithWindowsItem.IsChecked)) ShowNotice("Start with Windows could not be changed.");
        StartWithWindowsItem.IsChecked = registration.IsEnabled;
    }

    private void Theme_Click(object sender, RoutedEventArgs e)
    {
        // The menu item's Tag must name a theme value; an item with any other tag is ignored.
        if ((sender as MenuItem)?.Tag is not string tag || !Enum.TryParse<MailThemePreference>(tag, out var theme)) return;
        App.ApplyTheme(theme);
        // Access-key underscores are removed from the header, so "_Dark" becomes "Dark theme
        // applied.".
        WorkspacePage.AnnounceThemeChange(((MenuItem)sender).Header.ToString()!.Replace("_", "") + " theme applied.");
        // The theme stays applied even when saving it fails.
        if (!_services.ThemePreferences.TrySave(theme)) ShowNotice("The theme is applied but could not be saved.");
        UpdateMenus();
    }

    /// <summary>Runs a layout command of the page; the check marks then follow the layout it saved.</summary>
    private void LayoutCommand_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as MenuItem)?.Tag is not string command) return;
        Run(async () =>
        {
            // The menus are refreshed even when the command throws; Run then shows the error as a
            // notice.
            try { await WorkspacePage.ExecuteMailboxCommandAsync(command); }
            finally { UpdateMenus(); }
        });
    }

    private void ViewMenu_Opened(object sender, RoutedEventArgs e) => UpdateMenus();

    private void ColumnsMenu_Opened(object sender, RoutedEventArgs e)
    {
        // The columns menu is rebuilt from the page each time it opens.
        ColumnsMenu.Items.Clear();
        WorkspacePage.PopulateColumnsMenu(ColumnsMenu.Items);
    }

    /// <summary>Check marks follow the saved choices each time the window is shown.</summary>
    private void UpdateMenus()
    {
        // Uses the saved theme, or the detected Windows preference when none is saved.
        var theme = _services.ThemePreferences.LoadOrDefault(MailThemeManager.DetectWindowsPreference());
        // An item is checked when its Tag equals the theme's enum name.
        foreach (var item in ThemeMenu.Items.OfType<MenuItem>()) item.IsChecked = Equals(item.Tag, theme.ToString());
        KeepInTrayItem.IsChecked = WorkspacePage.Layout.KeepRunningInTray;
        StartWithWindowsItem.IsChecked = _services.StartupRegistration?.IsEnabled == true;
        var layout = WorkspacePage.Layout;
        AutoFitColumnsItem.IsChecked = layout.AutoFitColumns;
        PaginationItem.IsChecked = layout.PaginateMessages;
        ExternalImagesItem.IsChecked = layout.LoadExternalImagesAutomatically;
        PreloadImagesItem.IsChecked = layout.PreloadExternalImages;
        GetMailAtStartupItem.IsChecked = layout.GetMailAtStartup;
        // Each item's Tag holds its command name, and the cast requires it to be a string; the
        // page decides whether each command is enabled.
        foreach (var item in new[] { AutoFitColumnsItem, PaginationItem, ExternalImagesItem, PreloadImagesItem, GetMailAtStartupItem, ResetLayoutItem })
            item.IsEnabled = WorkspacePage.CanExecuteMailboxCommand((string)item.Tag);
    }

    protected override void OnActivated(EventArgs e)
    {
        base.OnActivated(e);
        // The menus are refreshed on every activation, so changes made in other windows show up
        // when this one comes to the front.
        UpdateMenus();
    }
}
