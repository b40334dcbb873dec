using System.ComponentModel;
using SelveNex.Providers;

namespace SelveNex.Shell;

/// <summary>One row of the mailbox order list; shown by its label, with its position and main mark.</summary>
internal sealed class MailboxOrderItem(ProviderMailbox mailbox) : INotifyPropertyChanged
{
    bool _isMain;
    int _position;

    public event PropertyChangedEventHandler? PropertyChanged;

    public Guid Id => mailbox.Id;

    public bool IsMain
    {
        get => _isMain;
        set { if (_isMain != value) { _isMain = value; Changed(nameof(IsMain)); } }
    }

    /// <summary>The 1-based place in the list.</summary>
    public int Position
    {
        get => _position;
        set { if (_position != value) { _position = value; Changed(nameof(Position)); } }
    }

    public override string ToString() => mailbox.DisplayLabel;

    void Changed(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
