/*
 * Runs mailbox setup and teardown for this window. Connect_Click checks the chosen provider,
 * region and fields, then makes one connection attempt under a time-limited cancellation source
 * held in _connect, which CancelConnect_Click and shutdown cancel. A Gmail attempt may first reuse
 * a remembered sign-in, then fall back to browser authorization, before a secret reaches the
 * manager's ConnectAsync and the mailbox list reloads. SafeMessage turns provider error codes into
 * user text. Closing goes through one cached shutdown task that unhooks events, cancels pending
 * work, clears both password boxes and disposes the manager only when this window owns it.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Threading;
using MimeKit;
using System.Windows.Controls;
using SelveNex.Providers;
using SelveNex.Scrolling;
using SelveNex.Workspace;
using Ixberex.Editor;
using System.Security.Cryptography;
using System.Diagnostics.CodeAnalysis;

namespace SelveNex.Shell;

public partial class MailboxesWindow : Window
{
    async void Connect_Click(object sender, RoutedEventArgs args)
    {
        // A non-null _connect means an attempt is already running, so a second click while
        // connecting is ignored instead of starting a parallel sign-in.
        if (_connect is not null) return;
        ClearFieldErrors();
        // Only these five provider ids pass, and only when IsSupported is true; anything else
        // clears the typed password before returning.
        if (ProviderPicker.SelectedItem is not MailboxSetupProvider provider ||
            provider.Id is not ("workmail" or "gmail" or "imap" or "pop3" or "exchange") ||
            !provider.IsSupported)
        {
            Password.Clear();
            SetConnectionFeedback("Mailbox type not available yet",
                "This mailbox type cannot connect in this build. No credentials were sent.",
                "WarningBrush");
            return;
        }
        // Gmail gets a fixed region string and never reads the password box; custom providers
        // derive their region value from the server fields.
        bool gmail = (ProviderPicker.SelectedItem as MailboxSetupProvider)?.Id == "gmail";
        bool custom = IsCustomProvider;
        string? region;
        // CustomSelector may throw ProviderMailboxException for bad server details, and the
        // WorkMail branch yields null when no region is selected in the combo.
        try { region = gmail ? "google-gmail" : custom ? CustomSelector() : Region.SelectedItem as string; }
        catch (ProviderMailboxException error)
        {
            // Both password boxes are cleared, and the error code picks which custom-server field
            // is marked.
            Password.Clear(); SmtpPassword.Clear();
            SetConnectionFeedback("Check the server details", SafeMessage(error), "DangerBrush");
            ShowCustomServerError(error.Code); FocusFailedField();
            return;
        }
        // A null region stops the attempt before any credential is captured, with the region field
        // marked for correction.
        if (region is null)
        {
            Password.Clear();
            SetConnectionFeedback("Not connected · Check the details",
                "Choose the AWS region hosting your Amazon WorkMail mailbox, then enter its email password again.",
                "WarningBrush");
            ShowFieldError(Region, RegionInputFrame, RegionError,
                "Choose your mailbox’s AWS region.");
            return;
        }
        // The SecurePassword is captured before the box is cleared below, and the outer finally
        // disposes it on every exit, including the validation returns that follow.
        System.Security.SecureString password = Password.SecurePassword;
        // Do not expose or retain the visible credential across async setup. Every exit path
        // below must also dispose the captured SecureString; no credential is logged.
        try
        {
            Password.Clear();
            if (string.IsNullOrWhiteSpace(MailboxName.Text))
            {
                SetConnectionFeedback("Not connected · Check the details",
                    "Enter a name for this mailbox.", "WarningBrush");
                ShowFieldError(MailboxName, NameInputFrame, NameError, "Enter a name for this mailbox.");
                return;
            }
            // Gmail authenticates through Google, so an empty password is accepted only on that
            // path.
            if (!gmail && password.Length == 0)
            {
                SetConnectionFeedback("Not connected · Check the details",
                    "Enter your email password from your provider. The password is cleared after each attempt and must be re-entered to retry.",
                    "WarningBrush");
                ShowFieldError(Password, PasswordInputFrame, PasswordError,
                    "Enter your email password to connect.");
                return;
            }
            // Every provider's address goes through this check before any network use, and any
            // exception it throws counts as an invalid address.
            try { WorkMailEndpoint.ValidateAddress(Address.Text.Trim()); }
            catch
            {
                SetConnectionFeedback("Not connected · Check the details",
                    "Enter the complete email address for this mailbox. No credentials were sent.",
                    "WarningBrush");
                ShowFieldError(Address, AddressInputFrame, AddressError, "Enter a valid email address.");
                return;
            }
            // Linking to _lifetime lets window shutdown cancel the attempt; the using declaration
            // disposes the source when the outer try block ends, after the inner finally has
            // already reset _connect.
            using var pending = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            _connect = pending;
            // Gmail gets five minutes because it waits on a browser sign-in; every other provider
            // gets two.
            pending.CancelAfter(TimeSpan.FromMinutes(gmail ? 5 : 2));
            UpdateRemovalAvailability();
            // If the selection is unchanged after connecting, the new mailbox becomes selected;
            // otherwise the user's newer choice is kept when the list reloads.
            var priorSelection = Selected;
            // The chained assignment sets all five controls to false.
            ConnectButton.IsEnabled = Password.IsEnabled = Region.IsEnabled =
                ProviderPicker.IsEnabled = (AddMailboxButton.IsEnabled = false);
            UpdateCustomPresentation();
            MailboxName.IsReadOnly = Address.IsReadOnly = true;
            SetConnectionFeedback("Connecting…",
                gmail
                    ? "Complete Google sign-in and approve Gmail access in your browser. Return here when finished. Cancelling keeps existing mailboxes unchanged."
                    : custom
                        ? "Checking incoming mail and SMTP sign-in over TLS. This does not send a message. The mailbox is saved only after both connections succeed."
                        : "Signing in to Amazon WorkMail over TLS. The password is remembered on this Windows account only if the Remember option is selected and sign-in succeeds.",
                "BorderStrongBrush");
            Status.Text = "Connecting to the email provider…";
            ProviderMailbox? connected = null;
            System.Security.SecureString? googleGrant = null;
            System.Security.SecureString? serverSecret = null;
            try
            {
                // The custom-server secret is built from the password and region value, and the
                // SMTP box is cleared as soon as it has been read.
                if (custom) { serverSecret = CustomSecret(password, region!); SmtpPassword.Clear(); }
                ProviderMailbox? restored = null;
                // A remembered Gmail reconnect is tried only when reconnecting an existing Gmail
                // mailbox with Remember checked; an assigned GmailRememberedReconnect delegate is
                // used in place of the manager's method.
                if (gmail && _reconnect?.IsGmail == true && RememberMailbox.IsChecked == true)
                {
                    var reconnect = _reconnect;
                    SetConnectionFeedback("Reconnecting Gmail…",
                        "Trying the sign-in already remembered on this PC. Google will open only if new authorization is needed.",
                        "BorderStrongBrush");
                    Status.Text = "Reconnecting Gmail with remembered sign-in…";
                    try
                    {
                        if (await (GmailRememberedReconnect ?? _manager.TryReconnectRememberedGmailAsync)
                            (reconnect, pending.Token))
                        {
                            // A successful remembered reconnect reuses the existing mailbox
                            // object, and ConnectAsync is skipped below.
                            restored = reconnect;
                        }
                    }
                    catch (Exception error) when (GmailNeedsBrowser(error) && !pending.IsCancellationRequested) { }
                }
                // The browser path runs for new Gmail mailboxes and whenever the remembered
                // reconnect returned false or was abandoned because GmailNeedsBrowser matched.
                if (gmail && restored is null)
                {
                    // Cancelling during the remembered attempt must not open a browser, so
                    // cancellation is checked first.
                    pending.Token.ThrowIfCancellationRequested();
                    SetConnectionFeedback("Waiting for Google…",
                        "Complete Google sign-in in your browser. Mail will bring you back when Google responds. You can cancel here at any time.",
                        "BorderStrongBrush");
                    Status.Text = "Waiting for Google authorization…";
                    // An assigned GmailSignIn delegate replaces the browser flow;
                    // PendingReturnFromGoogle is passed as a callback and also called once the
                    // grant arrives.
                    googleGrant = GmailSignIn is not null
                        ? await GmailSignIn(Address.Text.Trim(), pending.Token)
                        : await GmailBrowserAuthorization.ConnectAsync(Address.Text.Trim(), pending.Token, PendingReturnFromGoogle);
                    PendingReturnFromGoogle();
                }
                // Secret precedence is Google grant, then custom-server secret, then typed
                // password; for WorkMail both are null, so the typed password is used.
                var managedSecret = googleGrant ?? serverSecret ?? password;
                // For a new mailbox _reconnect is null; the Remember checkbox is passed as the
                // persistence flag.
                connected = restored ?? await _manager.ConnectAsync(MailboxName.Text.Trim(), Address.Text.Trim(), region!,
                    managedSecret, _reconnect, pending.Token,
                    RememberMailbox.IsChecked == true);
                // A cancellation that lands after connecting but before the refresh goes to the
                // cancellation handler, which checks Connected to report that the mailbox is live.
                pending.Token.ThrowIfCancellationRequested();
                ConnectionPanel.Visibility = Visibility.Collapsed;
                await LoadMailboxesAsync(Selected == priorSelection ? connected : Selected);
                SetConnectionFeedback("Connected", $"{connected.Name} connected successfully. Automatic Get Mail is saving complete messages and attachments from all folders into your local archive.", "SuccessBrush");
                // Returning applies only when requested, when the manager belongs to another
                // window and when this window is still open.
                if (_returnToMainAfterConnect && !_ownsManager && !_closed)
                {
                    // Return to the window that launched setup only after the credential
                    // has been saved and the mailbox list has successfully loaded.
                    if (IsActive && Owner is Window owner)
                        StartupForegroundActivator.TryActivate(owner);
                    // Close runs before the event is raised, so the Closed handler's shutdown has
                    // already started when listeners react.
                    Close();
                    ConnectedAndReturning?.Invoke(this, EventArgs.Empty);
                }
            }
            catch (OperationCanceledException)
            {
                // _closed is set by shutdown, so a cancellation caused by closing skips updating a
                // window that is gone.
                if (!_closed)
                {
                    Status.Text = connected is not null && _manager.Connected(connected)
                        ? "The mailbox connected, but the view refresh was cancelled. Reopen Mailboxes to reload its saved folders."
                        : "Connection cancelled or timed out. Existing mailboxes and retained originals are unchanged.";
                    SetConnectionFeedback(connected is not null && _manager.Connected(connected)
                            ? "Connected · View refresh cancelled" : "Connection did not finish",
                        Status.Text, "WarningBrush");
                }
            }
            catch (Exception error)
            {
                if (!_closed)
                {
                    // A denied consent still calls PendingReturnFromGoogle, just as the success
                    // path does.
                    if (gmail && error is ProviderMailboxException { Code: "gmail_consent_denied" })
                        PendingReturnFromGoogle();
                    // authentication_failed gets Gmail- and WorkMail-specific wording; custom
                    // providers and every other error fall through to SafeMessage.
                    Status.Text = gmail && error is ProviderMailboxException { Code: "authentication_failed" }
                        ? "Google rejected the Gmail connection. Check that this Google account allows Gmail access, then sign in with Google again."
                        : !gmail && !custom && error is ProviderMailboxException { Code: "authentication_failed" }
                        ? "WorkMail rejected sign-in. Verify the email, password, AWS region and whether IMAP is allowed. No password was saved."
                        : SafeMessage(error);
                    // When reconnecting, the earlier connection may still be live, and the heading
                    // reports that instead of saying nothing is connected.
                    bool preserved = _reconnect is not null && _manager.Connected(_reconnect);
                    // Heading precedence: new connection live, previous connection kept, sign-in
                    // rejected, then generic failure.
                    SetConnectionFeedback(connected is not null && _manager.Connected(connected)
                            ? "Connected · Folder view unavailable"
                            : preserved
                                ? "Reconnect failed · Previous connection remains active"
                                : error is ProviderMailboxException { Code: "authentication_failed" }
                                    ? "Not connected — sign-in was rejected"
                                    : "Not connected — connection failed",
                        $"{Status.Text} {(gmail ? "Select Sign in with Google to retry." : "The password field was cleared for privacy; enter it again to retry.")}", "DangerBrush");
                    // Rejected non-Gmail sign-in marks the password field; other custom-provider
                    // codes mark the server field they name.
                    if (!gmail && error is ProviderMailboxException { Code: "authentication_failed" })
                        ShowFieldError(Password, PasswordInputFrame, PasswordError,
                            "Sign-in rejected. Re-enter your email password and try again.");
                    else if (custom && error is ProviderMailboxException fielded)
                        ShowCustomServerError(fielded.Code);
                }
            }
            finally
            {
                // Only the derived secrets are disposed here; the captured password belongs to the
                // outer finally.
                googleGrant?.Dispose();
                serverSecret?.Dispose();
                SmtpPassword.Clear();
                _connect = null;
                AddMailboxButton.IsEnabled = Password.IsEnabled = true;
                // While reconnecting an existing mailbox, the provider and region stay locked and
                // the name and address stay read-only.
                Region.IsEnabled = ProviderPicker.IsEnabled = _reconnect is null;
                MailboxName.IsReadOnly = Address.IsReadOnly = _reconnect is not null;
                UpdateProviderPresentation(); FocusFailedField();
            }
        }
        finally
        {
            password?.Dispose();
        }
    }
    /// <summary>
    /// Cancelling hides the panel and clears both password boxes; the running Connect_Click reports
    /// the outcome through its cancellation handler.
    /// </summary>
    void CancelConnect_Click(object sender, RoutedEventArgs args)
    {
        var pending = _connect;
        Password.Clear();
        SmtpPassword.Clear();
        ConnectionPanel.Visibility = Visibility.Collapsed;
        UpdateRemovalAvailability();
        SetConnectionFeedback(pending is not null ? "Cancelling connection…" : "Setup cancelled",
            "Existing mailboxes and local archives are preserved. Any connection result will appear here.",
            "WarningBrush");
        // Cancel comes last, after the UI shows the cancelling state, and a null _connect means
        // there is nothing to cancel.
        pending?.Cancel();
    }

    async void Disconnect_Click(object sender, RoutedEventArgs args)
    {
        // Nothing happens without a selected mailbox.
        if (Selected is not { } reader) return;
        SelectionToken(false);
        try
        {
            await _manager.DisconnectAsync(reader);
            // Folders reload only while the window is open; cancellation is ignored, and other
            // failures show only the mapped message.
            if (!_closed) await LoadFoldersAsync();
        }
        catch (OperationCanceledException) { }
        catch (Exception error) { if (!_closed) Status.Text = SafeMessage(error); }
    }

    /// <summary>
    /// Known provider codes map to fixed text, for example invalid_smtp_port to the 1 to 65535
    /// range message; unknown codes and non-provider exceptions get generic text, so raw exception
    /// messages are never shown.
    /// </summary>
    internal static string SafeMessage(Exception error) => error is ProviderMailboxException e ? e.Code switch
    {
        "gmail_not_configured" => "Google connection setup is not included in this build. Use a Gmail-enabled SelveNex installer.",
        "gmail_consent_denied" => "Google access was not approved. Nothing was connected; you can sign in again when ready.",
        "gmail_account_mismatch" => "Google signed in to a different account. Select the same email address shown in the mailbox form.",
        "gmail_authorization_required" => "Google access expired or was revoked. Reconnect using Sign in with Google.",
        "gmail_throttled" => "Google temporarily limited requests. Please wait before reconnecting.",
        "gmail_invalid_response" or "gmail_identity_unavailable" or "gmail_oauth_unavailable" => "Google could not confirm a complete Gmail connection. No incomplete connection was accepted.",
        "authentication_failed" => "The mail server rejected sign-in. Check the username, password, server and whether your chosen protocol is enabled. No password was saved.",
        "smtp_authentication_failed" => "The SMTP server rejected sign-in. Check its username and password. This mailbox has not been saved.",
        "smtp_connection_failed" => "Could not verify the SMTP connection. Check the outgoing server, port and TLS setting. This mailbox has not been saved.",
        "smtp_password_required" => "Enter the separate SMTP password.",
        "invalid_server" or "invalid_smtp_server" => "Enter a valid server hostname. Exchange requires an HTTPS EWS server address.",
        "invalid_port" or "invalid_smtp_port" => "Enter a server port between 1 and 65535.",
        "invalid_smtp_username" or "invalid_username" => "Enter the username supplied by your email provider.",
        "pop3_uidl_required" => "This POP3 server does not provide stable UIDL message identities, which SelveNex requires for reliable download and duplicate protection.",
        "server_redirect_blocked" => "The Exchange server redirected the request. Enter its final HTTPS EWS address; credentials were not forwarded.",
        "ews_operation_failed" or "ews_response_invalid" => "The Exchange server could not complete the EWS operation. Verify its EWS address and mailbox permissions.",
        "already_configured" => "This mailbox is already configured. Select it and choose Reconnect.",
        "folder_changed" => "The folder changed during paging. Refresh headers; retained originals are unchanged.",
        "identity_changed" => "The provider folder identity changed. Refresh headers; older retained originals remain separate.",
        "body_not_cached" or "connect_required" => "This original has not been retained locally. Reconnect this mailbox to read it.",
        "unsupported_size" => "This original exceeds the 64 MiB local-message limit. It was not truncated or marked retained.",
        "invalid_address" or "invalid_region" or "invalid_name" or "invalid_password" => "Enter a mailbox name, valid email address and provider sign-in details.",
        "tls_failed" => "The secure connection could not be verified. No certificate checks were bypassed.",
        "retention_busy" => "This mailbox is already retaining a folder. Pause it before starting another folder.",
        "retention_limit" => "Two mailboxes are retaining originals. Pause or finish one before starting another.",
        "mailbox_pass_pending" => "Resume or end the paused mailbox pass before starting independent folder retention.",
        _ => "This mailbox operation could not finish. Existing local mail is preserved. Reconnect and retry if needed."
    } : "This mailbox operation could not finish. Existing files and credentials were not replaced.";
    void Caption_MouseLeftButtonDown(object sender, MouseButtonEventArgs args)
    {
        // DragMove is called only while the left button is still pressed.
        if (args.LeftButton == MouseButtonState.Pressed) DragMove();
    }
    void Close_Click(object sender, RoutedEventArgs args) => Close();
    /// <summary>
    /// An async void handler has no caller to observe failures, so shutdown exceptions are
    /// swallowed here.
    /// </summary>
    async void Window_Closed(object? sender, EventArgs args)
    {
        try { await ShutdownAsync(); }
        catch { }
    }
    /// <summary>
    /// The ??= caches the first task, so repeated calls share one shutdown instead of disposing
    /// twice.
    /// </summary>
    internal Task ShutdownAsync() => _shutdown ??= ShutdownCoreAsync();
    async Task ShutdownCoreAsync()
    {
        // Setting _closed first makes handlers that resume after an await skip their UI updates.
        _closed = true;
        _manager.TrashMembershipRefreshed -= TrashMembershipRefreshed;
        FolderRemovalCommand.SearchVisibilityChanged -= EmptyFolderVisibilityChanged;
        CloseRemovalWindow();
        CloseFolderContextMenus();
        CloseMailboxPresentation();
        CloseSearch();
        CloseRetention();
        _scrolling.Dispose();
        // Cancelling _lifetime also reaches _connect through its link; the sources are still
        // cancelled one by one below.
        _lifetime.Cancel();
        _selection?.Cancel(); _message?.Cancel(); _connect?.Cancel();
        Password.Clear();
        SmtpPassword.Clear();
        var removal = _removalTask;
        // A pending removal is awaited, with its failure ignored, before the owned manager is
        // disposed.
        if (removal is not null) { try { await removal; } catch { } }
        if (_ownsManager)
        {
            // The manager is disposed even if draining the confirmed empty folders throws.
            try { await FolderRemovalCommand.DrainConfirmedEmptyAsync(); }
            finally { await _manager.DisposeAsync(); }
        }
    }
}
