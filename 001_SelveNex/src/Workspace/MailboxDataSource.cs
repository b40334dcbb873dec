/*
 * Declares what a mailbox view reads: a read-only folder list, an observable message collection
 * that notifies bound views of changes, and a display name. It also declares the actions a view
 * can run: reload, and a kinded mutation on one message by id.
 */
using System.Collections.ObjectModel;
using System.Windows;
using SelveNex.Providers;

namespace SelveNex.Workspace;

interface IMailboxDataSource
{
    IReadOnlyList<MailFolderItem> Folders { get; }
    ObservableCollection<MailMessageItem> Messages { get; }
    string DisplayName { get; }
}

interface IMailboxActions
{
    Task ReloadAsync(CancellationToken cancellationToken = default);
    Task MutateAsync(
        string messageId,
        LocalStore.LocalMailMutationKind kind,
        bool value = false,
        CancellationToken cancellationToken = default);
}
