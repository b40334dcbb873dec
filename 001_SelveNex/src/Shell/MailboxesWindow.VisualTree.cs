/*
 * Builds this window's whole visual tree in code rather than markup and wires control events to
 * the class's handler methods. Leaf controls are created first, then nested into panels and
 * borders, and finally placed into a nine-row root grid that becomes the window content through
 * MailboxFrame. The toolbar, connection feedback, setup commands, footer and outer frame all
 * report size changes to the same SetupLayout_SizeChanged handler. Every named field below stays
 * unset until InitializeComponent has run.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using SelveNex.Providers;
using SelveNex.Scrolling;

namespace SelveNex.Shell;

public partial class MailboxesWindow : Window
{
    /// <summary>
    /// Positional record, so equality compares all three members: two previews are equal only when
    /// review, page generation and selection all match.
    /// </summary>
    private sealed record EmptyPreview(FolderRemovalReview? Review, int PageGeneration, ProviderHeader? Selection);

    /// <summary>
    /// The null-forgiving initializers only silence nullable warnings; each field is really
    /// assigned in InitializeComponent, so reading one earlier yields null.
    /// </summary>
    internal Border MailboxFrame = null!;
    internal Border MailboxTitleBar = null!;
    internal Button CaptionCloseButton = null!;
    internal StackPanel MailboxToolbar = null!;
    internal ComboBox MailboxPicker = null!;
    internal Button MailboxOrderButton = null!;
    internal Button AddMailboxButton = null!;
    internal Button ReconnectButton = null!;
    internal Button DisconnectButton = null!;
    internal Button RemoveMailboxButton = null!;
    internal Button SearchRetainedButton = null!;
    internal Button MailboxSearchSettings = null!;
    internal StackPanel MailboxPresentationPanel = null!;
    internal CheckBox MainMailboxCheckBox = null!;
    internal TextBlock MailboxPresentationStatus = null!;
    internal Border ConnectionFeedbackFrame = null!;
    internal TextBlock ConnectionFeedbackHeading = null!;
    internal TextBlock ConnectionFeedback = null!;
    /// <summary>
    /// Shares root row 4, the only star-sized row, with BrowserViewport; both stay in the grid, and
    /// BrowserViewport, added later, draws on top where the two overlap.
    /// </summary>
    internal Border ConnectionPanel = null!;
    internal StackPanel SetupCommands = null!;
    internal CheckBox RememberMailbox = null!;
    internal Button ConnectButton = null!;
    internal Button CancelConnectionButton = null!;
    internal ScrollViewer SetupViewport = null!;
    internal TextBlock ConnectionHeading = null!;
    internal ComboBox ProviderPicker = null!;
    internal TextBlock ProviderDescription = null!;
    internal StackPanel CredentialFields = null!;
    internal Border NameInputFrame = null!;
    internal TextBox MailboxName = null!;
    internal TextBlock NameError = null!;
    internal Border AddressInputFrame = null!;
    internal TextBox Address = null!;
    internal TextBlock AddressError = null!;
    internal StackPanel RegionField = null!;
    internal Border RegionInputFrame = null!;
    internal ComboBox Region = null!;
    internal TextBlock RegionError = null!;
    internal StackPanel PasswordField = null!;
    internal Label PasswordLabel = null!;
    internal Border PasswordInputFrame = null!;
    internal PasswordBox Password = null!;
    internal DockPanel PasswordErrorPanel = null!;
    internal TextBlock PasswordError = null!;
    internal StackPanel CustomServerFields = null!;
    internal Label IncomingServerLabel = null!;
    internal TextBox IncomingServer = null!;
    internal StackPanel IncomingPortField = null!;
    internal TextBox IncomingPort = null!;
    internal StackPanel IncomingTlsField = null!;
    internal ComboBox IncomingTls = null!;
    internal TextBox IncomingUsername = null!;
    internal CheckBox ExchangeNtlm = null!;
    internal TextBlock IncomingServerHint = null!;
    internal TextBox SmtpServer = null!;
    internal TextBox SmtpPort = null!;
    internal ComboBox SmtpTls = null!;
    internal CheckBox SmtpAuthentication = null!;
    internal CheckBox SmtpSameCredentials = null!;
    internal WrapPanel SeparateSmtpFields = null!;
    internal TextBox SmtpUsername = null!;
    internal PasswordBox SmtpPassword = null!;
    internal TextBlock CustomServerError = null!;
    internal TextBlock Destination = null!;
    internal TextBlock CredentialExplanation = null!;
    internal Border DatabaseArchiveCard = null!;
    internal Button DatabaseRetry = null!;
    internal CheckBox SaveMailboxToDatabase = null!;
    internal TextBlock DatabaseArchiveStatus = null!;
    /// <summary>
    /// Unlike the root's other row definitions, these two are held in fields, so their Height stays
    /// reachable after construction; both start at Auto and size to their content.
    /// </summary>
    internal RowDefinition SearchDividerRow = null!;
    internal RowDefinition SearchDockRow = null!;
    internal ScrollViewer BrowserViewport = null!;
    internal TreeView Folders = null!;
    internal GridSplitter MailboxFolderDivider = null!;
    internal Button RefreshHeaders = null!;
    internal Button NextHeaders = null!;
    internal TextBlock PageSummary = null!;
    internal DataGrid Messages = null!;
    internal GridSplitter MailboxMessageDivider = null!;
    internal Border MailboxReadingPane = null!;
    internal ResizeViewport MailboxReaderResizeHost = null!;
    internal TextBlock Subject = null!;
    internal Button ReceivedFilesButton = null!;
    internal TextBlock MessageInfo = null!;
    internal TextBox Body = null!;
    internal GridSplitter SearchDivider = null!;
    internal ScrollViewer SearchDockViewport = null!;
    internal ContentControl SearchDockHost = null!;
    internal StackPanel MailboxFooter = null!;
    internal Button RetainFolderButton = null!;
    internal Button RetainMailboxButton = null!;
    internal Button PauseRetentionButton = null!;
    internal Button RetentionIssuesButton = null!;
    internal Button MailboxCoverageButton = null!;
    internal Button EndMailboxPassButton = null!;
    internal TextBlock RetentionSummary = null!;
    internal TextBlock MailboxRetentionSummary = null!;
    internal TextBox RetentionDetails = null!;
    internal Button NextCoverageButton = null!;
    internal TextBlock Status = null!;

    /// <summary>
    /// Height including vertical margins, e.g. ActualHeight 30 with margin top 4 and bottom 6 gives
    /// 40; ActualHeight is 0 until layout has run.
    /// </summary>
    internal static double OuterHeight(FrameworkElement item) =>
        item.ActualHeight + item.Margin.Top + item.Margin.Bottom;

    /// <summary>
    /// Children.Add order fixes visual order inside each stack panel, and docked children must be
    /// added before the filling child. The browser grid's columns 1*, Auto, 2*, Auto, 2* split,
    /// say, 1000 pixels into 198, 5, 396, 5, 396 around the two 5-pixel splitters. The reader dock
    /// panel enters ResizeViewport through IAddChild.AddChild. The local Place helper sets the row,
    /// then adds the element to the root.
    /// </summary>
    private void InitializeComponent()
    {
        Closed += Window_Closed;

        // Caption
        CaptionCloseButton = new Button();
        CaptionCloseButton.Click += Close_Click;
        var caption = new DockPanel { LastChildFill = false };
        DockPanel.SetDock(CaptionCloseButton, Dock.Right);
        caption.Children.Add(CaptionCloseButton);
        MailboxTitleBar = new Border { Child = caption };
        MailboxTitleBar.MouseLeftButtonDown += Caption_MouseLeftButtonDown;

        // Toolbar
        MailboxPicker = new ComboBox();
        MailboxPicker.SelectionChanged += Mailbox_Changed;
        MailboxOrderButton = new Button();
        MailboxOrderButton.Click += MailboxOrder_Click;
        AddMailboxButton = new Button();
        AddMailboxButton.Click += Add_Click;
        ReconnectButton = new Button();
        ReconnectButton.Click += Reconnect_Click;
        DisconnectButton = new Button();
        DisconnectButton.Click += Disconnect_Click;
        RemoveMailboxButton = new Button();
        RemoveMailboxButton.Click += RemoveMailbox_Click;
        SearchRetainedButton = new Button();
        SearchRetainedButton.Click += SearchRetained_Click;
        MailboxSearchSettings = new Button();
        MailboxSearchSettings.Click += SearchSettings_Click;
        MailboxToolbar = new StackPanel { Orientation = Orientation.Horizontal };
        MailboxToolbar.Children.Add(MailboxPicker);
        MailboxToolbar.Children.Add(MailboxOrderButton);
        MailboxToolbar.Children.Add(AddMailboxButton);
        MailboxToolbar.Children.Add(ReconnectButton);
        MailboxToolbar.Children.Add(DisconnectButton);
        MailboxToolbar.Children.Add(RemoveMailboxButton);
        MailboxToolbar.Children.Add(SearchRetainedButton);
        MailboxToolbar.Children.Add(MailboxSearchSettings);
        MailboxToolbar.SizeChanged += SetupLayout_SizeChanged;

        // Presentation
        MainMailboxCheckBox = new CheckBox();
        MainMailboxCheckBox.Checked += MainMailbox_Changed;
        MainMailboxCheckBox.Unchecked += MainMailbox_Changed;
        MailboxPresentationStatus = new TextBlock();
        MailboxPresentationPanel = new StackPanel { Orientation = Orientation.Horizontal };
        MailboxPresentationPanel.Children.Add(MainMailboxCheckBox);
        MailboxPresentationPanel.Children.Add(MailboxPresentationStatus);

        // Connection feedback
        ConnectionFeedbackHeading = new TextBlock();
        ConnectionFeedback = new TextBlock { TextWrapping = TextWrapping.Wrap };
        var feedback = new StackPanel();
        feedback.Children.Add(ConnectionFeedbackHeading);
        feedback.Children.Add(ConnectionFeedback);
        ConnectionFeedbackFrame = new Border { Child = feedback };
        ConnectionFeedbackFrame.SizeChanged += SetupLayout_SizeChanged;

        // Setup commands
        RememberMailbox = new CheckBox();
        ConnectButton = new Button();
        ConnectButton.Click += Connect_Click;
        CancelConnectionButton = new Button();
        CancelConnectionButton.Click += CancelConnect_Click;
        SetupCommands = new StackPanel { Orientation = Orientation.Horizontal };
        SetupCommands.Children.Add(RememberMailbox);
        SetupCommands.Children.Add(ConnectButton);
        SetupCommands.Children.Add(CancelConnectionButton);
        SetupCommands.SizeChanged += SetupLayout_SizeChanged;

        // Credential fields
        MailboxName = new TextBox();
        NameInputFrame = new Border { Child = MailboxName };
        NameError = new TextBlock { TextWrapping = TextWrapping.Wrap };
        Address = new TextBox();
        AddressInputFrame = new Border { Child = Address };
        AddressError = new TextBlock { TextWrapping = TextWrapping.Wrap };

        Region = new ComboBox();
        Region.SelectionChanged += Region_Changed;
        RegionInputFrame = new Border { Child = Region };
        RegionError = new TextBlock { TextWrapping = TextWrapping.Wrap };
        RegionField = new StackPanel();
        RegionField.Children.Add(RegionInputFrame);
        RegionField.Children.Add(RegionError);

        PasswordLabel = new Label();
        Password = new PasswordBox();
        PasswordInputFrame = new Border { Child = Password };
        PasswordError = new TextBlock { TextWrapping = TextWrapping.Wrap };
        PasswordErrorPanel = new DockPanel();
        PasswordErrorPanel.Children.Add(PasswordError);
        PasswordField = new StackPanel();
        PasswordField.Children.Add(PasswordLabel);
        PasswordField.Children.Add(PasswordInputFrame);
        PasswordField.Children.Add(PasswordErrorPanel);

        IncomingServerLabel = new Label();
        IncomingServer = new TextBox();
        IncomingPort = new TextBox();
        IncomingPortField = new StackPanel();
        IncomingPortField.Children.Add(IncomingPort);
        IncomingTls = new ComboBox();
        IncomingTlsField = new StackPanel();
        IncomingTlsField.Children.Add(IncomingTls);
        IncomingUsername = new TextBox();
        ExchangeNtlm = new CheckBox();
        IncomingServerHint = new TextBlock { TextWrapping = TextWrapping.Wrap };
        SmtpServer = new TextBox();
        SmtpPort = new TextBox();
        SmtpTls = new ComboBox();
        SmtpAuthentication = new CheckBox();
        SmtpAuthentication.Checked += CustomAuthentication_Changed;
        SmtpAuthentication.Unchecked += CustomAuthentication_Changed;
        SmtpSameCredentials = new CheckBox();
        SmtpSameCredentials.Checked += CustomAuthentication_Changed;
        SmtpSameCredentials.Unchecked += CustomAuthentication_Changed;
        SmtpUsername = new TextBox();
        SmtpPassword = new PasswordBox();
        SeparateSmtpFields = new WrapPanel();
        SeparateSmtpFields.Children.Add(SmtpUsername);
        SeparateSmtpFields.Children.Add(SmtpPassword);
        CustomServerError = new TextBlock { TextWrapping = TextWrapping.Wrap };
        CustomServerFields = new StackPanel();
        CustomServerFields.Children.Add(IncomingServerLabel);
        CustomServerFields.Children.Add(IncomingServer);
        CustomServerFields.Children.Add(IncomingPortField);
        CustomServerFields.Children.Add(IncomingTlsField);
        CustomServerFields.Children.Add(IncomingUsername);
        CustomServerFields.Children.Add(ExchangeNtlm);
        CustomServerFields.Children.Add(IncomingServerHint);
        CustomServerFields.Children.Add(SmtpServer);
        CustomServerFields.Children.Add(SmtpPort);
        CustomServerFields.Children.Add(SmtpTls);
        CustomServerFields.Children.Add(SmtpAuthentication);
        CustomServerFields.Children.Add(SmtpSameCredentials);
        CustomServerFields.Children.Add(SeparateSmtpFields);
        CustomServerFields.Children.Add(CustomServerError);

        CredentialFields = new StackPanel();
        CredentialFields.Children.Add(NameInputFrame);
        CredentialFields.Children.Add(NameError);
        CredentialFields.Children.Add(AddressInputFrame);
        CredentialFields.Children.Add(AddressError);
        CredentialFields.Children.Add(RegionField);
        CredentialFields.Children.Add(PasswordField);
        CredentialFields.Children.Add(CustomServerFields);

        // Database archive
        DatabaseRetry = new Button();
        DatabaseRetry.Click += DatabaseRetry_Click;
        SaveMailboxToDatabase = new CheckBox();
        SaveMailboxToDatabase.Checked += SaveMailboxToDatabase_Changed;
        SaveMailboxToDatabase.Unchecked += SaveMailboxToDatabase_Changed;
        DatabaseArchiveStatus = new TextBlock { TextWrapping = TextWrapping.Wrap };
        var databaseArchive = new StackPanel();
        databaseArchive.Children.Add(DatabaseRetry);
        databaseArchive.Children.Add(SaveMailboxToDatabase);
        databaseArchive.Children.Add(DatabaseArchiveStatus);
        DatabaseArchiveCard = new Border { Child = databaseArchive };

        // Connection setup
        ConnectionHeading = new TextBlock();
        ProviderPicker = new ComboBox();
        ProviderPicker.SelectionChanged += Provider_Changed;
        ProviderDescription = new TextBlock { TextWrapping = TextWrapping.Wrap };
        Destination = new TextBlock { TextWrapping = TextWrapping.Wrap };
        CredentialExplanation = new TextBlock { TextWrapping = TextWrapping.Wrap };
        var setup = new StackPanel();
        setup.Children.Add(ConnectionHeading);
        setup.Children.Add(ProviderPicker);
        setup.Children.Add(ProviderDescription);
        setup.Children.Add(CredentialFields);
        setup.Children.Add(Destination);
        setup.Children.Add(CredentialExplanation);
        setup.Children.Add(DatabaseArchiveCard);
        SetupViewport = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = setup };
        var connection = new DockPanel();
        DockPanel.SetDock(SetupCommands, Dock.Bottom);
        connection.Children.Add(SetupCommands);
        connection.Children.Add(SetupViewport);
        ConnectionPanel = new Border { Child = connection };

        // Mail browser
        Folders = new TreeView();
        Folders.SelectedItemChanged += Folder_Changed;
        MailboxFolderDivider = new GridSplitter { Width = 5, HorizontalAlignment = HorizontalAlignment.Stretch };
        RefreshHeaders = new Button();
        RefreshHeaders.Click += Refresh_Click;
        NextHeaders = new Button();
        NextHeaders.Click += Next_Click;
        PageSummary = new TextBlock();
        var paging = new StackPanel { Orientation = Orientation.Horizontal };
        paging.Children.Add(RefreshHeaders);
        paging.Children.Add(NextHeaders);
        paging.Children.Add(PageSummary);
        Messages = new DataGrid();
        Messages.SelectionChanged += Message_Changed;
        var headers = new DockPanel();
        DockPanel.SetDock(paging, Dock.Top);
        headers.Children.Add(paging);
        headers.Children.Add(Messages);
        MailboxMessageDivider = new GridSplitter { Width = 5, HorizontalAlignment = HorizontalAlignment.Stretch };

        Subject = new TextBlock { TextWrapping = TextWrapping.Wrap };
        ReceivedFilesButton = new Button();
        ReceivedFilesButton.Click += ReceivedFiles_Click;
        MessageInfo = new TextBlock { TextWrapping = TextWrapping.Wrap };
        Body = new TextBox { IsReadOnly = true, TextWrapping = TextWrapping.Wrap };
        var reader = new DockPanel();
        DockPanel.SetDock(Subject, Dock.Top);
        DockPanel.SetDock(ReceivedFilesButton, Dock.Top);
        DockPanel.SetDock(MessageInfo, Dock.Top);
        reader.Children.Add(Subject);
        reader.Children.Add(ReceivedFilesButton);
        reader.Children.Add(MessageInfo);
        reader.Children.Add(Body);
        MailboxReaderResizeHost = new ResizeViewport();
        ((IAddChild)MailboxReaderResizeHost).AddChild(reader);
        MailboxReadingPane = new Border { Child = MailboxReaderResizeHost };

        var browser = new Grid();
        browser.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        browser.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        browser.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
        browser.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        browser.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
        Grid.SetColumn(Folders, 0);
        Grid.SetColumn(MailboxFolderDivider, 1);
        Grid.SetColumn(headers, 2);
        Grid.SetColumn(MailboxMessageDivider, 3);
        Grid.SetColumn(MailboxReadingPane, 4);
        browser.Children.Add(Folders);
        browser.Children.Add(MailboxFolderDivider);
        browser.Children.Add(headers);
        browser.Children.Add(MailboxMessageDivider);
        browser.Children.Add(MailboxReadingPane);
        BrowserViewport = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = browser
        };

        // Search dock
        SearchDivider = new GridSplitter { Height = 5, HorizontalAlignment = HorizontalAlignment.Stretch };
        SearchDockHost = new ContentControl();
        SearchDockViewport = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = SearchDockHost };

        // Footer
        RetainFolderButton = new Button();
        RetainFolderButton.Click += RetainFolder_Click;
        RetainMailboxButton = new Button();
        RetainMailboxButton.Click += RetainMailbox_Click;
        PauseRetentionButton = new Button();
        PauseRetentionButton.Click += PauseRetention_Click;
        RetentionIssuesButton = new Button();
        RetentionIssuesButton.Click += RetentionIssues_Click;
        MailboxCoverageButton = new Button();
        MailboxCoverageButton.Click += MailboxCoverage_Click;
        EndMailboxPassButton = new Button();
        EndMailboxPassButton.Click += EndMailboxPass_Click;
        RetentionSummary = new TextBlock();
        MailboxRetentionSummary = new TextBlock();
        RetentionDetails = new TextBox { IsReadOnly = true };
        NextCoverageButton = new Button();
        NextCoverageButton.Click += NextCoverage_Click;
        MailboxFooter = new StackPanel { Orientation = Orientation.Horizontal };
        MailboxFooter.Children.Add(RetainFolderButton);
        MailboxFooter.Children.Add(RetainMailboxButton);
        MailboxFooter.Children.Add(PauseRetentionButton);
        MailboxFooter.Children.Add(RetentionIssuesButton);
        MailboxFooter.Children.Add(MailboxCoverageButton);
        MailboxFooter.Children.Add(EndMailboxPassButton);
        MailboxFooter.Children.Add(RetentionSummary);
        MailboxFooter.Children.Add(MailboxRetentionSummary);
        MailboxFooter.Children.Add(RetentionDetails);
        MailboxFooter.Children.Add(NextCoverageButton);
        MailboxFooter.SizeChanged += SetupLayout_SizeChanged;

        Status = new TextBlock();

        // Frame
        SearchDividerRow = new RowDefinition { Height = GridLength.Auto };
        SearchDockRow = new RowDefinition { Height = GridLength.Auto };
        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(SearchDividerRow);
        root.RowDefinitions.Add(SearchDockRow);
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        void Place(UIElement element, int row)
        {
            Grid.SetRow(element, row);
            root.Children.Add(element);
        }

        Place(MailboxTitleBar, 0);
        Place(MailboxToolbar, 1);
        Place(MailboxPresentationPanel, 2);
        Place(ConnectionFeedbackFrame, 3);
        Place(ConnectionPanel, 4);
        Place(BrowserViewport, 4);
        Place(SearchDivider, 5);
        Place(SearchDockViewport, 6);
        Place(MailboxFooter, 7);
        Place(Status, 8);

        MailboxFrame = new Border { Child = root };
        MailboxFrame.SizeChanged += SetupLayout_SizeChanged;
        Content = MailboxFrame;
    }
}
