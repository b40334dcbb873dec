/*
 * Checks, without ever showing a window, that the mail shell builds and lays out correctly.
 * VerifyAsync first runs the local store check, then the shell check with the reader starting at
 * the bottom. VerifyShellAsync builds services from preview data and in-memory preferences and
 * creates a verification-only MailWindow. It lays the window out at a fixed size, asserts reader
 * placement, windowlessness and DataGrid virtualization settings, then closes it. Finally it
 * confirms that the window count and the scroll controller are back to their released state. Every
 * failed check throws InvalidOperationException.
 */
using SelveNex.Composition;
using SelveNex.LocalStore;
using SelveNex.Preview;
using SelveNex.Workspace;
using SelveNex.Themes;

namespace SelveNex.Shell;

internal static class WindowlessStartupSmoke
{
    internal static async Task VerifyAsync()
    {
        await SelveNex.LocalStore.LocalMailStoreSmoke.VerifyAsync();
        await VerifyShellAsync(startWithBottomReader: true);
    }

    internal static async Task VerifyShellAsync(bool startWithBottomReader = false)
    {
        // Throws unless called on the application's dispatcher thread, which all the window and
        // layout calls below need.
        System.Windows.Application.Current.Dispatcher.VerifyAccess();

        // Captured so the finally block can restore MainWindow and the final check can compare the
        // window count.
        var previousMainWindow = System.Windows.Application.Current.MainWindow;
        var previousWindowCount = System.Windows.Application.Current.Windows.Count;
        var mailbox = new PreviewMailboxDataSource();
        var preferences = new SmokeAppearancePreferences();
        if (startWithBottomReader)
        {
            // The check below requires the stored preference to report Bottom after the window
            // opens, starting from this saved value.
            preferences.TrySave(MailLayoutState.FocusedRight);
        }
        var services = new MailApplicationServices(
            mailbox,
            new PreviewEmailIntelligenceSearch(mailbox.Messages),
            new PreviewComposerSessionFactory(),
            preferences,
            new SmokeThemePreferences());
        // Services are disposed after the window is closed, and also when any check throws.
        await using (services)
        {
            if (services.AccountSession.IsEnabled)
            {
                throw new InvalidOperationException("Background verification cannot enable authentication.");
            }

            var window = new MailWindow(services, verificationOnly: true, null, startWithBottomReader);
            try
            {
                if (window.Content is not System.Windows.FrameworkElement root)
                {
                    throw new InvalidOperationException("The published shell has no layout surface.");
                }

                // With no presentation source the root is measured and arranged directly, at a
                // fixed 1280 by 900 size.
                var measured = new System.Windows.Size(1280, 900);
                root.Measure(measured);
                root.Arrange(new System.Windows.Rect(measured));
                root.UpdateLayout();
                // Yielding at ContextIdle lets queued dispatcher work run; the second UpdateLayout
                // takes in whatever that work changed.
                await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.ContextIdle);
                root.UpdateLayout();

                var page = window.WorkspacePage;
                var grid = page.MessageGrid;
                // The reader must be Bottom in both the page layout and the saved preference, sit
                // in a later Grid row than the list, and have a real height.
                if (page.Layout.ReadingPane != ReadingPanePlacement.Bottom ||
                    preferences.LoadOrDefault().ReadingPane != ReadingPanePlacement.Bottom ||
                    System.Windows.Controls.Grid.GetRow(page.ReadingPane) <=
                        System.Windows.Controls.Grid.GetRow(page.MessageListPane) ||
                    page.ReadingPane.ActualHeight <= 0)
                {
                    throw new InvalidOperationException("The published shell did not open the reader below the message list.");
                }
                // Single throws unless the grid holds exactly one rows presenter.
                var presenter = Descendants<System.Windows.Controls.Primitives.DataGridRowsPresenter>(grid).Single();
                // Fails if the window became visible, got a handle or source, lost or lacks
                // messages, or if the grid is not pixel-scrolled, content-scrolled and
                // virtualizing.
                if (window.IsVisible ||
                    new System.Windows.Interop.WindowInteropHelper(window).Handle != 0 ||
                    System.Windows.PresentationSource.FromVisual(root) is not null ||
                    grid.Items.Count != mailbox.Messages.Count || grid.Items.Count == 0 ||
                    presenter.ViewportHeight <= 0 ||
                    presenter.ScrollOwner is not { CanContentScroll: true } ||
                    System.Windows.Controls.VirtualizingPanel.GetScrollUnit(grid)
                        != System.Windows.Controls.ScrollUnit.Pixel ||
                    !System.Windows.Controls.VirtualizingPanel.GetIsVirtualizing(grid))
                {
                    throw new InvalidOperationException("The published shell failed windowless layout verification.");
                }
            }
            finally
            {
                // Runs even when a check above threw, so no verification window is left open.
                window.CloseUnshownVerificationWindow();
                if (ReferenceEquals(System.Windows.Application.Current.MainWindow, window))
                {
                    System.Windows.Application.Current.MainWindow = previousMainWindow;
                }
            }

            // Checked after closing: the app's window count must be restored and the scroll
            // controller fully detached from Rendering.
            if (System.Windows.Application.Current.Windows.Count != previousWindowCount ||
                window.WorkspacePage.MessageScrollController.IsAttached ||
                window.WorkspacePage.MessageScrollController.IsRenderingSubscribed)
            {
                throw new InvalidOperationException("Background verification did not release its shell.");
            }
        }
    }

    /// <summary>
    /// Lazy depth-first walk of the visual tree that yields each child before that child's own
    /// descendants.
    /// </summary>
    private static IEnumerable<T> Descendants<T>(System.Windows.DependencyObject root)
        where T : System.Windows.DependencyObject
    {
        for (var index = 0; index < System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); index++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(root, index);
            if (child is T match)
            {
                yield return match;
            }
            foreach (var descendant in Descendants<T>(child))
            {
                yield return descendant;
            }
        }
    }

    /// <summary>
    /// In-memory layout store that starts as ClassicBottom; every save succeeds.
    /// </summary>
    private sealed class SmokeAppearancePreferences : IMailAppearancePreferencesStore
    {
        private MailLayoutState _saved = MailLayoutState.ClassicBottom;

        public MailLayoutState LoadOrDefault() => _saved;

        public bool TrySave(MailLayoutState state)
        {
            _saved = state;
            return true;
        }
    }

    /// <summary>
    /// Always reports Light regardless of the fallback, and discards saves.
    /// </summary>
    private sealed class SmokeThemePreferences : IMailThemePreferenceStore
    {
        public MailThemePreference LoadOrDefault(
            MailThemePreference fallback = MailThemePreference.Light)
            => MailThemePreference.Light;

        public bool TrySave(MailThemePreference preference) => true;
    }
}
