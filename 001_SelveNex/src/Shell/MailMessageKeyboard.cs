/*
 * Decides whether a key press is the list's delete gesture and whether its source sits inside a
 * message scope. IsMessageContext walks from the origin up through its parents and remembers
 * passing any given scope. It returns false on meeting an editable text box, password box, combo
 * box, menu, or column header anywhere along that path.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace SelveNex.Shell;

/// <summary>Pure keyboard policy for the message list: plain Space only, and never while a descendant still owns text editing, sorting, or an open command surface.</summary>
internal static class MailMessageKeyboard
{
    internal static bool IsDeleteGesture(Key key, ModifierKeys modifiers, bool repeat)
        => key == Key.Space && modifiers == ModifierKeys.None && !repeat;

    internal static bool IsMessageContext(DependencyObject origin, params DependencyObject[] scopes)
    {
        var inScope = false;
        for (var current = origin; current is not null; current = Parent(current))
        {
            if (scopes.Any(scope => ReferenceEquals(scope, current))) inScope = true;
            if (current is PasswordBox or ComboBox or MenuBase or MenuItem or DataGridColumnHeader
                || current is TextBoxBase { IsReadOnly: false })
                return false;
        }
        return inScope;
    }

    /// <summary>
    /// Content elements use their logical parent; visuals try the visual tree, then the logical
    /// one.
    /// </summary>
    private static DependencyObject? Parent(DependencyObject current)
        => current is FrameworkContentElement element ? element.Parent : current is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
            ? System.Windows.Media.VisualTreeHelper.GetParent(current) ?? LogicalTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current);
}
