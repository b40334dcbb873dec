/*
 * Reads the mailbox's current search index settings when the window opens and shows them as a mode
 * choice plus an attachment-text check box. A changed pair is saved through the manager. Save
 * stays disabled until the read succeeds, and an unchanged pair closes with a false result. The
 * lifetime token cancels a pending read or save on close.
 */
using System.Windows;
using SelveNex.LocalStore;
using SelveNex.Providers;

namespace SelveNex.Shell;

/// <summary>
/// Edits one mailbox's search index settings (index mode and attachment text). The stored settings
/// are read when the window opens; Save writes them through the manager, which rebuilds the index,
/// and closes with DialogResult true.
/// </summary>
internal partial class MailSearchSettingsWindow : Window
{
    readonly ProviderMailboxManager _manager;
    readonly ProviderMailbox _mailbox;
    readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Null until the read succeeds; Save compares against it and does nothing while it is null.
    /// </summary>
    MailboxSearchIndexSettings? _loaded;
    bool _saving, _closed;

    internal MailSearchSettingsWindow(ProviderMailboxManager manager, ProviderMailbox mailbox)
    {
        _manager = manager;
        _mailbox = mailbox;
        InitializeComponent();
        Heading.Text = "Search index · " + mailbox.DisplayLabel;
        Loaded += async (_, _) => await LoadAsync();
    }

    async Task LoadAsync()
    {
        StatusText.Text = "Reading the current settings…";
        try
        {
            var settings = await _manager.GetSearchIndexSettingsAsync(_mailbox, _lifetime.Token);
            // Kept for Save's unchanged check; any mode other than Unencrypted or Off checks the
            // Private option.
            _loaded = settings;
            (settings.Mode switch
            {
                LocalSearchIndexMode.Unencrypted => UnencryptedMode,
                LocalSearchIndexMode.Off => OffMode,
                _ => PrivateMode
            }).IsChecked = true;
            AttachmentContents.IsChecked = settings.AttachmentContents;
            StatusText.Text = "";
            SaveButton.IsEnabled = true;
        }
        catch (OperationCanceledException) { }
        catch
        {
            // A failure after close shows nothing; otherwise the message is shown, and Save stays
            // disabled.
            if (!_lifetime.IsCancellationRequested)
                StatusText.Text = "The search settings could not be read. Close and try again.";
        }
    }

    /// <summary>
    /// Private is the fallback when neither Off nor Unencrypted is checked.
    /// </summary>
    LocalSearchIndexMode SelectedMode =>
        OffMode.IsChecked == true ? LocalSearchIndexMode.Off
        : UnencryptedMode.IsChecked == true ? LocalSearchIndexMode.Unencrypted
        : LocalSearchIndexMode.Private;

    /// <summary>
    /// Checked-change events can fire while InitializeComponent is still building the controls,
    /// before AttachmentContents exists, hence the null check.
    /// </summary>
    void Mode_Changed(object sender, RoutedEventArgs args)
    {
        // Attachment text is only indexed when there is an index.
        if (AttachmentContents is not null) AttachmentContents.IsEnabled = SelectedMode != LocalSearchIndexMode.Off;
    }

    async void Save_Click(object sender, RoutedEventArgs args)
    {
        if (_saving || _loaded is null) return;
        var mode = SelectedMode;
        // With Off selected the attachment flag is saved as false whatever the box shows, so Off
        // with a checked box equals a loaded Off/false pair.
        var settings = new MailboxSearchIndexSettings(mode, mode != LocalSearchIndexMode.Off && AttachmentContents.IsChecked == true);
        // An unchanged pair closes with a false result and skips the rebuild.
        if (settings == _loaded) { DialogResult = false; return; }
        _saving = true;
        SaveButton.IsEnabled = false;
        StatusText.Text = "Saving and rebuilding the index…";
        try
        {
            await _manager.SetSearchIndexSettingsAsync(_mailbox, settings, _lifetime.Token);
            // Setting DialogResult closes the dialog; it is skipped once the window has already
            // closed.
            if (!_closed) DialogResult = true;
        }
        catch (OperationCanceledException) { }
        catch
        {
            if (!_closed)
            {
                StatusText.Text = "The search settings could not be saved. Saved mail is unchanged; try again.";
                SaveButton.IsEnabled = true;
            }
        }
        finally { _saving = false; }
    }

    void Cancel_Click(object sender, RoutedEventArgs args) => Close();

    void Window_Closed(object? sender, EventArgs args)
    {
        _closed = true;
        _lifetime.Cancel();
    }
}
