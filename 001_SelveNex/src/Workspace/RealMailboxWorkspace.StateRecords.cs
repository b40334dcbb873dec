/*
 * Declares two nested records that carry mailbox workspace state: one captures a folder view with
 * its sort order, paging cursors and message rows, and the other holds a folder read identified by
 * its own Id and mailbox. Neither holds logic beyond building a preview and exposing a mutable
 * flag.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Mail;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Wpf;
using MimeKit;
using SelveNex.Providers;

namespace SelveNex.Workspace;

internal sealed partial class RealMailboxWorkspace : IRealMailboxWorkspace, IMailboxDataSource, IAsyncDisposable
{
    /// <summary>
    /// As a positional record it compares by member values, but the Rows dictionary and the list
    /// members compare by reference, not by content.
    /// </summary>
    private sealed record NavigationView(
        ProviderMailbox Box,
        string Folder,
        ProviderFolder[] Inventory,
        IReadOnlyList<MailboxFolderNode> Tree,
        LocalFolderSortIndex? Index,
        LocalFolderHeaderSnapshot? RuleSnapshot,
        long Revision,
        MailFolderSort Order,
        bool Pagination,
        int Offset,
        string? Newest,
        bool More,
        ProviderPageCursor? Next,
        string? Before,
        bool UnreadBrowsing,
        string Page,
        Dictionary<string, (ProviderMailbox Box, ProviderHeader Header, MailMessageItem Item)> Rows,
        IReadOnlyList<MailMessageItem> Ordered);

    internal sealed record PendingFolderRead(
        Guid Id,
        Guid Mailbox,
        string Folder,
        bool Unread,
        Dictionary<string, MailMessageItem> Rows,
        IReadOnlyList<ProviderHeader> Headers,
        HashSet<string> Overridden,
        List<MailboxFolderNode> Nodes,
        int? Count)
    {
        /// <summary>
        /// Built once from the Id and Unread constructor arguments when the record is created.
        /// </summary>
        internal MailReadPreview Preview { get; } = new(Id, Unread);
        /// <summary>
        /// Starts false and is the only settable member of this record.
        /// </summary>
        internal bool Superseded { get; set; }
    }
}
