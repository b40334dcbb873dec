using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Net.Mail;
using System.Net.Sockets;
using System.Text.Json;
using System.IO.Compression;
using System.IO.Packaging;
using DocumentFormat.OpenXml.Packaging;
using RootDocument = DocumentFormat.OpenXml.Wordprocessing.Document;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Windows.Automation;
using AngleSharp.Dom;
using AngleSharp.Html.Dom;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using Ixberex.Editor;
using Microsoft.Web.WebView2.Core;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Pop3;
using MailKit.Net.Smtp;
using MailKit.Search;
using MimeKit;

namespace SelveNex.Providers
{
    /// <summary>
    /// The setup-frozen selection and captured ceiling identify one mailbox epoch for a resumable rule flag mutation.
    /// </summary>
    internal sealed record RuleFlagExecution(
        Guid JobId,
        ProviderMailbox Mailbox,
        string Folder,
        uint Epoch,
        uint Ceiling,
        uint[] FrozenUids,
        bool Unread,
        uint[] AppliedUids,
        string State,
        Guid? FlagOperation = null);

    /// <summary>
    /// A grouped header retains the selected key, one message, and its stored evidence phrase.
    /// </summary>
    internal sealed record HeaderSearchMatch(string Key, ProviderHeader Header, string Evidence);

    /// <summary>
    /// A paging batch carries the accepted matches, the paging boundary and the number of examined entries.
    /// </summary>
    internal sealed record HeaderSearchBatch(
        IReadOnlyList<HeaderSearchMatch> Matches,
        string? BeforeKey,
        int Examined,
        string? Membership = null);

    /// <summary>
    /// A folder checkpoint retains its mailbox epoch and separate ceilings for metadata and body evidence.
    /// </summary>
    internal sealed record SearchFolderCheckpoint(uint Epoch, uint HeaderCeiling, uint BodyCeiling);
}
