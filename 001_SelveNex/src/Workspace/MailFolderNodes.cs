using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using SelveNex.Providers;

namespace SelveNex.Workspace;

/// <summary>
/// A folder of the preview folder list. Section entries are headings, not folders.
/// </summary>
internal sealed class MailFolderItem(string name, string iconKey, int unreadCount, bool isSection) : INotifyPropertyChanged
{
    private int _unreadCount = unreadCount;
    public string Name { get; } = name;
    public string IconKey { get; } = iconKey;
    public bool IsSection { get; } = isSection;

    public int UnreadCount
    {
        get => _unreadCount;
        set
        {
            if (_unreadCount == value) return;
            _unreadCount = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UnreadCount)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    public override string ToString() => Name;
}

/// <summary>
/// A mailbox offered in the mailbox picker.
/// </summary>
internal sealed record MailboxChoice(Guid Id, string Name, string DisplayLabel)
{
    public override string ToString() => DisplayLabel;
}

/// <summary>
/// A server folder in the folder tree. The shown unread count is the last observed count, less
/// what pending empty-folder previews hide, or the previewed count while a folder read is pending.
/// An observation older than the one already applied is ignored.
/// </summary>
internal sealed class MailboxFolderNode(string path, string name, bool canOpen, int? unreadCount,
    Guid mailboxId = default, DateTimeOffset? unreadObservedAt = null) : INotifyPropertyChanged
{
    private int? _observedUnread = unreadCount;
    private DateTimeOffset? _observedAt = unreadObservedAt;
    private readonly Dictionary<Guid, int> _removalPreviews = [];
    private (Guid Id, int Unread)? _readPreview;

    public string Path { get; } = path;
    public string Name { get; } = name;
    public bool CanOpen { get; } = canOpen;
    public Guid MailboxId { get; } = mailboxId;
    public DateTimeOffset? UnreadObservedAt => _observedAt;
    public ObservableCollection<MailboxFolderNode> Children { get; } = [];

    public int? UnreadCount
    {
        get
        {
            if (_readPreview is { } read) return read.Unread;
            if (_observedUnread is not { } count) return null;
            return Math.Max(0, count - _removalPreviews.Values.Sum());
        }
    }

    /// <summary>The count shown beside the name: empty when unknown or zero.</summary>
    public string UnreadText => UnreadCount is > 0 and var count ? count.ToString("N0") : "";

    public event PropertyChangedEventHandler? PropertyChanged;

    public void ObserveUnread(ProviderFolder folder)
    {
        if (folder.UnreadObservedAt is { } at && _observedAt is { } seen && at < seen) return;
        SetObserved(folder.UnreadCount, folder.UnreadObservedAt ?? _observedAt);
    }

    internal void SetObserved(int? unread, DateTimeOffset? at)
    {
        var shown = UnreadCount;
        _observedUnread = unread;
        _observedAt = at;
        Changed(shown);
    }

    public void BeginRemovalPreview(Guid reviewId, int hiddenUnread)
    {
        var shown = UnreadCount;
        _removalPreviews[reviewId] = Math.Max(0, hiddenUnread);
        Changed(shown);
    }

    public void EndRemovalPreview(Guid reviewId)
    {
        var shown = UnreadCount;
        if (_removalPreviews.Remove(reviewId)) Changed(shown);
    }

    public void BeginReadPreview(Guid id, int unread)
    {
        var shown = UnreadCount;
        _readPreview = (id, Math.Max(0, unread));
        Changed(shown);
    }

    public bool HasReadPreview(Guid id) => _readPreview?.Id == id;

    public void EndReadPreview(Guid id)
    {
        if (_readPreview?.Id != id) return;
        var shown = UnreadCount;
        _readPreview = null;
        Changed(shown);
    }

    private void Changed(int? shown)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UnreadObservedAt)));
        if (shown == UnreadCount) return;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UnreadCount)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UnreadText)));
    }

    public override string ToString() => Name;
}
