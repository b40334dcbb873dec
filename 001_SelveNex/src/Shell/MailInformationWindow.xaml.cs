/*
 * Shows a titled message whose details can be replaced through SetDetails while it is open,
 * closing on Escape or its close button.
 */
using System.Windows;

namespace SelveNex.Shell;

/// <summary>An owned window for commands that are waiting or have a result.</summary>
public partial class MailInformationWindow : Window
{
    internal MailInformationWindow(string title, string details)
    {
        InitializeComponent();
        Title = title + " · SelveNex";
        Heading.Text = title;
        Details.Text = details;
    }

    void Close_Click(object sender, RoutedEventArgs args) => Close();

    internal void SetDetails(string details) => Details.Text = details;

    /// <summary>
    /// Escape is marked handled before closing, so it goes no further along the route.
    /// </summary>
    void Information_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs args)
    {
        if (args.Key != System.Windows.Input.Key.Escape)
        {
            return;
        }

        args.Handled = true;
        Close();
    }

    /// <summary>
    /// Dragging the caption with the left button moves the window.
    /// </summary>
    void Caption_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs args)
    {
        if (args.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
        {
            DragMove();
        }
    }
}
