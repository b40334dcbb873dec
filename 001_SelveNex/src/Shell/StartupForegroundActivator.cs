using System.Windows;

namespace SelveNex.Shell;

/// <summary>
/// Brings a window back to the front, for example the main window after setup closes or after a
/// start that Windows left in the background.
/// </summary>
internal static class StartupForegroundActivator
{
    /// <summary>Returns false when the window is closed or Windows kept another window in front.</summary>
    internal static bool TryActivate(Window window)
    {
        try
        {
            if (!window.IsVisible) window.Show();
            if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
            if (window.Activate()) return true;
            // Windows may refuse the foreground to a process that is not in front; briefly
            // raising the window above others brings it forward without keeping it topmost.
            var topmost = window.Topmost;
            window.Topmost = true;
            window.Topmost = topmost;
            return window.Activate();
        }
        catch (InvalidOperationException)
        {
            // A window that is closing or already closed cannot be shown again.
            return false;
        }
    }
}
