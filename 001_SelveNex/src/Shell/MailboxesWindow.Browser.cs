/*
 * Drives the Manage mailboxes window. The constructor wires the manager, the captions, the item
 * sources and the event handlers. Window_Loaded then lists the mailboxes and opens the setup form
 * when there are none. A mailbox selection runs through MailboxSelectedAsync to LoadFoldersAsync,
 * which shows the folder tree and then reads a header page; picking a header opens that message in
 * the reader. Tokens from SelectionToken and _message, together with counters such as
 * _pageGeneration, _folderInventoryGeneration, _searchOpenGeneration and _fieldErrorRevision, let
 * stale async results be dropped once newer work starts or the window closes, and handlers that
 * manager events may raise off the UI thread post themselves back onto the Dispatcher.
 */
using System.ComponentModel;
using System.Globalization;
using System.Security;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using SelveNex.Accounts;
using SelveNex.ArchiveUpload;
using SelveNex.Providers;
using SelveNex.Scrolling;
using SelveNex.Workspace;

namespace SelveNex.Shell;

// The half of Manage mailboxes the other parts call: construction, the captions and lists of the
// tree MailboxesWindow.4 builds in code, the mailbox and folder lists, header pages, the reader,
// the connection form and its feedback, and the hooks a test or the Gmail sign-in uses.
public partial class MailboxesWindow
{
    /// <summary>
    /// Every selection and message token source is linked to this one, so cancelling it stops all
    /// of them together; manager calls that are not tied to a selection take its token directly.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// The full header list of the page shown, kept unchanged while an Empty Folder preview shows a
    /// filtered copy, so a rejected review can put every row back; ClearPage resets it to empty.
    /// </summary>
    private IReadOnlyList<ProviderHeader> _pageItems = [];
    /// <summary>
    /// Non-null while an Empty Folder review hides rows of the current page; while it is set,
    /// TrashMembershipRefreshed does not reload the page, so the hidden rows are not overwritten.
    /// </summary>
    private EmptyPreview? _emptyPreview;
    /// <summary>
    /// The attachments of the message in the reader; null hides the Attachments button, and
    /// ReceivedFiles_Click does nothing.
    /// </summary>
    private ReceivedAttachments? _shownFiles;

    /// <param name="manager">The mailbox manager; disposed with the window only when ownsManager is true.</param>
    /// <param name="initialMailboxId">The mailbox selected first, when it is listed.</param>
    /// <param name="returnToMainAfterConnect">Close and raise ConnectedAndReturning once a mailbox connects.</param>
    internal MailboxesWindow(ProviderMailboxManager manager, bool ownsManager = false, Guid? initialMailboxId = null,
        bool returnToMainAfterConnect = false, IMailboxDatabaseArchive? databaseArchive = null,
        IMailCaptureAuthorizationSession? captureAuthorization = null, IMailAccountSession? databaseIdentity = null)
    {
        _manager = manager;
        _ownsManager = ownsManager;
        _initialMailboxId = initialMailboxId;
        _returnToMainAfterConnect = returnToMainAfterConnect;
        // InitializeComponent must come first, because InitializePresentation and the item-source
        // assignments below set properties on the named elements it creates.
        InitializeComponent();
        InitializePresentation();
        // The scroll controller gets a function that maps each ProviderHeader row to
        // WorkMailEndpoint.SourceId and any other item to null.
        _scrolling = new MessageTableScrollController(Messages, item => item is ProviderHeader header ? WorkMailEndpoint.SourceId(header) : null);
        ProviderPicker.ItemsSource = MailboxSetupProvider.All;
        Region.ItemsSource = WorkMailEndpoint.Regions;
        // Index 0 is SslOnConnect and index 1 StartTls, as CustomSelector and LoadCustomSettings read them.
        IncomingTls.ItemsSource = new[] { "SSL/TLS", "STARTTLS" };
        SmtpTls.ItemsSource = new[] { "SSL/TLS", "STARTTLS" };
        // Index 0 gives the form a selected mailbox type before it is ever shown, so
        // UpdateProviderPresentation has a provider to describe.
        ProviderPicker.SelectedIndex = 0;
        // Loads the custom-server fields for no mailbox, the same call ShowConnectionPanel makes
        // when a new mailbox is added.
        LoadCustomSettings(null);
        InitializeDatabaseArchive(databaseArchive, captureAuthorization, databaseIdentity);
        InitializeMailboxPresentation();
        InitializeRetention();
        // Both this handler and EmptyFolderVisibilityChanged check Dispatcher.CheckAccess and
        // re-post themselves, so these events may be raised from any thread.
        _manager.TrashMembershipRefreshed += TrashMembershipRefreshed;
        FolderRemovalCommand.SearchVisibilityChanged += EmptyFolderVisibilityChanged;
        RemoveMailboxOperation = RemoveMailboxCoreAsync;
        // The first listing is asynchronous and cannot be awaited in a constructor, so it starts
        // from Loaded.
        Loaded += Window_Loaded;
    }

    /// <summary>Replaces the Google browser sign-in (a test hook); gets the address and gives the grant.</summary>
    internal Func<string, CancellationToken, Task<SecureString>>? GmailSignIn { get; set; }

    /// <summary>Replaces the manager's remembered-Gmail reconnect (a test hook).</summary>
    internal Func<ProviderMailbox, CancellationToken, Task<bool>>? GmailRememberedReconnect { get; set; }

    /// <summary>Shows the account and capture sign-in dialogs database saving asks for.</summary>
    internal Func<MailSignInWindow, bool?> DatabaseAuthorizationDialogPresenter { get; set; } = window => window.ShowDialog();

    /// <summary>
    /// Null when nothing is picked or the picked item is not a ProviderMailbox.
    /// </summary>
    private ProviderMailbox? Selected => MailboxPicker.SelectedItem as ProviderMailbox;

    /// <summary>
    /// ShowFolders stores each ProviderFolder in its TreeViewItem's Tag; this is null when no item
    /// is selected or the Tag holds something else.
    /// </summary>
    private ProviderFolder? SelectedFolder => (Folders.SelectedItem as TreeViewItem)?.Tag as ProviderFolder;

    /// <summary>
    /// A remembered Gmail sign-in that Google no longer accepts falls through to the browser
    /// sign-in; any other failure is reported.
    /// </summary>
    private static bool GmailNeedsBrowser(Exception error) =>
        error is ProviderMailboxException { Code: "gmail_authorization_required" or "authentication_failed" or "connect_required" };

    /// <summary>Brings this window back in front once Google has answered in the browser.</summary>
    private void PendingReturnFromGoogle()
    {
        // Posts itself to the UI thread and returns, so the activation below only ever runs on the
        // Dispatcher thread.
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(new Action(PendingReturnFromGoogle)); return; }
        // Nothing is brought forward once the window has closed or while it is hidden.
        if (!_closed && IsVisible) StartupForegroundActivator.TryActivate(this);
    }

    /// <summary>
    /// A one-way converter for the picker's item template; any value that is not a mailbox shows as
    /// an empty string.
    /// </summary>
    private sealed class MailboxLabelConverter : IValueConverter
    {
        public object Convert(object value, Type target, object parameter, CultureInfo culture) =>
            value is ProviderMailbox box ? box.DisplayLabel : "";
        /// <summary>
        /// The template binding is only ever read, so converting back is refused.
        /// </summary>
        public object ConvertBack(object value, Type target, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }

    // ---- The tree MailboxesWindow.4 builds: title, size, captions and lists ----

    private void InitializePresentation()
    {
        Title = "Manage mailboxes · SelveNex";
        Width = 1180; Height = 760; MinWidth = 760; MinHeight = 520;
        // With no system chrome, the caption is drawn by MailboxTitleBar and closed through
        // CaptionCloseButton, both set up below.
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.CanResizeWithGrip;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        MailboxFrame.BorderThickness = new(1);
        // A resource reference follows later changes to the named brush, whereas a value assigned
        // once would not.
        MailboxFrame.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
        MailboxFrame.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");

        CaptionCloseButton.Content = "✕"; CaptionCloseButton.Width = 46; CaptionCloseButton.ToolTip = "Close";
        // The title text is added only when the title bar's child is a DockPanel; otherwise the
        // caption stays without it.
        if (MailboxTitleBar.Child is DockPanel caption)
            caption.Children.Add(new TextBlock { Text = "Manage mailboxes", Margin = new(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeights.SemiBold });
        MailboxTitleBar.Height = 32; MailboxTitleBar.Background = Brushes.Transparent;

        // Each picker row is a TextBlock bound to the whole item ("."), which the converter turns
        // into the mailbox's DisplayLabel.
        var text = new FrameworkElementFactory(typeof(TextBlock));
        text.SetBinding(TextBlock.TextProperty, new Binding(".") { Converter = new MailboxLabelConverter() });
        MailboxPicker.ItemTemplate = new DataTemplate { VisualTree = text };
        MailboxPicker.Width = 260;
        AutomationProperties.SetName(MailboxPicker, "Mailbox");
        MailboxToolbar.Margin = new(12, 4, 12, 4);
        // Each tuple pairs a toolbar button with its caption, so every button gets the same margin
        // and padding in one pass.
        foreach (var (button, caption2) in new[] {
            (MailboxOrderButton, "Order…"), (AddMailboxButton, "Add mailbox"), (ReconnectButton, "Reconnect"),
            (DisconnectButton, "Disconnect"), (RemoveMailboxButton, "Remove…"), (SearchRetainedButton, "Search mail"),
            (MailboxSearchSettings, "Search settings…") })
        {
            button.Content = caption2; button.Margin = new(6, 0, 0, 0); button.Padding = new(8, 3, 8, 3);
        }
        MainMailboxCheckBox.Content = "Main mailbox"; MainMailboxCheckBox.VerticalAlignment = VerticalAlignment.Center;
        MailboxPresentationStatus.Margin = new(10, 0, 0, 0); MailboxPresentationStatus.VerticalAlignment = VerticalAlignment.Center;
        MailboxPresentationPanel.Margin = new(12, 0, 12, 4);

        ConnectionFeedbackFrame.Margin = new(12, 4, 12, 4); ConnectionFeedbackFrame.Padding = new(8);
        ConnectionFeedbackFrame.Visibility = Visibility.Collapsed;
        ConnectionFeedbackHeading.FontWeight = FontWeights.SemiBold;
        // A polite live region lets screen readers announce new feedback text without interrupting
        // what they are reading.
        AutomationProperties.SetLiveSetting(ConnectionFeedback, AutomationLiveSetting.Polite);

        RememberMailbox.Content = "Remember on this PC"; RememberMailbox.IsChecked = true; RememberMailbox.VerticalAlignment = VerticalAlignment.Center;
        ConnectButton.Content = "Connect"; ConnectButton.Margin = new(12, 0, 0, 0); ConnectButton.Padding = new(12, 3, 12, 3);
        CancelConnectionButton.Content = "Cancel"; CancelConnectionButton.Margin = new(6, 0, 0, 0); CancelConnectionButton.Padding = new(12, 3, 12, 3);
        SetupCommands.Margin = new(0, 8, 0, 0); SetupCommands.HorizontalAlignment = HorizontalAlignment.Right;
        ConnectionPanel.Padding = new(12); ConnectionPanel.Visibility = Visibility.Collapsed;
        ConnectionHeading.FontSize = 18; ConnectionHeading.FontWeight = FontWeights.SemiBold; ConnectionHeading.Text = "Add a mailbox";
        ProviderPicker.DisplayMemberPath = nameof(MailboxSetupProvider.DisplayLabel);
        ProviderPicker.Margin = new(0, 8, 0, 4); ProviderPicker.MaxWidth = 420; ProviderPicker.HorizontalAlignment = HorizontalAlignment.Left;
        AutomationProperties.SetName(ProviderPicker, "Mailbox type");
        CredentialFields.MaxWidth = 420; CredentialFields.HorizontalAlignment = HorizontalAlignment.Left;
        // Each Caption call inserts a Label just before the placed element in its panel and names
        // the field for screen readers.
        Caption(NameInputFrame, MailboxName, "Mailbox name");
        Caption(AddressInputFrame, Address, "Email address");
        Caption(RegionInputFrame, Region, "AWS region");
        // The password label is set directly, so Caption is not used for this field.
        PasswordLabel.Content = "Email password"; PasswordLabel.Target = Password; PasswordLabel.Padding = new(0, 6, 0, 2);
        AutomationProperties.SetName(Password, "Email password");
        IncomingServerLabel.Target = IncomingServer; IncomingServerLabel.Padding = new(0, 6, 0, 2);
        // When the field is its own anchor, the Label lands directly above the field in the
        // field's own panel.
        Caption(IncomingPort, IncomingPort, "Port");
        Caption(IncomingTls, IncomingTls, "Security");
        Caption(IncomingUsername, IncomingUsername, "Username (leave empty to use the email address)");
        ExchangeNtlm.Content = "Sign in with NTLM";
        Caption(SmtpServer, SmtpServer, "Outgoing (SMTP) server");
        Caption(SmtpPort, SmtpPort, "SMTP port");
        Caption(SmtpTls, SmtpTls, "SMTP security");
        SmtpAuthentication.Content = "The SMTP server requires sign-in";
        SmtpSameCredentials.Content = "Use the incoming mail username and password";
        Caption(SmtpUsername, SmtpUsername, "SMTP username");
        Caption(SmtpPassword, SmtpPassword, "SMTP password");
        SmtpUsername.Width = SmtpPassword.Width = 200;
        // The error texts stay hidden until ShowFieldError shows one; ClearFieldErrors hides them
        // again.
        foreach (var error in new[] { NameError, AddressError, RegionError, PasswordError, CustomServerError })
        {
            error.SetResourceReference(TextBlock.ForegroundProperty, "DangerBrush");
            error.Visibility = Visibility.Collapsed;
        }
        foreach (var frame in new[] { NameInputFrame, AddressInputFrame, RegionInputFrame, PasswordInputFrame })
            frame.Margin = new(0, 0, 0, 2);
        ProviderDescription.Margin = Destination.Margin = CredentialExplanation.Margin = new(0, 6, 0, 0);
        DatabaseArchiveCard.Margin = new(0, 12, 0, 0); DatabaseArchiveCard.Padding = new(8); DatabaseArchiveCard.BorderThickness = new(1);
        DatabaseRetry.Content = new TextBlock { Text = "Retry / Check status" }; DatabaseRetry.HorizontalAlignment = HorizontalAlignment.Left; DatabaseRetry.Padding = new(8, 3, 8, 3);
        SaveMailboxToDatabase.Content = "Save this mailbox’s mail to the database"; SaveMailboxToDatabase.Margin = new(0, 6, 0, 0);

        Folders.MinWidth = 160;
        AutomationProperties.SetName(Folders, "Folders");
        // A right-click is handled in two steps: the preview press records the TreeViewItem under
        // the pointer, and the release opens the folder menu for it.
        Folders.PreviewMouseRightButtonDown += Folders_PreviewMouseRightButtonDown;
        Folders.MouseRightButtonUp += Folders_MouseRightButtonUp;
        RefreshHeaders.Content = "Refresh"; NextHeaders.Content = "Next page";
        RefreshHeaders.Padding = NextHeaders.Padding = new(8, 3, 8, 3); NextHeaders.Margin = new(6, 0, 6, 0);
        // Next stays disabled until a loaded page leaves a server cursor or an offline cursor.
        NextHeaders.IsEnabled = false;
        PageSummary.VerticalAlignment = VerticalAlignment.Center;
        // Single selection means Message_Changed only ever opens one message at a time.
        Messages.AutoGenerateColumns = false; Messages.IsReadOnly = true; Messages.SelectionMode = DataGridSelectionMode.Single;
        Messages.HeadersVisibility = DataGridHeadersVisibility.Column; Messages.CanUserAddRows = false;
        Messages.Columns.Add(new DataGridTextColumn { Header = "From", Binding = new Binding(nameof(ProviderHeader.Sender)), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        Messages.Columns.Add(new DataGridTextColumn { Header = "Subject", Binding = new Binding(nameof(ProviderHeader.Subject)), Width = new DataGridLength(2, DataGridLengthUnitType.Star) });
        Messages.Columns.Add(new DataGridTextColumn { Header = "Received", Binding = new Binding(nameof(ProviderHeader.ReceivedDisplay)), Width = DataGridLength.Auto });
        Messages.Columns.Add(new DataGridCheckBoxColumn { Header = "Unread", Binding = new Binding(nameof(ProviderHeader.Unread)), Width = DataGridLength.SizeToHeader });
        AutomationProperties.SetName(Messages, "Messages");
        MailboxReadingPane.Padding = new(8);
        Subject.FontSize = 16; Subject.FontWeight = FontWeights.SemiBold;
        ReceivedFilesButton.Content = "Attachments"; ReceivedFilesButton.HorizontalAlignment = HorizontalAlignment.Left;
        ReceivedFilesButton.Margin = new(0, 4, 0, 4); ReceivedFilesButton.Visibility = Visibility.Collapsed;
        MessageInfo.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
        Body.VerticalScrollBarVisibility = ScrollBarVisibility.Auto; Body.BorderThickness = new(0); Body.Margin = new(0, 6, 0, 0);
        BrowserViewport.Margin = new(12, 4, 12, 4);
        // The two panels share row 4: the browser shows whenever the connection form does not.
        DependencyPropertyDescriptor.FromProperty(VisibilityProperty, typeof(Border)).AddValueChanged(ConnectionPanel, (_, _) =>
            BrowserViewport.Visibility = ConnectionPanel.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible);

        // Each retention button starts disabled; RefreshMailboxRetentionAsync enables them
        // according to the selected mailbox's progress.
        foreach (var (button, caption3) in new[] {
            (RetainFolderButton, "Get folder mail"), (RetainMailboxButton, "Get Mail"), (PauseRetentionButton, "Pause"),
            (RetentionIssuesButton, "Failed items"), (MailboxCoverageButton, "Folder coverage"), (EndMailboxPassButton, "End pass"),
            (NextCoverageButton, "Next") })
        {
            button.Content = caption3; button.Margin = new(0, 0, 6, 0); button.Padding = new(8, 3, 8, 3);
            button.IsEnabled = false;
        }
        // Next in the coverage view stays enabled, and only its visibility controls whether it can
        // be used.
        NextCoverageButton.IsEnabled = true;
        NextCoverageButton.Visibility = Visibility.Collapsed;
        RetentionSummary.Margin = MailboxRetentionSummary.Margin = new(6, 0, 6, 0);
        RetentionSummary.VerticalAlignment = MailboxRetentionSummary.VerticalAlignment = VerticalAlignment.Center;
        RetentionSummary.TextWrapping = MailboxRetentionSummary.TextWrapping = TextWrapping.Wrap;
        RetentionSummary.MaxWidth = MailboxRetentionSummary.MaxWidth = 360;
        RetentionDetails.MaxHeight = 120; RetentionDetails.MinWidth = 240; RetentionDetails.TextWrapping = TextWrapping.Wrap;
        RetentionDetails.VerticalScrollBarVisibility = ScrollBarVisibility.Auto; RetentionDetails.Visibility = Visibility.Collapsed;
        MailboxFooter.Margin = new(12, 4, 12, 4);
        Status.Margin = new(12, 2, 12, 8); Status.TextWrapping = TextWrapping.Wrap;
        AutomationProperties.SetLiveSetting(Status, AutomationLiveSetting.Polite);
        SearchDivider.SetResourceReference(Control.BackgroundProperty, "BorderBrush");
        // The search dock starts collapsed; OpenSearchAsync docks the panel on demand.
        CollapseSearchDock();
    }

    /// <summary>A caption above a field, which also names the field for screen readers.</summary>
    private static void Caption(FrameworkElement placed, Control field, string caption)
    {
        // The name is set even when no label can be inserted.
        AutomationProperties.SetName(field, caption);
        // A label is added only when the placed element's logical parent is a Panel. Inserting at
        // its index puts the label right before it: children [A, Port] become [A, Label "Port",
        // Port].
        if (LogicalTreeHelper.GetParent(placed) is Panel panel)
            panel.Children.Insert(panel.Children.IndexOf(placed), new Label { Content = caption, Target = field, Padding = new(0, 6, 0, 2) });
    }

    /// <summary>Keeps the setup form's scroll area inside what the toolbar, feedback and footer leave.</summary>
    private void SetupLayout_SizeChanged(object sender, SizeChangedEventArgs args)
    {
        // SizeChanged can arrive while these named elements are still null; layout is then left
        // alone.
        if (MailboxFrame is null || SetupViewport is null) return;
        var taken = 0.0;
        // Only visible parts count, so a collapsed feedback frame or footer gives its height back
        // to the setup form.
        foreach (var part in new FrameworkElement[] { MailboxTitleBar, MailboxToolbar, MailboxPresentationPanel, ConnectionFeedbackFrame, SetupCommands, MailboxFooter, Status })
            if (part.Visibility == Visibility.Visible) taken += OuterHeight(part);
        // For example, a 760-high frame with 400 taken leaves 760 - 400 - 24 = 336; with 700 taken
        // the result would be 36, which is raised to the floor of 80.
        SetupViewport.MaxHeight = Math.Max(80, MailboxFrame.ActualHeight - taken - 24);
    }

    /// <summary>
    /// As an async void handler, it catches its own failures, because nothing awaits it and an
    /// escaping exception would reach the Dispatcher.
    /// </summary>
    private async void Window_Loaded(object sender, RoutedEventArgs args)
    {
        try
        {
            await LoadMailboxesAsync(null);
            // Runs after the listing, so the presentation refresh sees the mailbox
            // LoadMailboxesAsync selected.
            await RefreshMailboxPresentationAsync();
            // With no mailbox yet, the window opens on the setup form.
            if (!_closed && MailboxPicker.Items.Count == 0) Add_Click(this, args);
        }
        catch (OperationCanceledException) { }
        catch (Exception error) { if (!_closed) Status.Text = SafeMessage(error); }
    }

    // ---- Feedback and field errors ----

    private void SetConnectionFeedback(string heading, string text, string brush)
    {
        ConnectionFeedbackHeading.Text = heading;
        ConnectionFeedback.Text = text;
        ConnectionFeedbackFrame.BorderThickness = new(1);
        ConnectionFeedbackFrame.SetResourceReference(Border.BorderBrushProperty, brush);
        // The neutral "BorderStrongBrush" colours only the border, with the heading in
        // TextPrimaryBrush; any other brush, such as "DangerBrush", colours both the border and
        // the heading.
        ConnectionFeedbackHeading.SetResourceReference(TextBlock.ForegroundProperty, brush == "BorderStrongBrush" ? "TextPrimaryBrush" : brush);
        ConnectionFeedbackFrame.Visibility = Visibility.Visible;
    }

    private void ShowFieldError(Control field, Border frame, TextBlock error, string message)
    {
        // A 2-pixel danger border marks the frame; ClearFieldErrors sets the thickness back to 0.
        frame.BorderThickness = new(2);
        frame.SetResourceReference(Border.BorderBrushProperty, "DangerBrush");
        error.Text = message;
        error.Visibility = Visibility.Visible;
        AutomationProperties.SetHelpText(field, message);
        // The first failing field of an attempt is the one focused.
        _failedField ??= field;
        // Raising the revision tells any focus request FocusFailedField posted earlier that the
        // errors have changed.
        _fieldErrorRevision++;
    }

    private void ClearFieldErrors()
    {
        // Raised first, so a focus request posted for the previous attempt is dropped even though
        // no new error is shown.
        _fieldErrorRevision++;
        foreach (var frame in new[] { NameInputFrame, AddressInputFrame, RegionInputFrame, PasswordInputFrame })
        {
            // ClearValue removes the local danger brush so the style's brush applies again, rather
            // than setting another local value.
            frame.ClearValue(Border.BorderBrushProperty);
            frame.BorderThickness = new(0);
        }
        foreach (var error in new[] { NameError, AddressError, RegionError, PasswordError, CustomServerError })
        {
            error.Text = "";
            error.Visibility = Visibility.Collapsed;
        }
        foreach (var field in new Control[] { MailboxName, Address, Region, Password })
            AutomationProperties.SetHelpText(field, "");
        // ShowCustomServerError marks the custom field itself.
        foreach (var field in new Control[] { IncomingServer, IncomingPort, IncomingUsername, SmtpServer, SmtpPort, SmtpUsername, SmtpPassword, SmtpSameCredentials })
        {
            field.ClearValue(Control.BorderBrushProperty);
            field.ClearValue(Control.BorderThicknessProperty);
        }
        // With no failed field, FocusFailedField does nothing until ShowFieldError records a new
        // one.
        _failedField = null;
    }

    /// <summary>Focuses the field that failed, once layout has run, unless newer errors replaced it.</summary>
    private void FocusFailedField()
    {
        // Returns when no field failed or the window has closed.
        if (_failedField is not { } field || _closed) return;
        // The revision at posting time is compared when the callback runs, so a newer
        // ClearFieldErrors or ShowFieldError cancels this focus.
        var revision = _fieldErrorRevision;
        // Input priority is below Render and Loaded, so the callback runs after pending layout and
        // BringIntoView sees where the field was placed.
        Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
        {
            // All three checks must pass: the window is open, no error changed since posting, and
            // the same field is still the first failure.
            if (_closed || revision != _fieldErrorRevision || _failedField != field) return;
            field.BringIntoView();
            field.Focus();
        }));
    }

    // ---- The connection form ----

    private void ShowConnectionPanel(ProviderMailbox? reconnect)
    {
        // Set before the presentation update, because UpdateProviderPresentation reads _reconnect
        // to choose between Connect and Reconnect.
        _reconnect = reconnect;
        ClearFieldErrors();
        // The password is cleared each time the form opens, so one attempt's password never
        // carries into the next form.
        Password.Clear();
        ConnectionHeading.Text = reconnect is null ? "Add a mailbox" : "Reconnect " + reconnect.DisplayLabel;
        // First throws unless some entry of MailboxSetupProvider.All has the id ProviderId
        // returns, so every mailbox type passed in must be listed there.
        ProviderPicker.SelectedItem = MailboxSetupProvider.All.First(p => p.Id == ProviderId(reconnect));
        MailboxName.Text = reconnect?.Name ?? "";
        Address.Text = reconnect?.Address ?? "";
        // A region is kept only when it is one of WorkMailEndpoint.Regions; otherwise the picker
        // shows no region.
        Region.SelectedItem = reconnect is not null && WorkMailEndpoint.Regions.Contains(reconnect.Region) ? reconnect.Region : null;
        LoadCustomSettings(reconnect);
        RememberMailbox.IsChecked = true;
        // A reconnect keeps the mailbox's type, region, name and address.
        Region.IsEnabled = ProviderPicker.IsEnabled = reconnect is null;
        MailboxName.IsReadOnly = Address.IsReadOnly = reconnect is not null;
        ConnectionPanel.Visibility = Visibility.Visible;
        UpdateProviderPresentation();
        UpdateRemovalAvailability();
        // Focus waits for Input priority so the panel just made visible has been laid out. A new
        // mailbox focuses the name, a reconnect focuses the password when it is shown (Gmail hides
        // it), and otherwise the focus goes to Connect.
        Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
        {
            if (_closed) return;
            if (reconnect is null) MailboxName.Focus();
            else if (PasswordField.Visibility == Visibility.Visible) Password.Focus();
            else ConnectButton.Focus();
        }));
    }

    private void Add_Click(object sender, RoutedEventArgs args)
    {
        // Ignored while a connection attempt runs or a removal is active, so the form cannot be
        // replaced underneath either.
        if (_connect is not null || _removalActive) return;
        ShowConnectionPanel(null);
    }

    private void Reconnect_Click(object sender, RoutedEventArgs args)
    {
        // A reconnect also needs a selected mailbox; without one the click does nothing.
        if (_connect is not null || _removalActive || Selected is not { } box) return;
        ShowConnectionPanel(box);
    }

    private void Provider_Changed(object sender, SelectionChangedEventArgs args)
    {
        // Returns while CustomServerFields is still null, before the form's elements exist.
        if (CustomServerFields is null) return;
        ClearFieldErrors();
        UpdateProviderPresentation();
    }

    private void Region_Changed(object sender, SelectionChangedEventArgs args)
    {
        if (RegionError is null) return;
        // Clears only the region's error, unlike ClearFieldErrors, so errors on the other fields
        // stay visible when the region changes.
        RegionInputFrame.ClearValue(Border.BorderBrushProperty);
        RegionInputFrame.BorderThickness = new(0);
        RegionError.Visibility = Visibility.Collapsed;
        UpdateProviderPresentation();
    }

    /// <summary>Shows the fields, texts and commands of the chosen mailbox type.</summary>
    private void UpdateProviderPresentation()
    {
        if (ProviderPicker is null || CredentialFields is null || Destination is null) return;
        var provider = ProviderPicker.SelectedItem as MailboxSetupProvider;
        // Gmail and WorkMail are recognised by their id strings "gmail" and "workmail"; every
        // other supported type shows the plain password form.
        bool supported = provider?.IsSupported == true, gmail = provider?.Id == "gmail", workmail = provider?.Id == "workmail";
        ProviderDescription.Text = provider?.Description ?? "Choose the type of mailbox to connect.";
        CredentialFields.Visibility = supported ? Visibility.Visible : Visibility.Collapsed;
        RegionField.Visibility = workmail ? Visibility.Visible : Visibility.Collapsed;
        PasswordField.Visibility = gmail ? Visibility.Collapsed : Visibility.Visible;
        PasswordLabel.Content = IsCustomProvider ? "Password" : "Email password";
        // Gmail always reads "Sign in with Google"; other types read "Connect" for a new mailbox
        // and "Reconnect" when _reconnect is set.
        ConnectButton.Content = gmail ? "Sign in with Google" : _reconnect is null ? "Connect" : "Reconnect";
        // Connect is unavailable during an attempt and for types that are not supported.
        ConnectButton.IsEnabled = _connect is null && supported;
        RememberMailbox.Content = gmail ? "Remember Google sign-in on this PC" : "Remember password on this PC";
        RememberMailbox.Visibility = supported ? Visibility.Visible : Visibility.Collapsed;
        // The WorkMail text depends on the chosen region: with one it names the host from
        // WorkMailEndpoint.Host, and without one it asks for a region.
        Destination.Text = !supported ? ""
            : workmail ? Region.SelectedItem is string region ? "Connects to " + WorkMailEndpoint.Host(region) + " over TLS." : "Choose the AWS region of your Amazon WorkMail organization."
            : gmail ? "Google sign-in opens in your browser."
            : "";
        CredentialExplanation.Text = !supported ? ""
            : gmail ? "SelveNex receives access to this Gmail account only; your Google password stays with Google."
            : "The password is sent only to this mail server over TLS and is cleared from the form after each attempt.";
        // While an attempt runs, the same button reads "Stop connecting".
        CancelConnectionButton.Content = _connect is null ? "Cancel" : "Stop connecting";
        UpdateCustomPresentation();
    }

    // ---- Mailboxes and folders ----

    /// <summary>
    /// Cancels the folder and header work of the previous selection. With start, a new selection's
    /// work begins and its token is returned; otherwise an already cancelled token is.
    /// </summary>
    private CancellationToken SelectionToken(bool start)
    {
        // Cancels and releases the previous selection's source, and cancels the open message too,
        // because both belong to the old selection.
        _selection?.Cancel();
        _selection?.Dispose();
        _selection = null;
        _message?.Cancel();
        // new CancellationToken(true) is already cancelled, so a caller that awaits with it stops
        // at once; this is also what a closed window gets.
        if (!start || _closed) return new CancellationToken(true);
        // Linked to _lifetime, so closing the window cancels the selection's work as well.
        _selection = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        return _selection.Token;
    }

    /// <summary>Lists the mailboxes again and selects the given one, or keeps the current one.</summary>
    internal async Task LoadMailboxesAsync(ProviderMailbox? select)
    {
        // The await comes before any UI change, and the _closed check after it keeps a late
        // listing from touching a closed window.
        var boxes = await _manager.MailboxesAsync(_lifetime.Token);
        if (_closed) return;
        // Priority: the mailbox asked for, then the one already selected, then _initialMailboxId.
        var wanted = select?.Id ?? Selected?.Id ?? _initialMailboxId;
        // _updating makes Mailbox_Changed ignore the picker changes below, so MailboxSelectedAsync
        // runs only once, from this method.
        _updating = true;
        try
        {
            MailboxPicker.ItemsSource = boxes;
            // With no match, the first mailbox is chosen; with an empty list the selection is null
            // and LoadFoldersAsync shows the add prompt.
            MailboxPicker.SelectedItem = boxes.FirstOrDefault(box => box.Id == wanted) ?? boxes.FirstOrDefault();
        }
        finally { _updating = false; }
        await MailboxSelectedAsync();
    }

    private async void Mailbox_Changed(object sender, SelectionChangedEventArgs args)
    {
        if (_updating || _closed) return;
        // A reconnect form left open for another mailbox no longer applies.
        if (_connect is null && _reconnect is not null && _reconnect.Id != Selected?.Id) ConnectionPanel.Visibility = Visibility.Collapsed;
        // Cancellation means a newer selection took over, so it is ignored; any other failure is
        // shown in the status line.
        try { await MailboxSelectedAsync(); }
        catch (OperationCanceledException) { }
        catch (Exception error) { if (!_closed) Status.Text = SafeMessage(error); }
    }

    private async Task MailboxSelectedAsync()
    {
        // A coverage run belongs to the previous mailbox, so it is dropped together with its
        // detail view.
        _coverageRun = null;
        RetentionDetails.Visibility = NextCoverageButton.Visibility = Visibility.Collapsed;
        UpdateMainMailboxControl();
        UpdateMailboxCommands();
        UpdateRemovalAvailability();
        QueueDatabaseArchiveRefresh();
        await LoadFoldersAsync();
        // Queued after the folders load, so the refresh that reads SelectedFolder finds the new
        // tree's selection.
        QueueRetentionRefresh();
    }

    private void UpdateMailboxCommands()
    {
        var box = Selected;
        ReconnectButton.IsEnabled = box is not null && _connect is null;
        DisconnectButton.IsEnabled = box is not null && _manager.Connected(box);
        MailboxSearchSettings.IsEnabled = box is not null;
        // Only the no-mailbox case disables these here; with a mailbox,
        // RefreshMailboxRetentionAsync decides them.
        if (box is null) { RetainMailboxButton.IsEnabled = PauseRetentionButton.IsEnabled = EndMailboxPassButton.IsEnabled = MailboxCoverageButton.IsEnabled = false; }
    }

    private async Task LoadFoldersAsync()
    {
        var box = Selected;
        // Starting a new selection token cancels the folder and header work of the previous
        // selection before this one begins.
        var token = SelectionToken(true);
        ClearPage();
        UpdateMailboxCommands();
        if (box is null)
        {
            Folders.Items.Clear();
            _shownFolderOwner = null;
            Status.Text = "Add a mailbox to begin.";
            return;
        }
        try
        {
            var folders = await _manager.FoldersAsync(box, token);
            // Selected is compared by reference, so a re-listed mailbox object also drops this
            // result.
            if (token.IsCancellationRequested || _closed || Selected != box) return;
            ShowFolders(box, folders);
            Status.Text = _manager.Connected(box)
                ? box.Name + " · Connected. Originals are saved to your local archive."
                : box.Name + " · Offline. Saved headers and retained originals can be read; reconnect to fetch new mail.";
            // The header page follows only when ShowFolders left a folder selected.
            if (SelectedFolder is not null) await LoadHeadersAsync(false);
        }
        catch (OperationCanceledException) { }
        catch (Exception error) { if (!_closed && Selected == box) Status.Text = SafeMessage(error); }
    }

    /// <summary>
    /// Shows the folder tree. The same folders of the same mailbox only get their counts updated;
    /// otherwise the tree is rebuilt and the selected folder is kept by path.
    /// </summary>
    private void ShowFolders(ProviderMailbox box, IReadOnlyList<ProviderFolder> folders)
    {
        // The existing tree is flattened in pre-order, the same order as the manager's list when
        // nothing moved.
        var items = Folders.Items.OfType<TreeViewItem>().SelectMany(Descendants).ToList();
        // Fast path: the same connection with the same paths in the same order updates Tag and
        // Header in place, so expansion and selection survive.
        if (_shownFolderOwner is { } owner && SameConnection(owner, box) &&
            items.Select(item => ((ProviderFolder)item.Tag).Path).SequenceEqual(folders.Select(folder => folder.Path)))
        {
            for (var i = 0; i < items.Count; i++)
            {
                items[i].Tag = folders[i];
                items[i].Header = FolderLabel(folders[i]);
            }
            // The owner is replaced by the new mailbox object, because later SameConnection and
            // reference checks use it.
            _shownFolderOwner = box;
            return;
        }
        // The path is read before Clear, because clearing drops the selection.
        var selected = SelectedFolder?.Path;
        // While this is set, Folder_Changed ignores the clear and the re-selection, so the callers
        // decide when headers load.
        _updatingFolderInventory = true;
        try
        {
            Folders.Items.Clear();
            // Paths are matched ordinally, so "Inbox" and "INBOX" count as different folders.
            var byPath = new Dictionary<string, TreeViewItem>(StringComparer.Ordinal);
            foreach (var folder in folders)
            {
                var item = new TreeViewItem { Header = FolderLabel(folder), Tag = folder, IsExpanded = true };
                AutomationProperties.SetName(item, folder.Path);
                byPath[folder.Path] = item;
            }
            foreach (var folder in folders)
            {
                // A folder goes under its parent only when the parent is listed and is not the
                // folder itself; otherwise it becomes a root. All items exist before this pass, so
                // a child listed before its parent still nests.
                if (folder.ParentPath is { } parent && byPath.TryGetValue(parent, out var parentItem) && parentItem != byPath[folder.Path])
                    parentItem.Items.Add(byPath[folder.Path]);
                else Folders.Items.Add(byPath[folder.Path]);
            }
            // Selection priority: the previously selected path, then "INBOX", then an item whose
            // folder can be opened.
            var keep = selected is not null && byPath.TryGetValue(selected, out var kept) ? kept
                : byPath.TryGetValue("INBOX", out var inbox) ? inbox
                : byPath.Values.FirstOrDefault(item => ((ProviderFolder)item.Tag).CanOpen);
            if (keep is not null) keep.IsSelected = true;
        }
        finally { _updatingFolderInventory = false; }
        _shownFolderOwner = box;
    }

    /// <summary>
    /// Returns the item and then all of its descendants in pre-order.
    /// </summary>
    private static IEnumerable<TreeViewItem> Descendants(TreeViewItem item) =>
        new[] { item }.Concat(item.Items.OfType<TreeViewItem>().SelectMany(Descendants));

    /// <summary>The last path segment, with the unread count when one is known: "Reports (3)".</summary>
    internal static string FolderLabel(ProviderFolder folder)
    {
        // Trims the parent prefix and one following character. For Path "INBOX/Reports" with
        // ParentPath "INBOX" (length 5), the length 13 is over 6, so "Reports" remains; an empty
        // or non-matching parent keeps the whole path.
        var name = folder.ParentPath is { Length: > 0 } parent && folder.Path.Length > parent.Length + 1 && folder.Path.StartsWith(parent, StringComparison.Ordinal)
            ? folder.Path[(parent.Length + 1)..]
            : folder.Path;
        // A zero or null count shows the bare name; N0 groups digits in the current culture, so
        // 1234 unread reads "Reports (1,234)".
        return folder.UnreadCount is > 0 and var unread ? $"{name} ({unread:N0})" : name;
    }

    /// <summary>Reads the folder list again after a change was seen, keeping the tree when nothing moved.</summary>
    private async Task RefreshFolderCountsAsync()
    {
        // Runs only after FolderInventory_Changed marked the counts dirty, and only with a mailbox
        // selected.
        if (!_folderCountsDirty || _closed || Selected is not { } box) return;
        // Cleared before the await, so a change seen during the read marks the counts dirty again.
        _folderCountsDirty = false;
        // Only the newest read is applied; an older read finishing later sees another generation
        // and stops.
        var generation = ++_folderInventoryGeneration;
        var folders = await _manager.FoldersAsync(box, _lifetime.Token);
        if (_closed || generation != _folderInventoryGeneration || Selected != box) return;
        var before = SelectedFolder?.Path;
        ShowFolders(box, folders);
        UpdateMailboxCommands();
        // The selected folder disappeared: its page no longer applies.
        if (before is not null && SelectedFolder?.Path != before) await LoadHeadersAsync(false);
    }

    /// <summary>Manager events may come from any thread; a burst of them becomes one refresh.</summary>
    private void FolderInventory_Changed(object? sender, EventArgs args)
    {
        // Exchange returns the previous flag, so only the first event of a burst posts; the rest
        // return until the posted callback runs.
        if (_closed || Interlocked.Exchange(ref _folderRefreshPosted, 1) != 0) return;
        Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
        {
            // The flag is reset before the work, so events arriving from now on post a fresh
            // refresh.
            Interlocked.Exchange(ref _folderRefreshPosted, 0);
            if (_closed) return;
            // This only marks the counts dirty and queues a retention refresh; the folder read
            // itself happens in RefreshFolderCountsAsync.
            _folderCountsDirty = true;
            QueueRetentionRefresh();
        }));
    }

    private async Task RefreshMailboxRetentionAsync()
    {
        var box = Selected;
        if (box is null)
        {
            MailboxRetentionSummary.Text = "";
            RetainFolderButton.IsEnabled = false;
            return;
        }
        var progress = await _manager.MailboxRetentionStatusAsync(box, _lifetime.Token);
        if (_closed || Selected != box) return;
        // A folder being retained means Get Mail is running for this mailbox.
        bool running = _manager.RetainingFolder(box) is not null, pausing = _manager.RetentionPausing(box);
        // Pending means a mailbox job exists that has not ended.
        bool pending = progress is { Job.Ended: false };
        MailboxRetentionSummary.Text = progress is null ? "Get Mail has not run for this mailbox yet." : DescribeMailboxRetention(progress, running, pausing);
        // For example, a job left unfinished with nothing running offers "Resume Get Mail".
        RetainMailboxButton.Content = pending && !running ? "Resume Get Mail" : "Get Mail";
        RetainMailboxButton.IsEnabled = !running;
        PauseRetentionButton.IsEnabled = running && !pausing;
        EndMailboxPassButton.IsEnabled = pending;
        MailboxCoverageButton.IsEnabled = progress is not null;
        // A folder pass waits while a mailbox pass is unfinished ("mailbox_pass_pending").
        RetainFolderButton.IsEnabled = !running && !pending && SelectedFolder is { CanOpen: true };
        DisconnectButton.IsEnabled = _manager.Connected(box);
    }

    // ---- Header pages and the reader ----

    private async void Folder_Changed(object sender, RoutedPropertyChangedEventArgs<object> args)
    {
        // Selection changes made while ShowFolders rebuilds the tree are ignored; those callers
        // load headers themselves.
        if (_updatingFolderInventory || _closed) return;
        CloseFolderContextMenus();
        await LoadHeadersAsync(false);
        QueueRetentionRefresh();
    }

    /// <summary>
    /// LoadHeadersAsync catches its own failures, so this async void handler has nothing to
    /// propagate.
    /// </summary>
    private async void Refresh_Click(object sender, RoutedEventArgs args) => await LoadHeadersAsync(false);

    private async void Next_Click(object sender, RoutedEventArgs args) => await LoadHeadersAsync(true);

    private void ClearPage()
    {
        // Raising the generation makes any page load still in flight drop its result and leave its
        // finally block alone.
        ++_pageGeneration;
        _next = null; _cachedBefore = null; _usingCache = false;
        _headerOwner = null; _headerFolder = null;
        _pageItems = []; _emptyPreview = null;
        Messages.ItemsSource = null;
        PageSummary.Text = "";
        NextHeaders.IsEnabled = false;
        // The reader is emptied too, because the cleared page no longer holds its message.
        ShowMessage(null);
    }

    /// <summary>
    /// Reads a page of headers: from the server while the mailbox is connected, otherwise from the
    /// saved headers (50 a page, continued before the last one shown).
    /// </summary>
    private async Task LoadHeadersAsync(bool next)
    {
        var box = Selected; var folder = SelectedFolder;
        // A first page reads with no cursor; only Next reuses the server cursor or the offline
        // cursor.
        var cursor = next ? _next : null; var before = next ? _cachedBefore : null;
        // Next with neither cursor set is a no-op, so the current page stays.
        if (next && cursor is null && before is null) return;
        // The token is taken before ClearPage, so the previous page's load and the open message
        // are cancelled first.
        var token = SelectionToken(true);
        ClearPage();
        // Read after ClearPage raised it, so this call owns the new generation.
        var generation = _pageGeneration;
        if (box is null || folder is null) return;
        if (!folder.CanOpen) { PageSummary.Text = "This folder holds no messages of its own."; return; }
        RefreshHeaders.IsEnabled = false;
        PageSummary.Text = "Loading…";
        try
        {
            IReadOnlyList<ProviderHeader> items;
            string summary;
            if (_manager.Connected(box))
            {
                // On the first page the cursor is null, which the null-forgiving operator lets
                // through to the server read.
                var page = await _manager.ReadPageAsync(box, folder.Path, cursor!, token);
                token.ThrowIfCancellationRequested();
                items = page.Items;
                _next = page.Next;
                summary = $"{items.Count} on this page · {page.ObservedCount:N0} reported by this folder";
            }
            else
            {
                items = await _manager.CachedPageAsync(box, folder.Path, before, token);
                token.ThrowIfCancellationRequested();
                _usingCache = true;
                // The offline cursor pads UIDVALIDITY and UID to 10 digits each, so it sorts numerically.
                _cachedBefore = items.Count == 50 && items[^1] is { } last
                    ? last.UidValidity.ToString("D10", CultureInfo.InvariantCulture) + "/" + last.Uid.ToString("D10", CultureInfo.InvariantCulture)
                    : null;
                summary = $"{items.Count} saved headers on this page · Provider coverage unknown";
            }
            // A newer load or a closed window makes this result stale, so nothing of it is shown.
            if (_closed || generation != _pageGeneration) return;
            _headerOwner = box; _headerFolder = folder.Path; _pageItems = items;
            // Anchoring is suspended while the rows are swapped, so the scroll controller does not
            // try to hold a row position across the new page.
            using (_scrolling.SuspendAnchoring()) Messages.ItemsSource = items;
            PageSummary.Text = summary;
        }
        catch (OperationCanceledException) { }
        catch (Exception error)
        {
            // The page summary says outright that a failure is not an empty folder.
            if (!_closed && generation == _pageGeneration)
            {
                PageSummary.Text = "Page unavailable · Not an empty-folder result";
                Status.Text = SafeMessage(error);
            }
        }
        finally
        {
            // Only the load that still owns the page re-enables the buttons; Next follows the
            // cache cursor offline and the server cursor online.
            if (!_closed && generation == _pageGeneration)
            {
                RefreshHeaders.IsEnabled = true;
                NextHeaders.IsEnabled = _usingCache ? _cachedBefore is not null : _next is not null;
            }
        }
    }

    private void ShowMessage(ProviderOpenedMessage? opened, ProviderHeader? header = null)
    {
        // Kept so ReceivedFiles_Click can offer these files.
        _shownFiles = opened?.Files;
        // An empty subject reads "(no subject)"; a null message clears the reader.
        Subject.Text = opened is null ? "" : opened.Subject.Length > 0 ? opened.Subject : "(no subject)";
        MessageInfo.Text = opened is null ? "" : $"From {opened.Sender} · To {opened.Recipients}" +
            (header is null ? "" : " · " + header.ReceivedDisplay) + (opened.FromCache ? " · Retained original" : "");
        Body.Text = opened?.Body ?? "";
        // For example, three attachments read "Attachments (3)".
        ReceivedFilesButton.Content = opened is { AttachmentCount: > 0 } ? $"Attachments ({opened.AttachmentCount:N0})" : "Attachments";
        ReceivedFilesButton.Visibility = _shownFiles is null ? Visibility.Collapsed : Visibility.Visible;
    }

    private async void Message_Changed(object sender, SelectionChangedEventArgs args)
    {
        // Opening a new message first cancels and releases the previous one.
        _message?.Cancel();
        _message?.Dispose();
        _message = null;
        // _headerOwner is the mailbox the page was read from, which stays correct even while the
        // picker is changing.
        if (_closed || Messages.SelectedItem is not ProviderHeader header || _headerOwner is not { } box) { ShowMessage(null); return; }
        var pending = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _message = pending;
        ShowMessage(null);
        // The reader shows the header's subject with a placeholder body until the open completes.
        Subject.Text = header.Subject;
        Body.Text = "Opening…";
        try
        {
            var opened = await _manager.OpenMessageAsync(box, header, pending.Token);
            // A newer selection or a closed window makes this message stale, so it is not shown.
            if (pending.IsCancellationRequested || _closed) return;
            ShowMessage(opened, header);
        }
        catch (OperationCanceledException) { }
        catch (Exception error) { if (!pending.IsCancellationRequested && !_closed) Body.Text = SafeMessage(error); }
    }

    private void ReceivedFiles_Click(object sender, RoutedEventArgs args)
    {
        // Status notices from the menu go to the status line.
        if (_shownFiles is { } files) ReceivedAttachmentMenu.Show(ReceivedFilesButton, files, _lifetime.Token, notice => Status.Text = notice);
    }

    // ---- Folder actions and their previews ----

    private void Folders_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs args)
    {
        // Walks up the visual tree from the clicked element to its TreeViewItem; a click off the
        // items leaves null.
        var source = args.OriginalSource as DependencyObject;
        while (source is not null && source is not TreeViewItem) source = VisualTreeHelper.GetParent(source);
        _pressedFolder = source as TreeViewItem;
    }

    /// <summary>Offers the whole-folder actions for the folder pressed, over a connected mailbox.</summary>
    private void Folders_MouseRightButtonUp(object sender, MouseButtonEventArgs args)
    {
        // The pressed item is kept because it is read just below.
        CloseFolderContextMenus(keepPressed: true);
        // The menu needs an openable folder, a selected mailbox and a live connection; otherwise
        // no menu opens.
        if (_pressedFolder is not { Tag: ProviderFolder { CanOpen: true } folder } pressed || Selected is not { } box || !_manager.Connected(box)) return;
        // Selecting the pressed item runs Folder_Changed, so its page loads while the menu is
        // open.
        pressed.IsSelected = true;
        var menu = new ContextMenu { PlacementTarget = pressed };
        foreach (var (header, action) in new[] { ("Mark all as read", MailMessageAction.MarkRead), ("Mark all as unread", MailMessageAction.MarkUnread),
            ("Delete all…", MailMessageAction.Delete), ("Empty folder…", MailMessageAction.EmptyFolder) })
        {
            var item = new MenuItem { Header = header };
            // Each item captures the mailbox and the path from the moment of the press, not the
            // later selection.
            item.Click += (_, _) => OpenFolderAction(box, folder.Path, action);
            menu.Items.Add(item);
        }
        // The field is cleared only when it still holds this menu, so a newer menu is not
        // forgotten.
        menu.Closed += (_, _) => { if (_folderActionsMenu == menu) _folderActionsMenu = null; };
        _folderActionsMenu = menu;
        menu.IsOpen = true;
        // Marking the event handled stops it from routing any further.
        args.Handled = true;
    }

    private void OpenFolderAction(ProviderMailbox box, string folder, MailMessageAction action)
    {
        // An action is ignored once the selected mailbox is no longer the same connection it was
        // offered for.
        if (_closed || !SameConnection(Selected, box)) return;
        // The window is shown without blocking; its Queued and Completed events report back here.
        var window = new FolderActionsWindow(new FolderCommandSession(_manager, box, folder), action) { Owner = this };
        window.Queued += (_, admission) => { if (!_closed) Status.Text = admission.Notice; };
        window.Completed += async (_, result) =>
        {
            if (_closed) return;
            if (!result.Succeeded) Status.Text = FolderActionsWindow.ResultNotice(result.StopCode, result.StopDetail);
            // The page reloads only if the same mailbox and folder are still shown.
            if (SameConnection(Selected, box) && SelectedFolder?.Path == folder) await LoadHeadersAsync(false);
        };
        window.Show();
    }

    private void CloseFolderContextMenus() => CloseFolderContextMenus(false);

    private void CloseFolderContextMenus(bool keepPressed)
    {
        // The field is cleared before closing, so the Closed handler finds no match and leaves it
        // alone.
        if (_folderActionsMenu is { } menu) { _folderActionsMenu = null; menu.IsOpen = false; }
        if (!keepPressed) _pressedFolder = null;
    }

    /// <summary>
    /// An Empty Folder review hides the rows it will remove from the page it was reviewed on while
    /// it is pending or accepted, and puts them back (with the selection) when it is rejected.
    /// </summary>
    private void EmptyFolderVisibilityChanged(FolderRemovalReview review, bool? accepted)
    {
        // Posts itself to the UI thread and returns, so the rest runs only on the Dispatcher
        // thread.
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(new Action(() => EmptyFolderVisibilityChanged(review, accepted))); return; }
        // Notices about any page other than the one shown are ignored.
        if (_closed || !ShowingReviewedPage(review)) return;
        if (accepted == false)
        {
            // Rows are restored only for the review that hid them, on the page generation it hid
            // them from.
            if (_emptyPreview is not { } shown || shown.Review.ReviewId != review.ReviewId || shown.PageGeneration != _pageGeneration) return;
            _emptyPreview = null;
            Messages.ItemsSource = _pageItems;
            // The earlier selection comes back only if that header is still on the page.
            if (shown.Selection is { } selection && _pageItems.Contains(selection)) Messages.SelectedItem = selection;
            return;
        }
        // Some scopes cannot hide rows; the page is then left as it is.
        if (review.PreviewScope is not { CanHideRows: true } scope) return;
        // ??= keeps the first preview, so the selection saved is the one from before any row was
        // hidden.
        _emptyPreview ??= new EmptyPreview(review, _pageGeneration, Messages.SelectedItem as ProviderHeader);
        // A filtered copy is shown while _pageItems stays complete for a later restore.
        Messages.ItemsSource = _pageItems.Where(header => !scope.Hides(header.Uid, header.UidValidity)).ToArray();
    }

    /// <summary>A Trash folder read again may list other messages: the page showing it is reloaded.</summary>
    private void TrashMembershipRefreshed(Guid mailbox, string folder)
    {
        // Posts itself to the UI thread and returns, so the check below runs only there.
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(new Action(() => TrashMembershipRefreshed(mailbox, folder))); return; }
        // The discarded task is acceptable because LoadHeadersAsync catches its own failures.
        if (!_closed && _headerOwner?.Id == mailbox && _headerFolder == folder && _emptyPreview is null) _ = LoadHeadersAsync(false);
    }

    // ---- Search ----

    /// <summary>
    /// Opens search over saved mail in the dock (or brings the detached window forward), for the
    /// given mailbox (else the selected one), scoped to a folder and with a phrase when given.
    /// </summary>
    internal async Task OpenSearchAsync(Guid? mailboxId, string? folder, string? phrase)
    {
        // A later call raises the generation, so an earlier call stops after its await.
        var generation = ++_searchOpenGeneration;
        // The panel is created once and reused, with its dock, hide and open-result requests wired
        // up when it is made.
        if (_searchPanel is null)
        {
            var panel = new MailSearchPanel(_manager);
            panel.DockRequested += ToggleSearchDock;
            panel.HideRequested += HideSearch;
            panel.OpenResultRequested += OpenSearchResult;
            _searchPanel = panel;
        }
        var search = _searchPanel;
        // The directory refresh runs before any choice is applied, so the mailbox, folder and
        // phrase act on fresh data.
        await search.RefreshRetainedDirectoryAsync();
        if (_closed || generation != _searchOpenGeneration || _searchPanel != search) return;
        // With no mailbox given and none selected, the panel keeps its own choice.
        if ((mailboxId ?? Selected?.Id) is { } chosen) search.ChooseMailbox(chosen);
        if (folder is not null) search.SetFolderScope([folder]);
        if (phrase is not null) search.Phrase.Text = phrase;
        // A detached search window is brought forward; otherwise the panel is docked unless it
        // already is.
        if (_searchWindow is { } window) window.Activate();
        else if (SearchDockHost.Content != search) DockSearch();
        search.Phrase.Focus();
    }
}

/// <summary>The message window session MailboxesWindow opens a search hit in.</summary>
internal static class SearchMessageSessions
{
    /// <summary>Reads the hit as the manager resolves it; opening a hit marks nothing read.</summary>
    internal static async Task<MailMessageWindowSession> CreateSearchMessageSessionAsync(this ProviderMailboxManager manager,
        Guid mailboxId, SelveNex.Intelligence.RetainedSearchHit hit, CancellationToken token)
    {
        // The manager resolves how the hit's message is read; the session keeps only the reader it
        // returns.
        var read = await manager.SearchHitReaderAsync(mailboxId, hit, token);
        // The last argument is a callback that does nothing and returns a completed task.
        return new MailMessageWindowSession(hit.Id.ToString("N"), hit.Subject, hit.Received, read, _ => Task.CompletedTask);
    }
}
