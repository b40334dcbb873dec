using System.ComponentModel;
using System.Windows;
using SelveNex.Composition;
using SelveNex.Intelligence;

namespace SelveNex.Shell;

/// <summary>
/// A composer in its own window: hosts one ComposerPreviewPage configured with the given factory,
/// shows the subject as its title and reports a sent message through notice before it closes. A
/// reply opened with the services offers an AI reply to its original, inserted above the body.
/// </summary>
internal partial class ComposerWindow : Window
{
    private readonly MailApplicationServices? _services;
    private readonly Action<string>? _notice;
    private MailAiSource? _replySource;
    private bool _opened;
    private bool _closing;
    private bool _shutDown;

    /// <param name="services">The services the AI reply is prepared with; null offers none.</param>
    internal ComposerWindow(IMailComposerSessionFactory factory, MailApplicationServices? services, Action<string>? notice)
    {
        ArgumentNullException.ThrowIfNull(factory);
        InitializeComponent();
        _services = services;
        _notice = notice;
        if (factory.PreparingLabel is { } label)
        {
            Title = label;
        }
        Composer.Configure(factory);
        // The prepared factory of a reply carries its original.
        Composer.FactoryPrepared += prepared =>
        {
            _replySource = prepared.ReplySource;
            AiReplyButton.Visibility = _services is not null && _replySource is not null ? Visibility.Visible : Visibility.Collapsed;
        };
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
    /// The page raises SubjectChanged first when its draft has opened, so that is when the subject
    /// is focused.
    /// </summary>
    private void Composer_SubjectChanged(object? sender, string subject)
    {
        Title = string.IsNullOrWhiteSpace(subject) ? "New message" : subject;
        if (_opened)
        {
            return;
        }
        _opened = true;
        Composer.FocusPrimaryField();
    }

    /// <summary>The review window prepares a reply to the original and hands the chosen text to this draft.</summary>
    private void AiReplyButton_Click(object sender, RoutedEventArgs e)
    {
        if (_services is null || _replySource is not { } source)
        {
            return;
        }
        new MailAiReviewWindow(_services, MailAiOperation.Reply,
            [new MailAiWorkItem("reply", source.Subject, _ => Task.FromResult(source))], Composer.InsertAiReplyAsync) { Owner = this }.Show();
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
