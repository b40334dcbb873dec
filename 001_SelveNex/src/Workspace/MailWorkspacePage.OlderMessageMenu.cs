using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SelveNex.Intelligence;
using SelveNex.LocalStore;
using SelveNex.Providers;
using SelveNex.Responders;
using SelveNex.Shell;

namespace SelveNex.Workspace;
public partial class MailWorkspacePage : UserControl
{
#if SELVENEX_OLDER_MESSAGE_MENU
 // The older message menu (ShowMessageMenu and its move list) was written against types that exist
 // nowhere and nothing calls it; the built copy of PopulateContextMoveAsync is in
 // MailWorkspacePage.MessageContextMenus.cs. It stays here out of the build.
 void ShowMessageMenu(MouseButtonEventArgs e, MessageContext context)
 {
  var row = context.Row;
  Selected = row;
  var index = _visible.IndexOf(row);
  if (index >= 0)
   Messages.SelectedIndex = index;
  // Starts the full-message load in the background so it can arrive while the menu is open; the
  // same guard as the items applies, so a busy or stale row is not refetched.
  if (IsCurrentMessageContext(context) && !_actionRunning && !IsMessageBusy(context.Row)) StartMessageRequest(GetFullMessageAsync(context, LoadCancellation.Token));
  var enabled = IsCurrentMessageContext(context) && !_actionRunning && !IsMessageBusy(row);
  var flagged = row.Flag != MailFlagState.Cleared;
  var flagAction = flagged ? MailMessageAction.ClearFlag : MailMessageAction.Flag;
  var menu = new ContextMenu();

  MenuItem Add(string key, string header, bool itemEnabled, Func<Task> action, string? help = null)
  {
   var item = new MenuItem { Tag = key, Header = header, IsEnabled = itemEnabled, FontSize = 14.666666666666666, ToolTip = help };
   item.Click += async (_, args) =>
   {
    args.Handled = true;
    // Context, action flag and busy state are checked again on click because the menu can stay
    // open while the view changes; the enabled state captured at build time may be stale by then.
    if (!IsCurrentMessageContext(context) || _actionRunning || IsMessageBusy(context.Row)) { if (!_deactivated) SetStatus("This message view changed. Right-click the message again."); return; }
    try { await action(); }
    catch (OperationCanceledException) { }
    catch { if (!_deactivated) SetStatus("The message action could not finish. Your retained original is preserved."); }
   };
   menu.Items.Add(item); return item;
  }

  Add("Open", "Open in message window", true, () => { OpenMessageWindow(row); return Task.CompletedTask; });
  Add("Translate", "Translate…", enabled && _realAi, () => { var shell = Window.GetWindow(this) as MailWindow; if (shell is not null) shell.OpenAiForMessages([row], MailAiOperation.Translate); return Task.CompletedTask; });
  Add("Reply", "Draft AI reply…", enabled && _realAi, () => { var shell = Window.GetWindow(this) as MailWindow; if (shell is not null) shell.OpenAiForMessages([row], MailAiOperation.Reply); return Task.CompletedTask; });
  Add("AutoReply", "Automatically reply now", enabled && _responderStatus is { Available: true, CanSendAutomatically: true }, () =>
  { RespondersRequested?.Invoke(row, ResponderMode.SendAutomatically); return Task.CompletedTask; });
  Add("PrepareReply", "Prepare AI reply draft", enabled && _responderStatus is { Available: true, CanPrepareDrafts: true }, () =>
  { RespondersRequested?.Invoke(row, ResponderMode.PrepareDrafts); return Task.CompletedTask; });
  Add("Read", "Mark as read", enabled && !row.IsRead, () => ChangeContextAsync(context, MailMessageAction.MarkRead));
  Add("Unread", "Mark as unread", enabled && row.IsRead, () => ChangeContextAsync(context, MailMessageAction.MarkUnread));
  Add(flagged ? "ClearFlag" : "Flag", flagged ? "Clear follow-up flag" : "Flag for follow-up", enabled, () => ChangeContextAsync(context, flagAction));
  {
   // The Move item itself does nothing; destinations come from its submenu, which is rebuilt each
   // time it opens.
   var move = Add("Move", "Move to folder", enabled, () => Task.CompletedTask);
   move.Items.Add(new MenuItem { Header = "Loading destinations…", IsEnabled = false });
   // The placeholder stays only until the first open, so the folder list is loaded on demand
   // rather than on every right-click.
   move.SubmenuOpened += async (_, _) => await PopulateContextMoveAsync(context, move);
  }
  Add("Archive", "Archive", enabled, () => ChangeContextAsync(context, MailMessageAction.Archive));
  Add("Junk", "Mark as junk", enabled && !IsCurrentTrashFolder, () => ChangeContextAsync(context, MailMessageAction.Junk));
  {
   // The action is fixed to Forward here so the lambda does not capture a changing value.
   var action = MailMessageAction.Forward;
   Add("Compose", "Forward as attachment message", enabled && _activeMailboxId is not null, () => ComposeContextAsync(context, action));
  }
  // In the trash folder, Restore stays enabled even when other actions are disabled.
  if (IsCurrentTrashFolder) Add("Restore", "Restore", true, () => ApplyLocalMutationAsync(row, LocalMailMutationKind.Restore, false));
  else if (_real?.CanChangeFlagsReversibly == false) Add("Delete", "Delete", false, () => Task.CompletedTask, _real.DeleteRecoveryNotice);
  else Add("Delete", ReferenceEquals(_real, _localVaulted) ? "Stage for deletion" : "Move to Deleted", enabled, () => ChangeContextAsync(context, MailMessageAction.Delete));
  menu.PlacementTarget = Messages; menu.IsOpen = true; e.Handled = true;
 }

 async Task PopulateContextMoveAsync(MessageContext context, MenuItem moveItem)
 {
  try
  {
   moveItem.Items.Clear(); moveItem.Items.Add(new MenuItem { Header = "Loading destinations…", IsEnabled = false });
   // Only real provider sessions can list folders; any other session yields null, which ends in
   // the "No folders" entry.
   MailboxFolderState folders = context.Session is RealProviderSession s ? await s.LoadFoldersAsync() : null;
   // The source folder and folders that cannot be opened are left out, so a message is never
   // offered a move into its own folder.
   bool p(ProviderFolder f) => f.CanOpen && f.Path != context.Folder;
   moveItem.Items.Clear();
   var leaves = folders?.Folders.Where(p).OrderBy(f => f.Name).ToArray() ?? [];
   foreach (var folder in leaves)
   {
    var child = new MenuItem { Header = folder.Name };
    child.Tag = folder.Path;
    child.Click += async (_, args) => { args.Handled = true; await ChangeContextAsync(context, MailMessageAction.Move, folder.Path); };
    moveItem.Items.Add(child);
   }
  }
  catch (OperationCanceledException) { moveItem.Items.Clear(); }
  catch { moveItem.Items.Clear(); moveItem.Items.Add(new MenuItem { Header = "Could not load destinations.", IsEnabled = false }); }
  // This runs after both catch blocks too, but a failure already added its own entry, so "No
  // folders" appears only when the list is truly empty or loading was cancelled.
  if (moveItem.Items.Count == 0) moveItem.Items.Add(new MenuItem { Header = "No folders", IsEnabled = false });
 }
#endif

 async Task ApplyRealFolderCommand(IRealMailboxWorkspace source, Guid? mailbox, MailboxFolderNode folder, MailMessageAction action)
 {
  // The workspace can be swapped or the page deactivated across any await, so this is re-checked
  // after each await before UI or session work continues.
  bool alive() => !_deactivated && source is not null && source == _real && mailbox.HasValue;
  if (!alive()) return;
  // Only read and unread commands open a presentation scope; it is disposed in finally even when
  // the command returns early.
  using var readScope = action is MailMessageAction.MarkRead or MailMessageAction.MarkUnread ? source.BeginFolderReadPresentation(mailbox.Value, folder.Path, action == MailMessageAction.MarkUnread) : null;
  Guid readFeedback = Guid.Empty;
  var readFeedbackReported = false;
  try
  {
   readFeedback = action is MailMessageAction.MarkRead or MailMessageAction.MarkUnread
    ? FolderReadFeedback.Begin($"{folder.Name}: preparing read-status update…")
    : Guid.Empty;
   readFeedbackReported = false;
   // Refreshes the filter once the scope is open, and again in finally after it closes, so the
   // list reflects both states.
   if (readScope is not null) RefreshFolderReadFilter(source, mailbox.Value, folder.Path);
   try
   {
    if (action == MailMessageAction.Delete) FolderRemovalCommand.Trace("session_requested");
    var session = await source.FolderCommandsAsync(mailbox.Value, folder.Path, _lifetime.Token);
    if (action == MailMessageAction.Delete) FolderRemovalCommand.Trace("session_ready");
    if (!alive()) return;
    // Read commands report through their feedback entry; other commands fall back to the plain
    // status line.
    if (session is null) { if (readFeedback != Guid.Empty) ReportFolderReadFeedback(readFeedback, "This mailbox is unavailable for folder actions. Check it in Manage mailboxes."); else SetStatus("This mailbox is unavailable for folder actions. Check it in Manage mailboxes."); return; }
    if (action is MailMessageAction.MarkRead or MailMessageAction.MarkUnread)
    {
     var readResult = await FolderReadCommand.RunAsync(session, action, text => ReportFolderReadFeedback(readFeedback, text), _lifetime.Token);
     if (readScope is not null) await readScope.FinishAsync(readResult, _lifetime.Token);
     // Marks the feedback as reported only on success, so End in finally records a failure
     // otherwise.
     readFeedbackReported = readResult.Succeeded;
    }
    else if (action == MailMessageAction.Delete && session.SupportsQueuedRemoval)
    {
     var removalFeedback = FolderReadFeedback.Begin($"{folder.Name}: saving this folder change…");
     var result = await FolderRemovalCommand.DeleteAsync(session, text => ReportFolderReadFeedback(removalFeedback, text), _lifetime.Token);
     // A null result counts as failure; the local refresh runs only for a non-null result while
     // the workspace is still current.
     FolderReadFeedback.End(removalFeedback, result is not null);
     if (result is not null && alive())
      await source.RefreshAfterFolderRemovalAsync(mailbox.Value, folder.Path, _lifetime.Token, result);
     FolderRemovalCommand.Trace("local_refresh_completed");
     // Status order: an active or failed feedback first, then removal status, then the current
     // feedback, then the workspace status.
     if (alive()) SetLiveText(StatusLeft, FolderReadFeedback.ActiveOrFailed ?? source.FolderRemovalStatus ?? FolderReadFeedback.Current ?? source.Status);
    }
    else ShowFolderActionReview(source, session, folder.Name, action);
   }
   catch (OperationCanceledException) when (readFeedback != Guid.Empty) { ReportFolderReadFeedback(readFeedback, $"{folder.Name}: stopped. Confirmed changes remain saved."); }
   catch (Exception) when (readFeedback != Guid.Empty) { ReportFolderReadFeedback(readFeedback, $"{folder.Name}: read-status update could not finish. Confirmed changes remain saved; check this folder and retry."); }
  }
  finally
  {
   readScope?.Dispose();
   if (readScope is not null) RefreshFolderReadFilter(source, mailbox.Value, folder.Path);
   if (readFeedback != Guid.Empty) { FolderReadFeedback.End(readFeedback, readFeedbackReported); if (!_deactivated) SetLiveText(StatusLeft, FolderReadFeedback.ActiveOrFailed ?? source.FolderRemovalStatus ?? FolderReadFeedback.Current ?? source.Status); }
  }
 }
}
