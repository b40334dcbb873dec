/*
 * Runs a searchable emoji picker dialog: each change to the search text refills the results from
 * ComposerEmojiCatalog, and Enter, the arrow keys or a click choose an entry, store its text in
 * SelectedEmoji and end the dialog. Tile artwork comes from the shared ComposerEmojiTileImages
 * task once the window has loaded. It is cleared while the system high-contrast setting is on.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SelveNex.Preview;

internal partial class ComposerEmojiPicker
{
    /// <summary>
    /// Holds the map of emoji text to bitmap that tiles bind to; only UpdateArtwork sets or clears
    /// it, and it stays null until the artwork task finishes.
    /// </summary>
    public static readonly DependencyProperty TileImagesProperty = DependencyProperty.Register(
        nameof(TileImages),
        typeof(IReadOnlyDictionary<string, System.Windows.Media.Imaging.BitmapSource>),
        typeof(ComposerEmojiPicker));

    /// <summary>
    /// Follows the system high-contrast flag through the resource reference set in the constructor,
    /// so switching the setting at runtime reruns UpdateArtwork.
    /// </summary>
    private static readonly DependencyProperty HighContrastProperty = DependencyProperty.Register(
        "HighContrast",
        typeof(bool),
        typeof(ComposerEmojiPicker),
        new(
            false,
            static (picker, _) => ((ComposerEmojiPicker)picker).UpdateArtwork()));

    public int Columns => ComposerEmojiCatalog.PickerColumns;

    internal string? SelectedEmoji { get; private set; }

    public IReadOnlyDictionary<string, System.Windows.Media.Imaging.BitmapSource>? TileImages
    {
        get => (IReadOnlyDictionary<string, System.Windows.Media.Imaging.BitmapSource>?)GetValue(TileImagesProperty);
    }

    internal ComposerEmojiPicker()
    {
        InitializeComponent();
        SetResourceReference(HighContrastProperty, SystemParameters.HighContrastKey);
        UpdateResults();
        Loaded += (_, _) =>
        {
            SearchBox.Focus();
            UpdateArtwork();
        };
    }

    private async void UpdateArtwork()
    {
        if (!IsLoaded)
        {
            return;
        }

        if ((bool)GetValue(HighContrastProperty))
        {
            ClearValue(TileImagesProperty);
            return;
        }

        // The window may have closed, or high contrast may have turned on, while this waited, so
        // both conditions are checked again before the map is assigned.
        var artwork = await ComposerEmojiTileImages.Ready;
        if (IsLoaded && !(bool)GetValue(HighContrastProperty))
        {
            SetValue(TileImagesProperty, artwork);
        }
    }

    private void Search_Changed(object sender, TextChangedEventArgs e) => UpdateResults();

    /// <summary>
    /// Returns early while Results or EmptyResults is still null, which happens if this runs before
    /// InitializeComponent has assigned them.
    /// </summary>
    private void UpdateResults()
    {
        if (Results is null || EmptyResults is null)
        {
            return;
        }

        var results = ComposerEmojiCatalog.Search(SearchBox.Text);
        Results.ItemsSource = results;
        EmptyResults.Visibility = results.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        PickerScroll.ScrollToTop();
    }

    private void Search_KeyDown(object sender, KeyEventArgs e)
    {
        if (Results.Items.Count == 0)
        {
            return;
        }

        switch (e.Key)
        {
            // Enter picks the first result without leaving the search box, and Down moves focus to
            // the first tile.
            case Key.Enter:
                e.Handled = true;
                SelectEmoji((ComposerEmojiCatalog.Entry)Results.Items[0]!);
                break;
            case Key.Down:
                FocusEmoji(0);
                e.Handled = true;
                break;
        }
    }

    private void Emoji_KeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not Button { DataContext: ComposerEmojiCatalog.Entry emoji })
        {
            return;
        }

        var index = Results.Items.IndexOf(emoji);
        if (index < 0)
        {
            return;
        }

        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            SelectEmoji(emoji);
            return;
        }

        // Up from the top row, where the index is below Columns, sends focus back to the search
        // box.
        if (e.Key == Key.Up && index < Columns)
        {
            e.Handled = true;
            SearchBox.Focus();
            return;
        }

        var delta = e.Key switch
        {
            Key.Left => -1,
            Key.Right => 1,
            Key.Up => -Columns,
            Key.Down => Columns,
            _ => 0
        };

        if (delta == 0)
        {
            return;
        }

        e.Handled = true;
        // Moves are clamped to the list: with Columns at 8 and 10 results, Down from index 5
        // targets 13 and lands on 9, the last tile.
        FocusEmoji(Math.Clamp(index + delta, 0, Results.Items.Count - 1));
    }

    private void FocusEmoji(int index)
    {
        // The container may not be generated yet, for example right after ItemsSource changed, so
        // a layout pass is forced before looking again.
        if (Results.ItemContainerGenerator.ContainerFromIndex(index) is null)
        {
            Results.UpdateLayout();
        }

        if (Results.ItemContainerGenerator.ContainerFromIndex(index) is not ContentPresenter presenter)
        {
            return;
        }

        // Applying the template first makes the EmojiButton from the item template exist, so that
        // FindName can return it.
        presenter.ApplyTemplate();
        if (Results.ItemTemplate.FindName("EmojiButton", presenter) is not Button button)
        {
            return;
        }

        button.Focus();
        button.BringIntoView();
    }

    private void Emoji_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: ComposerEmojiCatalog.Entry emoji })
        {
            SelectEmoji(emoji);
        }
    }

    private void SelectEmoji(ComposerEmojiCatalog.Entry entry)
    {
        SelectedEmoji = entry.Text;
        // Setting DialogResult ends the modal dialog, and the caller then reads SelectedEmoji.
        DialogResult = true;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
