namespace SelveNex.Shell;

internal interface IMailStartupRegistration
{
	bool IsEnabled { get; }

	/// <summary>
	/// Returns false when the start-with-Windows setting could not be changed, so IsEnabled is left
	/// as before.
	/// </summary>
	bool TrySetEnabled(bool enabled);
}

enum MailTrayCommand
{
	Open,
	Exit
}

/// <summary>
/// The notification-area icon shown while the program keeps running in the tray. Double-clicking
/// it or choosing Open raises Open; Exit raises Exit. Events arrive on the thread that created it.
/// </summary>
internal sealed class MailSystemTray : IDisposable
{
    readonly System.Windows.Forms.NotifyIcon _icon;
    readonly System.Drawing.Icon? _ownedIcon;
    bool _disposed;

    internal MailSystemTray(string text = "SelveNex")
    {
        // The program's own icon; Windows' generic application icon when it has none.
        try { _ownedIcon = Environment.ProcessPath is { } path ? System.Drawing.Icon.ExtractAssociatedIcon(path) : null; }
        catch (Exception exception) when (exception is ArgumentException or IOException) { _ownedIcon = null; }
        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add("Open SelveNex", null, (_, _) => Raise(MailTrayCommand.Open));
        menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        menu.Items.Add("Exit", null, (_, _) => Raise(MailTrayCommand.Exit));
        _icon = new System.Windows.Forms.NotifyIcon
        {
            Icon = _ownedIcon ?? System.Drawing.SystemIcons.Application,
            // The notification area truncates longer tips.
            Text = text.Length > 63 ? text[..63] : text,
            ContextMenuStrip = menu,
        };
        _icon.MouseDoubleClick += (_, args) =>
        {
            if (args.Button == System.Windows.Forms.MouseButtons.Left) Raise(MailTrayCommand.Open);
        };
    }

    internal event EventHandler<MailTrayCommand>? CommandRequested;

    /// <summary>Whether the icon is in the notification area.</summary>
    internal bool Visible
    {
        get => !_disposed && _icon.Visible;
        set { if (!_disposed) _icon.Visible = value; }
    }

    void Raise(MailTrayCommand command)
    {
        if (!_disposed) CommandRequested?.Invoke(this, command);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Hidden first, so no stale icon stays in the notification area until the mouse passes.
        _icon.Visible = false;
        _icon.ContextMenuStrip?.Dispose();
        _icon.Dispose();
        _ownedIcon?.Dispose();
    }
}
