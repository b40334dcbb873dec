/*
 * Keeps one mailbox's folder nodes in an observable collection and refreshes them in place. Update
 * matches the incoming folders against the flattened current tree by path and openability. A full
 * match only pushes new unread counts into the existing nodes; anything else rebuilds the tree.
 * Change notices fire only when the mailbox value changed.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using SelveNex.Providers;

namespace SelveNex.Workspace;

/// <summary>
/// One mailbox and its folder tree when all mailboxes are shown together.
/// </summary>
internal sealed class MailboxFolderGroup : INotifyPropertyChanged
{
    /// <summary>
    /// With no nodes yet, Update rebuilds unless the folder list is empty, when the match branch
    /// runs over nothing.
    /// </summary>
    public MailboxFolderGroup(MailboxChoice mailbox, IReadOnlyList<ProviderFolder> folders) =>
        Update(mailbox, folders);

    public MailboxChoice Mailbox { get; private set; } = null!;
    public Guid MailboxId => Mailbox.Id;
    public string Name => Mailbox.DisplayLabel;
    public ObservableCollection<MailboxFolderNode> Children { get; } = [];

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Keeps the existing nodes when the folder paths are unchanged and only their unread counts
    /// moved; otherwise rebuilds the tree.
    /// </summary>
    public void Update(MailboxChoice mailbox, IReadOnlyList<ProviderFolder> folders)
    {
        var renamed = Mailbox != mailbox;
        Mailbox = mailbox;
        // ToDictionary throws if two existing nodes share a path under ordinal comparison.
        var existing = Flatten(Children).ToDictionary(n => n.Path, StringComparer.Ordinal);
        // For example, 5 nodes and 5 folders where one path differs fails the lookup and rebuilds.
        if (existing.Count == folders.Count && folders.All(f => existing.TryGetValue(f.Path, out var n) && n.CanOpen == f.CanOpen))
        {
            foreach (var folder in folders) existing[folder.Path].ObserveUnread(folder);
        }
        else
        {
            Children.Clear();
            foreach (var node in RealMailboxWorkspace.BuildTree(folders, mailbox.Id)) Children.Add(node);
        }
        if (renamed)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Mailbox)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Name)));
        }
    }

    /// <summary>
    /// Yields depth-first, each node before its children.
    /// </summary>
    private static IEnumerable<MailboxFolderNode> Flatten(IEnumerable<MailboxFolderNode> nodes) =>
        nodes.SelectMany(n => new[] { n }.Concat(Flatten(n.Children)));

    public override string ToString() => Name;
}
