/*
 * Shows an about window with the package version and an optional preview notice, closed by its
 * button or by Escape.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Input;

namespace SelveNex.Shell;

// Immutable package identification only; no user data, diagnostics, update state, or network activity.
public partial class MailAboutWindow : Window {
    internal MailAboutWindow(bool isPreview) {
        InitializeComponent();
        var assembly = typeof(MailAboutWindow).Assembly;
        // Drops build metadata after the first '+'; without the attribute it falls back to a
        // three-part assembly version, and if neither exists the label shows only "Version ".
        var version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion.Split('+')[0]
            ?? assembly.GetName().Version?.ToString(3);
        VersionLabel.Text = "Version " + version;
        PreviewNotice.Visibility = isPreview
            ? Visibility.Visible : Visibility.Collapsed;
    }
    private void Close_Click(object sender, RoutedEventArgs args) => Close();
    private void Window_PreviewKeyDown(object sender, KeyEventArgs args) {
        if (args.Key != Key.Escape) return;
        // Marks Escape handled so no other handler acts on the same key press.
        args.Handled = true;
        Close();
    }
}
