using System.ComponentModel;
using System.Windows;
using SelveNex.Composition;

namespace SelveNex.Shell;

/// <summary>
/// A composer in its own window: hosts one ComposerPreviewPage configured with the given factory,
/// shows the subject as its title and reports a sent message through notice before it closes.
/// </summary>
internal partial class ComposerWindow : Window
{
    private readonly Action<string>? _notice;
    private string? _reply;
    private bool _opened;
    private bool _closing;
    private bool _shutDown;

    /// <param name="reply">Text inserted above the body once the draft has opened (an AI reply); null for none.</param>
    internal ComposerWindow(IMailComposerSessionFactory factory, string? reply, Action<string>? notice)
    {
        ArgumentNullException.ThrowIfNull(factory);
        InitializeComponent();
        _reply = reply;
        _notice = notice;
        if (factory.PreparingLabel is { } label)
        {
            Title = label;
        }
        Composer.Configure(factory);
        Composer.SubjectChanged += Composer_SubjectChanged;
        Composer.MessageSent += Composer_MessageSent;
        Composer.ReferenceNotesPresentationChanged += (_, _) => UpdateNotesButton();
        UpdateNotesButton();
        Loaded += (_, _) =>
        {
            if (Owner is { } owner) ComposerWindowPlacement.TryApplyCentered(this, owner);
        };
    }

    /// <summary>
    /// The page raises SubjectChanged first when its draft has opened, so that is when the reply is
    /// inserted and the subject focused.
    /// </summary>
    private async void Composer_SubjectChanged(object? sender, string subject)
    {
        Title = string.IsNullOrWhiteSpace(subject) ? "New message" : subject;
        if (_opened)
        {
            return;
        }
        _opened = true;
        if (_reply is { } reply)
        {
            _reply = null;
            try
            {
                await Composer.InsertAiReplyAsync(reply);
            }
            catch (InvalidOperationException)
            {
                _notice?.Invoke("The reply could not be added to the draft.");
            }
        }
        Composer.FocusPrimaryField();
    }

    /// <summary>The notes button opens the draft's private notes while the draft can take them.</summary>
    private void UpdateNotesButton()
    {
        NotesButton.IsEnabled = Composer.ReferenceNotesAvailable || Composer.ReferenceNotesVisible;
        NotesButton.IsChecked = Composer.ReferenceNotesVisible;
    }

    private async void NotesButton_Click(object sender, RoutedEventArgs e)
    {
        await Composer.ToggleReferenceNotesAsync();
        UpdateNotesButton();
    }

    private void Composer_MessageSent(object? sender, string message)
    {
        _notice?.Invoke(message);
        Close();
    }

    /// <summary>
    /// Closing waits for the draft and its notes to be saved; when that fails the user chooses
    /// between keeping the window open and closing anyway. The page is shut down before the window
    /// really closes.
    /// </summary>
    protected override async void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        if (_shutDown || e.Cancel)
        {
            return;
        }
        e.Cancel = true;
        if (_closing)
        {
            return;
        }
        _closing = true;
        try
        {
            bool draftSaved = true;
            bool notesSaved = true;
            try
            {
                if (Composer.NeedsSaveBeforeClose)
                {
                    draftSaved = await Composer.SaveDraftBeforeCloseAsync();
                    notesSaved = draftSaved && await Composer.SaveReferenceNotesAsync();
                }
            }
            catch (Exception)
            {
                draftSaved = false;
            }
            if (draftSaved && !notesSaved)
            {
                Composer.ShowReferenceNotesSaveFailure();
            }
            if ((!draftSaved || !notesSaved) && MessageBox.Show(this,
                    draftSaved
                        ? "The private notes could not be saved. Close the draft anyway and lose the latest notes?"
                        : "The draft could not be saved. Close it anyway and lose the latest changes?",
                    "Close draft", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }
            await Composer.ShutdownAsync();
            _shutDown = true;
            Close();
        }
        finally
        {
            _closing = false;
        }
    }
}

/// <summary>Places a child window (composer, message) over the middle of its owner.</summary>
internal static class ComposerWindowPlacement
{
    /// <summary>
    /// Centres the window on the owner's bounds, kept inside the virtual screen; false, and nothing
    /// moved, when either window has no usable size or the owner is minimized.
    /// </summary>
    internal static bool TryApplyCentered(Window window, Window owner)
    {
        ArgumentNullException.ThrowIfNull(window);
        ArgumentNullException.ThrowIfNull(owner);
        var width = window.ActualWidth > 0 ? window.ActualWidth : window.Width;
        var height = window.ActualHeight > 0 ? window.ActualHeight : window.Height;
        var bounds = owner.WindowState == WindowState.Normal
            ? new Rect(owner.Left, owner.Top, owner.ActualWidth, owner.ActualHeight)
            : owner.RestoreBounds;
        if (owner.WindowState == WindowState.Minimized || bounds.IsEmpty
            || !double.IsFinite(width) || !double.IsFinite(height) || width <= 0 || height <= 0
            || !double.IsFinite(bounds.Left) || !double.IsFinite(bounds.Top))
        {
            return false;
        }
        var left = bounds.Left + ((bounds.Width - width) / 2);
        var top = bounds.Top + ((bounds.Height - height) / 2);
        var right = SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth;
        var bottom = SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight;
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        window.Left = Math.Max(SystemParameters.VirtualScreenLeft, Math.Min(left, right - width));
        window.Top = Math.Max(SystemParameters.VirtualScreenTop, Math.Min(top, bottom - height));
        return true;
    }
}
