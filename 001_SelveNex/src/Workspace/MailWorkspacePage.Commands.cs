/*
 * Exposes page state to menus (filter, sort direction, selection, folders) and decides whether a
 * named mailbox command may run. Commands are strings, and a prefix such as "column:", "folder:",
 * "reader:", "pane:", "density:" or "lines:" selects a family, with the rest of the string as the
 * argument. When _real is set, message actions also depend on its server checks, and folder
 * commands are refused.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace SelveNex.Workspace;

public partial class MailWorkspacePage
{
    internal bool UnreadOnly => _unreadOnly;

    /// <summary>
    /// With _real, the direction comes from the server sort, so both properties are false when
    /// sorting by another field. Without it, a single flag decides, and it is inverted for
    /// NewestFirst.
    /// </summary>
    internal bool OldestFirst => _real is null
        ? _reverseOrder
        : _real.Sort is { Field: Providers.MailFolderSortField.Received, Descending: false };

    internal bool NewestFirst => _real is null
        ? !_reverseOrder
        : _real.Sort is { Field: Providers.MailFolderSortField.Received, Descending: true };

    internal MailMessageItem? SelectedMessage =>
        MessageGrid.SelectedItem as MailMessageItem;

    internal System.Collections.Generic.IEnumerable<MailFolderItem> MenuFolders =>
        FolderList.Items.OfType<MailFolderItem>().Where(f => !f.IsSection);

    internal string? SelectedFolderName =>
        (FolderList.SelectedItem as MailFolderItem)?.Name;

    internal bool TrySaveTrayPreference(bool enabled)
    {
        // The preference is applied only after a successful save. A null store returns false.
        var next = _layout with { KeepRunningInTray = enabled };
        if (_preferencesStore?.TrySave(next) != true) return false;
        _layout = next;
        return true;
    }

    internal bool CanExecuteMailboxCommand(string action)
    {
        // No command runs before configuration, after deactivation, or while another action is
        // running.
        if (!_configured || _deactivated || _actionRunning) return false;
        if (action.StartsWith("column:", StringComparison.Ordinal))
        {
            // action[7..] strips the seven-character "column:" prefix. For example, "column:reset"
            // checks "reset".
            return CanChooseMessageColumn(action[7..]);
        }
        // With _real set, message actions are refused while the selected message is busy.
        if (_real is not null && SelectedMessage is { } busyMessage && IsMessageBusy(busyMessage) &&
            action is "read" or "flag" or "archive" or "delete" or "restore")
        {
            return false;
        }
        if (_real is not null && action == "flag")
        {
            return SelectedMessage is { } flaggedMessage &&
                _real.CanFlagMessage(flaggedMessage);
        }
        if (_real is not null && action == "delete")
        {
            return SelectedMessage is { } deletedMessage &&
                _real.CanDeleteMessage(deletedMessage);
        }
        // Read, archive and restore with _real need a selection and _real.CanChangeServer. Flag
        // and delete returned earlier.
        if (_real is not null && action is "read" or "flag" or "archive" or "delete" or "restore")
        {
            return SelectedMessage is not null && _real.CanChangeServer;
        }
        // With _real, "folder:" commands are always false. Without it, they need a menu folder
        // whose Name equals the text after the prefix.
        return _real is not null && action.StartsWith("folder:", StringComparison.Ordinal)
            ? false
            : action switch
        {
            "all-mailboxes" => _real is not null,
            "layout:reset" => true,
            "autofit-columns" or "external-images-automatic" or "get-mail-at-startup" => true,
            "external-images-preload" => _real is not null && _layout.LoadExternalImagesAutomatically,
            "pagination" => _real is not null and { IsLoading: false },
            "show-folders" => _real is not null,
            "list" or "refresh" => true,
            "sort:newest" or "sort:oldest" => true,
            "filter:all" or "filter:unread" => true,
            "read" or "flag" => SelectedMessage is not null,
            "archive" or "delete" => SelectedMessage is not null && _mailboxActions is not null,
            "restore" => _mailboxActions is not null &&
                SelectedMessage?.StoredFolder is SelveNex.LocalStore.LocalMailFolder.Archive or SelveNex.LocalStore.LocalMailFolder.Deleted,
            _ when action.StartsWith("folder:", StringComparison.Ordinal) =>
                MenuFolders.Any(f => f.Name == action[7..]),
            _ when ValidOption(action, "reader:", ReadingPaneSelector) ||
                ValidOption(action, "pane:", FolderPaneSelector) ||
                ValidOption(action, "density:", DensitySelector) ||
                ValidOption(action, "lines:", SeparatorSelector) => true,
            _ => false,
        };
    }

    private static bool ValidOption(
        string action,
        string prefix,
        ComboBox selector)
    {
        // The text after the prefix must equal the Tag of one of the selector's ComboBoxItems. For
        // example, "density:x" is valid only if DensitySelector has an item tagged "x".
        return action.StartsWith(prefix, StringComparison.Ordinal) &&
            selector.Items.OfType<ComboBoxItem>().Any(item =>
                (string?)item.Tag == action[prefix.Length..]);
    }
}
