/*
 * Turns mailbox command strings into layout, preference, sort, filter and message-state changes,
 * and builds the context menu for rows of the message grid. Message changes go to the provider
 * through ExecuteRealActionAsync when `_real` is set; otherwise they go to local mutations when
 * `_mailboxActions` exists, or else to the read and flag toggle handlers. Opening a menu takes a
 * MessageContext snapshot of the row, source, mailbox, folder and session. The compose, change and
 * move handlers check that snapshot against the page again before acting, so a stale menu does
 * nothing. A right-button press stores its row in `_messageContextPress`, and the release opens
 * the menu only on that same row.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using SelveNex.Composition;
using SelveNex.Providers;
using SelveNex.Shell;

namespace SelveNex.Workspace;

public partial class MailWorkspacePage
{
    internal event Action<MailMessageItem, SelveNex.Responders.ResponderMode>? RespondersRequested;

    /// <summary>
    /// Branches are tested in order and the first match returns. Prefixed actions use the text
    /// after the prefix. An action that matches none of them reaches the selected-message handling
    /// at the end.
    /// </summary>
    internal async Task ExecuteMailboxCommandAsync(string action)
    {
        if (!CanExecuteMailboxCommand(action))
        {
            return;
        }

        if (action == "all-mailboxes")
        {
            await SetAllMailboxFoldersAsync(!_layout.ShowAllMailboxes);
            return;
        }

        if (action.StartsWith("column:", StringComparison.Ordinal))
        {
            // "column:" is seven characters, so "column:subject" gives "subject".
            var column = action[7..];
            if (column == "reset")
            {
                // A null MessageColumns stands for the default columns. `_layout` is replaced only
                // after the save succeeds, so a failed save keeps the current columns on screen.
                var reset = _layout with { MessageColumns = null };
                if (_preferencesStore?.TrySave(reset) != true)
                {
                    SetStatus("Default columns could not be saved.");
                    return;
                }
                _layout = reset;
                ApplyMessageColumnChoices();
            }
            else
            {
                SetMessageColumnVisible(column, !IsMessageColumnVisible(column));
            }
            return;
        }

        // With a provider source, these five actions go to the provider. "restore" opens the move
        // menu on the grid instead of running a fixed action.
        if (_real is not null && action is "read" or "flag" or "archive" or "delete" or "restore")
        {
            if (action == "restore")
            {
                await ShowRealMoveMenuAsync(MessageGrid);
            }
            else
            {
                // Read and flag invert the selected message's current state: an unread message
                // gets MarkRead, and a flagged one gets Unflag.
                var providerAction = action switch
                {
                    "read" => SelectedMessage.IsUnread ? SelveNex.Providers.MailMessageAction.MarkRead : SelveNex.Providers.MailMessageAction.MarkUnread,
                    "flag" => SelectedMessage.IsFlagged ? SelveNex.Providers.MailMessageAction.Unflag : SelveNex.Providers.MailMessageAction.Flag,
                    "archive" => SelveNex.Providers.MailMessageAction.Archive,
                    _ => SelveNex.Providers.MailMessageAction.Delete,
                };
                await ExecuteRealActionAsync(providerAction, null, null, null);
            }
            return;
        }

        if (action == "get-mail-at-startup")
        {
            // The toggled value is saved first and applied only if the save succeeds, so a failed
            // save leaves the startup setting unchanged.
            var updated = _layout with { GetMailAtStartup = !_layout.GetMailAtStartup };
            if (_preferencesStore?.TrySave(updated) != true)
            {
                SetStatus("The startup preference could not be saved. Check local profile access and try again.");
                return;
            }
            _layout = updated;
            SetStatus(_layout.GetMailAtStartup
                ? "Get Mail will start automatically on the next launch, with progress kept in the background."
                : "Automatic Get Mail is off for the next launch. You can still choose Get Mail manually.");
            return;
        }
        if (action == "external-images-automatic")
        {
            // Unlike the startup toggle, this change applies for the session even when saving
            // fails. Every toggle also switches preloading off.
            _layout = _layout with { LoadExternalImagesAutomatically = !_layout.LoadExternalImagesAutomatically, PreloadExternalImages = false };
            if (_preferencesStore?.TrySave(_layout) != true)
            {
                SetStatus("The image preference changed for this session but could not be saved.");
            }
            RefreshImagePreload();
            ApplyAutomaticImagePreference();
            return;
        }
        if (action == "external-images-preload")
        {
            // If the save fails, turning preload on is abandoned. Turning it off still takes
            // effect for this session, with a warning.
            var updated = _layout with { PreloadExternalImages = !_layout.PreloadExternalImages };
            if (_preferencesStore?.TrySave(updated) != true)
            {
                if (updated.PreloadExternalImages)
                {
                    SetStatus("The image preload preference could not be saved.");
                    return;
                }
                SetStatus("External image preloading stopped for this session. The preference could not be saved.");
            }
            _layout = updated;
            RefreshImagePreload();
            return;
        }
        if (action == "autofit-columns")
        {
            // This toggle is applied in memory before SaveAppearancePreferences runs. Turning it
            // off cancels any column fit in progress and keeps the current widths as manual
            // widths.
            _layout = _layout with { AutoFitColumns = !_layout.AutoFitColumns };
            if (_layout.AutoFitColumns)
            {
                await FitColumnsAsync(false);
            }
            else
            {
                _columnFitCancellation?.Cancel();
                SaveManualColumnWidths();
            }
            SaveAppearancePreferences();
            return;
        }
        if (action == "pagination" && _real is not null)
        {
            // The layout copies the provider's resulting PaginationEnabled rather than the
            // requested value, so the two stay in agreement.
            await _real.SetPaginationAsync(!_real.PaginationEnabled, _lifetime.Token);
            _layout = _layout with { PaginateMessages = _real.PaginationEnabled };
            SaveAppearancePreferences();
            return;
        }
        if (action == "show-folders")
        {
            SelectByTag(FolderPaneSelector, FolderPaneMode.Expanded); RealFolders.Focus(); return;
        }
        if (action == "refresh")
        {
            await RefreshMailboxAsync();
            return;
        }
        if (action == "list")
        {
            FocusMessageList();
            return;
        }
        if (action.StartsWith("folder:", StringComparison.Ordinal))
        {
            // The text after "folder:" must match the Name of an entry in MenuFolders.
            FolderList.SelectedItem = MenuFolders.First(f => f.Name == action[7..]);
            return;
        }
        if (action is "filter:all" or "filter:unread")
        {
            await SetUnreadFilterAsync(action == "filter:unread");
            return;
        }
        if (action is "sort:newest" or "sort:oldest")
        {
            // With a provider, "sort:newest" sorts by received date with the second argument true.
            // The request is skipped while the provider is loading.
            if (_real is not null)
            {
                if (!_real.IsLoading)
                {
                    await _real.SortAsync(new(SelveNex.Providers.MailFolderSortField.Received, action == "sort:newest"), _lifetime.Token);
                }
            }
            else
            {
                // Without a provider, the sort button handler flips the order only when the
                // current order differs from the one asked for. For example, "sort:oldest" while
                // `_reverseOrder` is already true does nothing.
                var wantedReverse = action == "sort:oldest";
                if (_reverseOrder != wantedReverse)
                {
                    SortButton_Click(this, new RoutedEventArgs());
                }
            }
            return;
        }
        // Each prefix maps to a selector, and the rest of the action is the tag to select. For
        // example, "density:compact" selects the tag "compact" in DensitySelector.
        foreach (var (prefix, selector) in new[]
        {
            ("reader:", ReadingPaneSelector), ("pane:", FolderPaneSelector), ("density:", DensitySelector), ("lines:", SeparatorSelector),
        })
        {
            if (action.StartsWith(prefix, StringComparison.Ordinal))
            {
                SelectByTag(selector, action[prefix.Length..]);
                return;
            }
        }

        if (action == "layout:reset")
        {
            // The provider's pagination and all-mailboxes mode are switched off first, so the
            // PaginateMessages value read below reflects that change.
            if (_real is not null)
            {
                await _real.SetPaginationAsync(false, _lifetime.Token);
                await _real.SetShowAllMailboxesAsync(false, _lifetime.Token);
            }
            // `_restoringPreferences` stays true while the selectors are set, and the finally
            // block clears it even if applying throws. The save happens once afterwards.
            _restoringPreferences = true;
            try
            {
                // Reset restores only appearance. The image, startup, wheel and tray settings
                // carry over from the current layout.
                _layout = MailLayoutState.ClassicBottom with
                {
                    PaginateMessages = _real?.PaginationEnabled ?? false,
                    LoadExternalImagesAutomatically = _layout.LoadExternalImagesAutomatically,
                    PreloadExternalImages = _layout.PreloadExternalImages,
                    GetMailAtStartup = _layout.GetMailAtStartup,
                    WheelPixelsPerNotch = _layout.WheelPixelsPerNotch,
                    KeepRunningInTray = _layout.KeepRunningInTray,
                };
                _appliedReadingPane = null;
                SelectByTag(ReadingPaneSelector, _layout.ReadingPane);
                SelectByTag(FolderPaneSelector, _layout.FolderPane);
                SelectByTag(DensitySelector, _layout.Density);
                SelectByTag(SeparatorSelector, _layout.Separators);
                ApplyLayout();
                ApplyMessageColumnChoices();
            }
            finally { _restoringPreferences = false; }
            SaveAppearancePreferences();
            return;
        }

        // All remaining actions need a selected message, and without one they do nothing.
        var message = SelectedMessage;
        if (message is null)
        {
            return;
        }
        if (_mailboxActions is not null)
        {
            // Any action that reaches this point other than the four named maps to Restore.
            var localKind = action switch
            {
                "read" => SelveNex.LocalStore.LocalMailMutationKind.SetUnread,
                "flag" => SelveNex.LocalStore.LocalMailMutationKind.SetFlagged,
                "archive" => SelveNex.LocalStore.LocalMailMutationKind.Archive,
                "delete" => SelveNex.LocalStore.LocalMailMutationKind.Delete,
                _ => SelveNex.LocalStore.LocalMailMutationKind.Restore,
            };
            // The flag argument is the new state. Read on a message with IsUnread false gives
            // true, meaning "make unread". Flag passes !IsFlagged. Archive, delete and restore
            // pass false.
            await ApplyLocalMutationAsync(
                message,
                localKind,
                action == "read" ? !message.IsUnread : (action == "flag" && !message.IsFlagged));
        }
        else if (action == "read")
        {
            // Without local mailbox actions, only read and flag have an effect here.
            ToggleReadButton_Click(this, new RoutedEventArgs());
        }
        else if (action == "flag")
        {
            ToggleFlagButton_Click(this, new RoutedEventArgs());
        }
    }

    /// <summary>
    /// Preview events reach these handlers before the grid's own handling. Marking a press handled
    /// here stops the grid from processing that right-button press.
    /// </summary>
    private void InitializeMessageContextMenus()
    {
        MessageGrid.PreviewMouseRightButtonDown += MessageContext_RightDown;
        MessageGrid.PreviewMouseRightButtonUp += MessageContext_RightUp;
        MessageGrid.PreviewKeyDown += MessageContext_KeyDown;
    }

    /// <summary>
    /// This undoes InitializeMessageContextMenus: it closes any open menu, drops the captured press
    /// and removes the same three handlers.
    /// </summary>
    private void DeactivateMessageContextMenus()
    {
        _messageContextMenu?.SetCurrentValue(ContextMenu.IsOpenProperty, false);
        _messageContextMenu = null;
        _messageContextPress = null;
        MessageGrid.PreviewMouseRightButtonDown -= MessageContext_RightDown;
        MessageGrid.PreviewMouseRightButtonUp -= MessageContext_RightUp;
        MessageGrid.PreviewKeyDown -= MessageContext_KeyDown;
    }

    /// <summary>
    /// The origin element is resolved to its DataGridRow. A day divider, a non-row element or a
    /// null origin gives null. A successful capture also clears `_followNewest`.
    /// </summary>
    internal MailMessageItem? CaptureMessageContextTarget(DependencyObject? origin)
    {
        _messageContextPress = origin is not null && !IsDayDividerOrigin(origin)
            && ItemsControl.ContainerFromElement(MessageGrid, origin) is DataGridRow { Item: MailMessageItem row }
                ? row
                : null;
        if (_messageContextPress is not null)
        {
            _followNewest = false;
        }
        return _messageContextPress;
    }

    private void MessageContext_RightDown(object sender, MouseButtonEventArgs args)
    {
        if (CaptureMessageContextTarget(args.OriginalSource as DependencyObject) is not null)
        {
            args.Handled = true;
        }
    }

    /// <summary>
    /// The capture is cleared before any check, so each press opens at most one menu. The release
    /// must land on the same MailMessageItem object as the press, so dragging onto another row
    /// opens nothing.
    /// </summary>
    private void MessageContext_RightUp(object sender, MouseButtonEventArgs args)
    {
        var captured = _messageContextPress;
        _messageContextPress = null;
        if (IsDayDividerOrigin(args.OriginalSource as DependencyObject))
        {
            args.Handled = true;
            return;
        }
        if (captured is null || args.OriginalSource is not DependencyObject origin
            || ItemsControl.ContainerFromElement(MessageGrid, origin) is not DataGridRow { Item: MailMessageItem current }
            || !ReferenceEquals(captured, current))
        {
            return;
        }
        args.Handled = true;
        OpenMessageContextMenu(captured, PlacementMode.MousePoint);
    }

    /// <summary>
    /// The keyboard path also clears `_followNewest`. Its menu opens below the grid because there
    /// is no mouse point.
    /// </summary>
    private void MessageContext_KeyDown(object sender, KeyEventArgs args)
    {
        var row = MessageContextKeyboardTarget(
            args.OriginalSource as DependencyObject,
            System.Windows.Input.Keyboard.FocusedElement as DependencyObject,
            args.Key,
            System.Windows.Input.Keyboard.Modifiers);
        if (row is null)
        {
            return;
        }
        args.Handled = true;
        _followNewest = false;
        OpenMessageContextMenu(row, PlacementMode.Bottom);
    }

    /// <summary>
    /// Only the Apps key, or F10 with Shift as the sole modifier, qualifies. Ctrl+Shift+F10 returns
    /// null. The target is the selected message, and keys pressed while the origin or the focused
    /// element is inside PreviewHandle are ignored.
    /// </summary>
    internal MailMessageItem? MessageContextKeyboardTarget(
        DependencyObject? origin,
        DependencyObject? focused,
        Key key,
        ModifierKeys modifiers)
    {
        if (key != Key.Apps && !(key == Key.F10 && modifiers == ModifierKeys.Shift))
        {
            return null;
        }
        return IsInside(origin, PreviewHandle) || IsInside(focused, PreviewHandle)
            ? null
            : SelectedMessage;
    }

    /// <summary>
    /// A null menu means the context was already stale, so nothing opens and any existing menu
    /// stays. The Closed handler clears the field only when it still holds this menu, so an older
    /// menu that closes late cannot clear a newer one.
    /// </summary>
    private void OpenMessageContextMenu(MailMessageItem row, PlacementMode placement)
    {
        var menu = CreateMessageContextMenu(row);
        if (menu is null)
        {
            return;
        }
        if (_messageContextMenu is not null)
        {
            _messageContextMenu.IsOpen = false;
        }
        _messageContextMenu = menu;
        menu.Placement = placement;
        menu.PlacementTarget = MessageGrid;
        menu.Closed += (_, _) =>
        {
            if (ReferenceEquals(_messageContextMenu, menu))
            {
                _messageContextMenu = null;
            }
        };
        menu.IsOpen = true;
    }

    /// <summary>
    /// The snapshot is current only if the page is active, the provider object is the same instance
    /// and the row is still in the view. A provider snapshot must also still match the mailbox id
    /// and folder path. A local snapshot (null Source) skips those two checks.
    /// </summary>
    private bool IsCurrentMessageContext(MessageContext context)
    {
        return !_deactivated
            && ReferenceEquals(_real, context.Source)
            && _messageView.Contains(context.Row)
            && (context.Source is null
                || (context.Source.SelectedMailbox?.Id == context.Mailbox
                    && context.Source.FolderPath == context.Folder));
    }

    /// <summary>
    /// A provider needs both its own CanChangeServer and the session commands' CanChangeServer.
    /// Local rows need `_mailboxActions`. A running action or a busy row disables the command.
    /// </summary>
    private bool CanModifyContext(MessageContext context)
    {
        return IsCurrentMessageContext(context)
            && !_actionRunning
            && !IsMessageBusy(context.Row)
            && (context.Source is not null
                ? context.Source.CanChangeServer && context.Session?.Commands?.CanChangeServer == true
                : _mailboxActions is not null);
    }

    /// <summary>
    /// Same shape as CanModifyContext, but a provider row needs only the session commands' CanFlag.
    /// </summary>
    private bool CanFlagContext(MessageContext context)
    {
        return IsCurrentMessageContext(context)
            && !_actionRunning
            && !IsMessageBusy(context.Row)
            && (context.Source is not null
                ? context.Session?.Commands?.CanFlag == true
                : _mailboxActions is not null);
    }

    /// <summary>
    /// Same shape again, gated for provider rows by the session commands' CanDelete.
    /// </summary>
    private bool CanDeleteContext(MessageContext context)
    {
        return IsCurrentMessageContext(context)
            && !_actionRunning
            && !IsMessageBusy(context.Row)
            && (context.Source is not null
                ? context.Session?.Commands?.CanDelete == true
                : _mailboxActions is not null);
    }

    /// <summary>
    /// The snapshot is taken once here, and every command built below uses it. If the right-clicked
    /// row is part of the grid selection, the whole selection is used; otherwise only that row is.
    /// </summary>
    internal ContextMenu? CreateMessageContextMenu(MailMessageItem row)
    {
        var context = new MessageContext(row, _real, _real?.SelectedMailbox?.Id, _real?.FolderPath, _real?.CreateMessageWindowSession(row));
        if (!IsCurrentMessageContext(context))
        {
            return null;
        }
        var menu = new ContextMenu { MaxHeight = 640, FontSize = 14.666666666666666 };
        AutomationProperties.SetName(menu, "Message actions for " + row.Subject);
        var selected = MessageGrid.SelectedItems.Contains(row)
            ? MessageGrid.SelectedItems.OfType<MailMessageItem>().ToArray()
            : new[] { row };
        // With a provider, a MailWindow host and more than one selected row, the menu has only the
        // batch item. For example, three selected rows give "Generate AI Responses (3)…".
        if (context.Source is not null
            && Window.GetWindow(this) is MailWindow aiHost
            && selected.Length > 1)
        {
            var batch = new MenuItem { Header = $"Generate AI Responses ({selected.Length:N0})…", Tag = "ai-batch" };
            batch.Click += async (_, _) => await aiHost.OpenAiResponseBatchOverlayAsync(selected, context.Folder ?? "Inbox");
            menu.Items.Add(batch);
            return menu;
        }
        // The header item is disabled and shows the subject trimmed to 360 pixels.
        var header = new MenuItem
        {
            Header = new TextBlock { Text = row.Subject, MaxWidth = 360, TextTrimming = TextTrimming.CharacterEllipsis },
            IsEnabled = false,
            FontWeight = FontWeights.SemiBold,
            FontSize = 14.666666666666666,
        };
        menu.Items.Add(header);
        // This local helper creates each item, wires its async click and appends it to the menu,
        // so items appear in the order of the calls.
        MenuItem Command(string tag, string title, bool enabled, Func<Task> action, string? help = null)
        {
            var item = new MenuItem { Header = title, Tag = tag, IsEnabled = enabled };
            item.Click += async (_, _) => await action();
            if (help is not null)
            {
                item.ToolTip = help;
            }
            menu.Items.Add(item);
            return item;
        }

        // Local rows can always be opened. Provider rows need a message window session.
        Command("open", "_Open message", context.Source is null || context.Session is not null, OpenMessageReaderAsync);
        if (context.Source is not null)
        {
            Command("ai-translate", "Translate…", context.Session is not null,
                () => TranslateContextAsync(context));
            Command("ai-reply", "Generate AI response…", context.Session?.Commands is not null,
                () => GenerateAiResponseContextAsync(context));
            Command("auto-respond", "Auto-_Respond…", context.Session is not null,
                () => AutoRespondContextAsync(context, SelveNex.Responders.ResponderMode.SendAutomatically),
                "Choose a responder and confirm automatic replies for this conversation.");
            Command("prepare-ai-replies", "Set up automatic draft replies…", context.Session is not null,
                () => AutoRespondContextAsync(context, SelveNex.Responders.ResponderMode.PrepareDrafts),
                "Prepare responses for your review; nothing sends automatically.");
        }
        menu.Items.Add(new Separator());
        foreach (var (tag, title, kind) in new[]
        {
            ("reply", "_Reply", MailMessageAction.Reply), ("reply-all", "Reply _all", MailMessageAction.ReplyAll), ("forward", "_Forward", MailMessageAction.Forward),
        })
        {
            // Reply, Reply all and Forward need the source's CanCompose and session commands.
            Command(tag, title, context.Source?.CanCompose == true && context.Session?.Commands is not null, () => ComposeContextAsync(context, kind));
        }
        menu.Items.Add(new Separator());
        var canChange = CanModifyContext(context);
        Command("mark-read", "Mark _read", canChange && row.IsUnread, () => ChangeContextAsync(context, MailMessageAction.MarkRead));
        Command("mark-unread", "Mark _unread", canChange && !row.IsUnread, () => ChangeContextAsync(context, MailMessageAction.MarkUnread));
        // The flag direction is fixed when the menu is built from the row's state at that moment.
        var flagAction = row.IsFlagged ? MailMessageAction.Unflag : MailMessageAction.Flag;
        Command(row.IsFlagged ? "unflag" : "flag", row.IsFlagged ? "Remove _flag" : "_Flag for follow-up", CanFlagContext(context), () => ChangeContextAsync(context, flagAction));
        menu.Items.Add(new Separator());
        Command("archive", "_Archive", canChange, () => ChangeContextAsync(context, MailMessageAction.Archive), "Move to Archive; keep the retained original.");
        if (context.Source is not null)
        {
            // The move submenu holds a disabled placeholder until it opens, and the folder list
            // loads only then.
            var move = new MenuItem { Header = "_Move to…", Tag = "move", FontSize = 14.666666666666666, IsEnabled = canChange };
            move.Items.Add(new MenuItem { Header = "Choose a folder", IsEnabled = false });
            move.SubmenuOpened += async (_, _) => await PopulateContextMoveAsync(context, move);
            menu.Items.Add(move);
            Command("junk", "Move to _Junk", canChange, () => ChangeContextAsync(context, MailMessageAction.Junk), "Move to Junk; keep the retained original.");
        }
        else if (row.StoredFolder is SelveNex.LocalStore.LocalMailFolder.Archive or SelveNex.LocalStore.LocalMailFolder.Deleted)
        {
            // For local rows, Restore appears only for messages stored in Archive or Deleted.
            Command("restore", "_Restore", canChange, () => ChangeContextAsync(context, MailMessageAction.Restore));
        }
        // InputGestureText only shows "Delete" beside the label. It binds no key.
        Command("delete", "_Delete", CanDeleteContext(context), () => ChangeContextAsync(context, MailMessageAction.Delete), "Move to Deleted Items; keep the retained original. No permanent deletion.").InputGestureText = "Delete";
        return menu;
    }

    private async Task ComposeContextAsync(MessageContext context, MailMessageAction kind)
    {
        // The snapshot is checked again at click time, and `_actionRunning` blocks a second
        // compose or change while one runs.
        if (!IsCurrentMessageContext(context) || context.Source?.CanCompose != true
            || context.Session?.Commands is not { } commands || _actionRunning)
        {
            return;
        }
        _actionRunning = true;
        UpdateRealActionButtons();
        SetStatus("Preparing draft…");
        try
        {
            // The composer opens only if the page is still active and hosted in a MailWindow. A
            // ProviderMailboxException becomes a status message from its code. The finally block
            // always clears `_actionRunning`.
            var session = await MessageComposerOpening.ForWindowAsync(commands, kind, _lifetime.Token);
            if (!_deactivated && Window.GetWindow(this) is MailWindow window)
            {
                window.OpenComposer(session);
            }
            SetStatus("Draft opened.");
        }
        catch (ProviderMailboxException exception)
        {
            SetStatus(ProviderComposerHost.ErrorMessage(exception.Code));
        }
        finally
        {
            _actionRunning = false;
            UpdateRealActionButtons();
        }
    }

    private async Task ChangeContextAsync(MessageContext context, MailMessageAction action, string? destination = null)
    {
        // The permission check depends on the action: Delete uses CanDeleteContext, Flag and
        // Unflag use CanFlagContext, and every other action, Move included, uses CanModifyContext.
        if (!(action == MailMessageAction.Delete ? CanDeleteContext(context) : action is MailMessageAction.Flag or MailMessageAction.Unflag ? CanFlagContext(context) : CanModifyContext(context)))
        {
            return;
        }
        // Provider rows with session commands run the action for this row, with the destination
        // folder passed for moves.
        if (context.Session?.Commands is { } commands)
        {
            await ExecuteRealActionAsync(action, destination, commands, context.Row);
            return;
        }
        var kind = action switch
        {
            MailMessageAction.MarkRead or MailMessageAction.MarkUnread => SelveNex.LocalStore.LocalMailMutationKind.SetUnread,
            MailMessageAction.Flag or MailMessageAction.Unflag => SelveNex.LocalStore.LocalMailMutationKind.SetFlagged,
            MailMessageAction.Archive => SelveNex.LocalStore.LocalMailMutationKind.Archive,
            MailMessageAction.Restore => SelveNex.LocalStore.LocalMailMutationKind.Restore,
            _ => SelveNex.LocalStore.LocalMailMutationKind.Delete,
        };
        // True is passed only for MarkUnread and Flag. For example, MarkRead gives SetUnread with
        // false.
        await ApplyLocalMutationAsync(
            context.Row,
            kind,
            action is MailMessageAction.MarkUnread or MailMessageAction.Flag);
    }

    /// <summary>
    /// This runs each time the submenu opens and rebuilds its items.
    /// </summary>
    private async Task PopulateContextMoveAsync(MessageContext context, MenuItem menu)
    {
        if (!CanModifyContext(context) || context.Session?.Commands is not { } commands)
        {
            return;
        }
        try
        {
            var folders = await commands.FoldersAsync(_lifetime.Token);
            // Permission is checked again after the await because the folder or the page may have
            // changed while the folders loaded.
            if (!CanModifyContext(context))
            {
                return;
            }
            menu.Items.Clear();
            // Only folders that accept moves are listed, capped at 5,000 items.
            foreach (var folder in folders.Where(candidate => candidate.CanMoveTo).Take(5_000))
            {
                // Underscores are doubled so WPF shows them literally rather than as access keys.
                // For example, "Sent_Items" becomes "Sent__Items" and displays as "Sent_Items".
                var item = new MenuItem { Header = folder.Path.Replace("_", "__", StringComparison.Ordinal), Tag = folder.Path, FontSize = 14.666666666666666 };
                item.Click += async (_, _) => await ChangeContextAsync(context, MailMessageAction.Move, folder.Path);
                menu.Items.Add(item);
            }
            if (menu.Items.Count == 0)
            {
                menu.Items.Add(new MenuItem { Header = "No other selectable folders", IsEnabled = false });
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            // Cancellation leaves the submenu as it was. Any other failure replaces it with a
            // disabled notice.
            menu.Items.Clear();
            menu.Items.Add(new MenuItem { Header = "Folders unavailable; reconnect and retry", IsEnabled = false });
        }
    }
}
