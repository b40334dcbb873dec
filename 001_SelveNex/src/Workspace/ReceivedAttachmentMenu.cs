/*
 * Opens a context menu under the given button with one entry per attachment of the shown message.
 * Choosing an entry asks for a destination file. The attachment's bytes are then read from the
 * store at the content revision held in the attachments object, and written to that file. The
 * result goes to the status callback; cancellation reports nothing.
 */
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Win32;
using SelveNex.Providers;

namespace SelveNex.Workspace;

/// <summary>
/// The menu of a shown message's attachments: each one can be saved to a file the user picks.
/// The bytes come from the exact saved revision the reader showed.
/// </summary>
internal static class ReceivedAttachmentMenu
{
    internal static void Show(Button button, ReceivedAttachments files, CancellationToken token, Action<string> status)
    {
        var menu = new ContextMenu { PlacementTarget = button, Placement = PlacementMode.Bottom };
        // An empty attachment list still opens a menu, with a single disabled entry.
        if (files.Attachments.Length == 0)
            menu.Items.Add(new MenuItem { Header = "No attachments", IsEnabled = false });
        foreach (var attachment in files.Attachments)
        {
            // The size is shown in whole KB with a floor of 1, so 500 bytes shows as "1 KB" and
            // 3,500 bytes as "3 KB". An attachment without a length shows no size.
            var size = attachment.Length is { } length ? $" ({Math.Max(1, length / 1024):N0} KB)" : "";
            // WPF menu headers treat a single underscore as an access-key marker, so each
            // underscore is doubled to show literally.
            var item = new MenuItem { Header = "Save " + attachment.FileName.Replace("_", "__", StringComparison.Ordinal) + size + "…" };
            item.Click += async (_, _) =>
            {
                // Path.GetFileName drops any directory part of the stored name before it is
                // offered as the default.
                var dialog = new SaveFileDialog { FileName = Path.GetFileName(attachment.FileName), OverwritePrompt = true };
                // The dialog is owned by the button's window; any answer but true ends the click
                // without reading the store.
                if (dialog.ShowDialog(System.Windows.Window.GetWindow(button)) != true) return;
                try
                {
                    var bytes = await files.Store.ReadAttachmentAsync(files.AccountId, files.MessageId, attachment.Key,
                        files.ContentRevision, token);
                    await File.WriteAllBytesAsync(dialog.FileName, bytes, token);
                    status(attachment.FileName + " saved.");
                }
                catch (OperationCanceledException) { }
                catch (Exception) { status(attachment.FileName + " could not be saved. The retained original is unchanged."); }
            };
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }
}
