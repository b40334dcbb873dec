using System.Windows;

namespace SelveNex.Shell;

/// <summary>
/// The detached search window: its owner places the search panel in SearchHost and takes it back
/// before docking it again.
/// </summary>
public partial class MailSearchWindow : Window
{
    internal MailSearchWindow()
    {
        InitializeComponent();
    }
}
