/*
 * Collection view that, while sorted by MailMessageSourceOrder, answers a Move in the source by
 * refreshing the whole view, now or deferred, instead of using the base class's incremental move
 * handling.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows.Data;

namespace SelveNex.Workspace;

internal sealed class MailMessageCollectionView(ObservableCollection<MailMessageItem> source)
    : ListCollectionView(source)
{
    protected override void ProcessCollectionChanged(NotifyCollectionChangedEventArgs args)
    {
        if (args.Action == NotifyCollectionChangedAction.Move &&
            CustomSort is MailMessageSourceOrder)
        {
            RefreshOrDefer();
            return;
        }
        base.ProcessCollectionChanged(args);
    }
}
