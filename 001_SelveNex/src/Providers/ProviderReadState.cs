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
    /// Read state of a provider header, with its pending flag, observed seen state, failure and acknowledgement.
    /// </summary>
    internal sealed record ProviderReadState(
        ProviderHeader Header,
        bool Pending,
        bool SeenObserved = false,
        string? Failure = null,
        DateTimeOffset? AcknowledgedAt = null,
        Guid Intent = default);
}
