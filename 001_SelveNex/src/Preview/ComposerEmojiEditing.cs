using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SelveNex.Preview;

/// <summary>
/// Lets the composer's text editors insert an emoji from <see cref="ComposerEmojiPicker"/>, by
/// Ctrl+Shift+E or the editor's context menu.
/// </summary>
internal static class ComposerEmojiEditing
{
    /// <summary>Shows the picker over the owner; null when it was closed without a choice.</summary>
    internal static string? Pick(Window owner)
    {
        var picker = new ComposerEmojiPicker { Owner = owner };
        return picker.ShowDialog() == true ? picker.SelectedEmoji : null;
    }

    /// <summary>
    /// Wires the editor; canInsert is asked before the picker opens and again before its choice
    /// is written, so a draft that was sent or closed meanwhile is not changed.
    /// </summary>
    internal static void Attach(Control editor, Func<Window, string?> pick, Func<bool> canInsert)
    {
        ArgumentNullException.ThrowIfNull(editor);
        ArgumentNullException.ThrowIfNull(pick);
        ArgumentNullException.ThrowIfNull(canInsert);
        editor.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.E && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift))
            {
                e.Handled = true;
                Insert(editor, pick, canInsert);
            }
        };

        var emoji = new MenuItem { Header = "Emoji…", InputGestureText = "Ctrl+Shift+E" };
        emoji.Click += (_, _) => Insert(editor, pick, canInsert);
        editor.ContextMenu = new ContextMenu
        {
            Items =
            {
                new MenuItem { Command = ApplicationCommands.Cut },
                new MenuItem { Command = ApplicationCommands.Copy },
                new MenuItem { Command = ApplicationCommands.Paste },
                new Separator(),
                emoji,
            },
        };
        editor.ContextMenuOpening += (_, _) => emoji.IsEnabled = Writable(editor) && canInsert();
    }

    private static bool Writable(Control editor)
        => editor.IsEnabled && editor is not System.Windows.Controls.Primitives.TextBoxBase { IsReadOnly: true };

    private static void Insert(Control editor, Func<Window, string?> pick, Func<bool> canInsert)
    {
        if (!Writable(editor) || !canInsert() || Window.GetWindow(editor) is not { } owner)
        {
            return;
        }

        var text = pick(owner);
        if (string.IsNullOrEmpty(text) || !Writable(editor) || !canInsert())
        {
            return;
        }

        editor.Focus();
        switch (editor)
        {
            case TextBox box:
                // Replacing the selection keeps the edit on the box's undo stack.
                box.SelectedText = text;
                box.Select(box.SelectionStart + box.SelectionLength, 0);
                break;
            case RichTextBox rich:
                rich.Selection.Text = text;
                rich.Selection.Select(rich.Selection.End, rich.Selection.End);
                break;
        }
    }
}
