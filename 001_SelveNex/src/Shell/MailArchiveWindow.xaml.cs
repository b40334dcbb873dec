/*
 * Manages the portable mail archive service: creating, opening, unlocking with the signed-in
 * account or a recovery key, and revealing the recovery key. It listens to Changed on both the
 * archive service and the account session, and works out every button's state again from their
 * current state in UpdatePresentation, queued on the dispatcher. Each long archive action runs
 * through RunAsync, which allows one at a time through _operation, supplies a cancellation token
 * and turns cancellation or failure into a notice. Sign-in is not done here; SignInRequested is
 * raised for the owner to handle. Closing cancels any running action, clears secret fields and
 * unsubscribes.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using SelveNex.Accounts;
using SelveNex.Archives;

namespace SelveNex.Shell;

public partial class MailArchiveWindow : Window
{
    private readonly PortableArchiveService _archives;
    private readonly IMailAccountSession _account;
    /// <summary>
    /// Takes true when choosing a folder for a new archive and false when opening one; null means
    /// the user chose nothing. It can be injected and defaults to PickFolder.
    /// </summary>
    private readonly Func<bool, string?> _pickFolder;
    /// <summary>
    /// Non-null only while RunAsync is running an action. While set, buttons count as busy, the
    /// cancel button shows and further actions are refused.
    /// </summary>
    private CancellationTokenSource? _operation;
    private bool _closed;

    /// <summary>
    /// Raised instead of showing a sign-in window here, both from the sign-in button and when
    /// Create is clicked while signed out.
    /// </summary>
    internal event EventHandler? SignInRequested;

    internal MailArchiveWindow(
        PortableArchiveService archives,
        IMailAccountSession account,
        Func<bool, string?>? pickFolder = null)
    {
        _archives = archives;
        _account = account;
        _pickFolder = pickFolder ?? PickFolder;
        InitializeComponent();
        // Removed in Window_Closed; without that, the services would keep calling into a closed
        // window.
        _archives.Changed += Services_Changed;
        _account.Changed += Services_Changed;
        // Called before Loaded so the controls show the current state at once, before
        // initialization runs.
        UpdatePresentation();
    }

    private string? PickFolder(bool create)
    {
        var dialog = new OpenFolderDialog
        {
            Title = create ? "Choose an empty folder for your new mail archive" : "Open your portable mail archive folder",
            Multiselect = false
        };
        // ShowDialog returns a nullable bool, and only true counts as a chosen folder.
        return dialog.ShowDialog(this) == true ? dialog.FolderName : null;
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // RunAsync catches every exception, so this async void handler cannot throw into the
        // dispatcher.
        await RunAsync(token => _archives.InitializeAsync(token));
    }

    private void Services_Changed(object? sender, EventArgs e)
    {
        if (!_closed)
        {
            // Changed may be raised off the UI thread, so the refresh is queued on the dispatcher.
            // _closed is checked again when it runs, because the window may close between queueing
            // and running.
            _ = Dispatcher.BeginInvoke(DispatcherPriority.DataBind, new Action(() => { if (!_closed) { UpdatePresentation(); } }));
        }
    }

    private void UpdatePresentation()
    {
        var state = _archives.State;
        // Busy if either this window's own action or the service itself reports work in progress.
        var busy = _operation is not null || state.IsBusy;
        ArchiveStateText.Text = state.Status;
        ArchiveLocationText.Text = state.Root ?? "No archive folder selected";
        var profile = _account.Profile;
        // Three cases: signed out; signed in while the archive's owner subject differs from the
        // profile's, for example an archive from account B opened while signed in as A, which
        // points to the owner account or a recovery key; or any other signed-in state.
        ArchiveAccountText.Text = profile is null
            ? "Sign in to create an account-recoverable archive or unlock one copied from another PC."
            : state.OwnerSubject is not null && state.OwnerSubject != profile.Subject
                ? $"Signed in as {profile.DisplayName}. This archive is registered to another account. Use its owner account or a recovery key to unlock it."
                : $"Signed in as {profile.DisplayName}. Only archives registered to this account can use account recovery.";
        // Creating needs a signed-in, idle account and no open archive; once an archive is ready,
        // the tooltip asks for a restart instead.
        CreateArchiveButton.IsEnabled = !busy && !state.IsReady && profile is not null && !_account.IsBusy;
        OpenArchiveButton.IsEnabled = !busy;
        CreateArchiveButton.ToolTip = state.IsReady ? "Close and restart SelveNex before selecting another archive." : profile is null ? "Sign in with IxberexAI before creating an account-recoverable archive." : "Create in a new or empty local folder.";
        OpenArchiveButton.ToolTip = state.IsReady ? "Select an archive for the next launch. Your current archive remains open until you close SelveNex." : "Open the complete copied archive folder. No provider password is needed to read retained mail.";
        ArchiveSignInButton.Content = profile is null ? "Sign in with IxberexAI…" : "Sign in again…";
        ArchiveSignInButton.IsEnabled = !busy && _account.IsEnabled && !_account.IsBusy;
        // Unlocking by account needs a signed-in profile. Unlocking by recovery key does not, and
        // its panel only appears when the archive can be unlocked and is not yet open.
        UnlockArchiveButton.IsEnabled = !busy && state.CanUnlock && !state.IsReady && profile is not null && !_account.IsBusy;
        ExportRecoveryButton.IsEnabled = !busy && state.IsReady;
        RecoveryUnlockPanel.Visibility = state.CanUnlock && !state.IsReady ? Visibility.Visible : Visibility.Collapsed;
        RecoveryUnlockButton.IsEnabled = !busy && state.CanUnlock && !state.IsReady;
        RecoveryInput.IsEnabled = !busy;
        CancelArchiveButton.Visibility = _operation is not null ? Visibility.Visible : Visibility.Collapsed;
    }

    private async Task RunAsync(Func<CancellationToken, Task> action)
    {
        // Returns quietly if an action is already running or the window has closed, so overlapping
        // clicks do nothing.
        if (_operation is not null || _closed) { return; }
        HideRecovery();
        // The finally block clears _operation before this using declaration disposes the source at
        // method exit, so later Cancel or Escape presses only see null.
        using var operation = new CancellationTokenSource();
        try
        {
            _operation = operation;
            ArchiveNotice.Text = "Working… Your existing archive files will not be replaced.";
            UpdatePresentation();
            await action(operation.Token);
            // On success, the notice shows whatever status the service now reports.
            if (!_closed) { ArchiveNotice.Text = _archives.State.Status; }
        }
        catch (OperationCanceledException)
        {
            if (!_closed) { ArchiveNotice.Text = "Operation cancelled. Existing archive files are preserved."; }
        }
        catch (PortableArchiveException exception)
        {
            if (!_closed) { ArchiveNotice.Text = exception.Message; }
        }
        catch
        {
            if (!_closed) { ArchiveNotice.Text = "This archive operation could not finish. Existing files are preserved. Please retry."; }
        }
        finally
        {
            _operation = null;
            if (!_closed) { UpdatePresentation(); }
        }
    }

    private async void Create_Click(object sender, RoutedEventArgs e)
    {
        // Checks the button's own enablement rules again; if signed out, it asks the owner to sign
        // in instead of opening the picker.
        if (_archives.State.IsReady || _operation is not null) { return; }
        if (_account.Profile is null)
        {
            SignInRequested?.Invoke(this, EventArgs.Empty);
            return;
        }
        HideRecovery();
        RecoveryInput.Clear();
        var folder = _pickFolder(true);
        if (folder is not null) { await RunAsync(token => _archives.CreateAsync(folder, token)); }
    }

    private async void Open_Click(object sender, RoutedEventArgs e)
    {
        if (_operation is not null) { return; }
        HideRecovery();
        RecoveryInput.Clear();
        var folder = _pickFolder(false);
        if (folder is not null)
        {
            // With an archive already open, the chosen folder is only recorded for the next launch
            // and the current archive stays open.
            await RunAsync(token => _archives.State.IsReady
                ? _archives.SelectForNextLaunchAsync(folder, token)
                : _archives.OpenAsync(folder, token));
        }
    }

    private void SignIn_Click(object sender, RoutedEventArgs e)
    {
        SignInRequested?.Invoke(this, EventArgs.Empty);
    }

    private async void Unlock_Click(object sender, RoutedEventArgs e)
    {
        await RunAsync(token => _archives.UnlockAsync(token));
    }

    private async void RecoveryUnlock_Click(object sender, RoutedEventArgs e)
    {
        // The recovery code is copied and the box cleared before awaiting, so the secret does not
        // stay in the control during the unlock.
        var code = RecoveryInput.Password;
        RecoveryInput.Clear();
        await RunAsync(token => _archives.UnlockWithRecoveryKeyAsync(code, token));
    }

    /// <summary>
    /// Runs synchronously outside RunAsync, but is refused while an action runs or before an
    /// archive is ready.
    /// </summary>
    private void ExportRecovery_Click(object sender, RoutedEventArgs e)
    {
        if (_operation is not null || !_archives.State.IsReady) { return; }
        try
        {
            RecoveryExportText.Text = _archives.ExportRecoveryKey();
            RecoveryExportPanel.Visibility = Visibility.Visible;
            ArchiveNotice.Text = "Recovery key revealed at your request. Copy it to a safe place separate from the archive, then hide it.";
            RecoveryExportText.Focus();
            RecoveryExportText.SelectAll();
        }
        catch (PortableArchiveException exception)
        {
            ArchiveNotice.Text = exception.Message;
        }
        catch
        {
            ArchiveNotice.Text = "The recovery key could not be shown. Existing mail is unchanged.";
        }
    }

    private void HideRecovery()
    {
        // Clearing the text, not just collapsing the panel, keeps the revealed key out of the
        // hidden control.
        RecoveryExportText.Clear();
        RecoveryExportPanel.Visibility = Visibility.Collapsed;
    }
    private void HideRecovery_Click(object sender, RoutedEventArgs e) { HideRecovery(); ArchiveNotice.Text = "Recovery key hidden."; }
    private void Cancel_Click(object sender, RoutedEventArgs e) => _operation?.Cancel();
    private void Caption_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) { if (e.LeftButton == MouseButtonState.Pressed) { DragMove(); } }
    private void Close_Click(object sender, RoutedEventArgs e) => Close();
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Escape first cancels a running action; only when nothing is running does it close the
        // window.
        if (e.Key != Key.Escape) { return; }
        e.Handled = true;
        if (_operation is not null) { _operation.Cancel(); }
        else { Close(); }
    }

    private void Window_Closed(object sender, EventArgs e)
    {
        // Set first so queued refreshes and handlers resuming from an await stop, then the running
        // action is cancelled and secret fields are wiped before unsubscribing.
        _closed = true;
        _operation?.Cancel();
        HideRecovery();
        RecoveryInput.Clear();
        _archives.Changed -= Services_Changed;
        _account.Changed -= Services_Changed;
    }
}
