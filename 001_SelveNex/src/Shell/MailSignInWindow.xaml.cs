/*
 * One window serves four purposes. The public constructors either use the account session or wrap
 * an authorization session in a dialog session, and they pass the heading, description and a
 * prefilled user ID to one shared constructor. Present recomputes every control's visibility and
 * enabled state from _working, the session's state and whether this is the account form, and runs
 * again on each Changed event and around each operation. All sign-in paths go through RunAsync,
 * which finishes the dialog once the session reports a profile. Closing cancels the lifetime
 * token, detaches from the session and clears the password.
 */
using System.Windows;
using SelveNex.Accounts;

namespace SelveNex.Shell;

/// <summary>
/// Password sign-in for the account, and for the authorizations that need the account's password
/// again (database capture, AI responses, AI rule assistance). The account form also offers
/// browser sign-in, account creation and sign-out. The dialog result is true once the session
/// holds a profile; callers that need an authorization read it again from its store.
/// </summary>
public partial class MailSignInWindow : Window
{
    readonly IMailAccountSession _session;
    /// <summary>
    /// Only the account form shows the signed-in state, browser actions and sign-out; authorization
    /// forms always show the credential fields.
    /// </summary>
    readonly bool _accountForm;
    readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// _working covers this window's own operations; the session's IsBusy covers work started
    /// elsewhere, and Present treats both as busy.
    /// </summary>
    bool _working;
    bool _closed;

    internal MailSignInWindow(IMailAccountSession session)
        : this(session, accountForm: true, "Sign in to IxberexAI",
            "Sign in with your IxberexAI account to use its AI service and database storage.", null)
    {
    }

    /// <summary>
    /// The email is both shown in the description and prefilled as the user ID, so the Loaded
    /// handler focuses the password.
    /// </summary>
    internal MailSignInWindow(IMailCaptureAuthorizationSession capture, string subject, string email)
        : this(new CaptureAuthorizationDialogSession(capture, subject, email), accountForm: false,
            "Authorize database storage",
            $"Enter the password for {email} to allow SelveNex to save this mailbox's mail to your database archive.", email)
    {
    }

    internal MailSignInWindow(IMailResponderAuthorizationSession responder, string subject, string email)
        : this(new AiPermissionAuthorizationDialogSession(responder, subject, email), accountForm: false,
            "Authorize AI responses",
            $"Enter the password for {email} to allow IxberexAI to prepare replies from the messages you choose.", email)
    {
    }

    internal MailSignInWindow(IMailRulesAuthorizationSession rules, string subject, string email)
        : this(new AiPermissionAuthorizationDialogSession(rules, subject, email), accountForm: false,
            "Authorize AI rule assistance",
            $"Enter the password for {email} to allow IxberexAI to suggest rules from the descriptions you write.", email)
    {
    }

    MailSignInWindow(IMailAccountSession session, bool accountForm, string heading, string description, string? userId)
    {
        _session = session;
        _accountForm = accountForm;
        InitializeComponent();
        Title = heading + " · SelveNex";
        Heading.Text = heading;
        Description.Text = description;
        if (userId is not null) UserId.Text = userId;
        // Changed may come from another thread; the window redraws on its own.
        _session.Changed += SessionChanged;
        Loaded += (_, _) =>
        {
            if (UserId.Text.Length > 0) Password.Focus(); else UserId.Focus();
        };
        // Present runs once here so the window opens in the right state before any Changed event.
        Present();
    }

    /// <summary>
    /// BeginInvoke moves the redraw to the UI thread; a Changed arriving after close is dropped.
    /// </summary>
    void SessionChanged(object? sender, EventArgs args) =>
        Dispatcher.BeginInvoke(new Action(() => { if (!_closed) Present(); }));

    void Present()
    {
        var enabled = _session.IsEnabled;
        var busy = _working || _session.IsBusy;
        var signedIn = _accountForm && _session.Profile is not null;
        CredentialFields.Visibility = signedIn ? Visibility.Collapsed : Visibility.Visible;
        SignedInText.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
        if (_session.Profile is { } profile && signedIn)
            SignedInText.Text = $"Signed in as {profile.DisplayName} ({profile.Email}).";
        BrowserActions.Visibility = _accountForm && !signedIn ? Visibility.Visible : Visibility.Collapsed;
        SignOutButton.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
        SignInButton.Visibility = signedIn ? Visibility.Collapsed : Visibility.Visible;
        CancelButton.Content = signedIn ? "Close" : "Cancel";
        UserId.IsEnabled = Password.IsEnabled = enabled && !busy;
        SignInButton.IsEnabled = BrowserSignInButton.IsEnabled = CreateAccountButton.IsEnabled = enabled && !busy;
        // Sign-out depends only on busy, so it stays available even when sign-in is unavailable.
        SignOutButton.IsEnabled = !busy;
        // The session's notice is shown unless this window already says something about the
        // last attempt.
        if (!enabled)
            StatusText.Text = "Sign-in is not available in this preview.";
        else if (!busy && StatusText.Text.Length == 0 && _session.Notice is { Length: > 0 } notice)
            StatusText.Text = notice;
    }

    async void SignIn_Click(object sender, RoutedEventArgs args)
    {
        // Reads as _working or (a profile on the account form): a signed-in account form ignores a
        // repeated sign-in, while authorization forms proceed.
        if (_working || _session.Profile is not null && _accountForm) return;
        var userId = UserId.Text.Trim();
        // Checked here so an empty field never reaches the session.
        if (userId.Length == 0 || Password.SecurePassword.Length == 0)
        {
            StatusText.Text = "Enter your user ID and password.";
            return;
        }
        // The SecureString is disposed once the awaited sign-in ends.
        using var password = Password.SecurePassword;
        await RunAsync(token => _session.SignInWithPasswordAsync(userId, password, token));
    }

    async void BrowserSignIn_Click(object sender, RoutedEventArgs args) =>
        await RunAsync(token => _session.SignInAsync(createAccount: false, token));

    async void CreateAccount_Click(object sender, RoutedEventArgs args) =>
        await RunAsync(token => _session.SignInAsync(createAccount: true, token));

    async void SignOut_Click(object sender, RoutedEventArgs args)
    {
        if (_working) return;
        _working = true;
        StatusText.Text = "Signing out…";
        Present();
        try
        {
            await _session.SignOutAsync(_lifetime.Token);
            if (!_closed) StatusText.Text = "Signed out.";
        }
        catch (OperationCanceledException) { }
        catch (MailSignInException exception) { if (!_closed) StatusText.Text = exception.Message; }
        catch { if (!_closed) StatusText.Text = "Sign-out could not finish. Please try again."; }
        finally { _working = false; if (!_closed) Present(); }
    }

    /// <summary>
    /// Runs one sign-in; the window closes with a true result once the session has a profile, and
    /// otherwise stays open with the reason.
    /// </summary>
    async Task RunAsync(Func<CancellationToken, Task> signIn)
    {
        if (_working || _closed) return;
        _working = true;
        StatusText.Text = "Signing in…";
        Present();
        try
        {
            await signIn(_lifetime.Token);
            if (_closed) return;
            // A sign-in that returns without error but leaves no profile counts as unfinished, not
            // as success.
            if (_session.Profile is null)
            {
                StatusText.Text = "Sign-in did not finish. Please try again.";
                return;
            }
            Finish();
        }
        catch (OperationCanceledException) { if (!_closed) StatusText.Text = "Sign-in was cancelled."; }
        catch (MailSignInException exception) { if (!_closed) StatusText.Text = exception.Message; }
        catch { if (!_closed) StatusText.Text = "Sign-in could not finish. Check your connection and try again."; }
        finally
        {
            // The password is not kept once the attempt is over.
            if (!_closed) Password.Clear();
            _working = false;
            if (!_closed) Present();
        }
    }

    void Finish()
    {
        try { DialogResult = true; }
        catch (InvalidOperationException)
        {
            // Shown without ShowDialog: there is no result to set.
            Close();
        }
    }

    void Cancel_Click(object sender, RoutedEventArgs args)
    {
        // A pending sign-in is stopped rather than left to finish behind a closed window.
        if (_working || _session.IsBusy) _session.Cancel();
        Close();
    }

    void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs args)
    {
        if (args.Key != System.Windows.Input.Key.Escape) return;
        // Escape is marked handled and treated as Cancel, so it also stops a pending sign-in.
        args.Handled = true;
        Cancel_Click(sender, args);
    }

    void Window_Closed(object? sender, EventArgs args)
    {
        _closed = true;
        _session.Changed -= SessionChanged;
        _lifetime.Cancel();
        // Cleared here because RunAsync's finally skips clearing once the window is closed.
        Password.Clear();
    }

    void Caption_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs args)
    {
        // DragMove requires the left button to be down, hence the check.
        if (args.LeftButton == System.Windows.Input.MouseButtonState.Pressed) DragMove();
    }
}
