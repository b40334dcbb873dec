// Stands in for an Exchange server's Exchange Web Services (EWS) at https://localhost/EWS/Exchange.asmx
// (also 127.0.0.1), as SelveNex's ExchangeMailboxTransport calls it: SOAP 1.1, Basic authentication
// for a fixed set of test users (see the README), and only the operations the transport sends:
// GetFolder (well-known and by id), FindFolder (Deep, paged), SyncFolderItems (with SyncState),
// FindItem (TotalItemsInView, newest first), GetItem (headers, parent folder or MIME content),
// UpdateItem (read state, flag status 0x1090), DeleteItem, MoveItem, CreateItem (MIME) and
// DeleteFolder. Each user's mailbox is kept in memory; a move gives the item a new id, as Exchange
// does. POST /EWS/test/deliver?folder=<well-known id or top-level name> (the user's own Basic login,
// raw MIME body) is a test-only way for mail to arrive, unread; it makes a missing top-level folder.
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using MimeKit;

namespace SelveNex.StandIns;

/// <summary>
/// Each request is checked against the fixed user list from its Basic header. It is then handled
/// under one static lock, which also guards the per-user mailboxes that are created on first use.
/// The SOAP endpoint picks a handler by the local name of the body's first element. Each handler
/// yields one response message per requested id, built by Message and wrapped by Envelope.
/// Unreadable XML and unknown operations get a SOAP fault instead. Handler results are copied to
/// arrays inside the lock, because they are lazy iterators that read and change the mailbox.
/// </summary>
internal sealed class ExchangeWebServices : IStandIn
{
    private static readonly XNamespace S = "http://schemas.xmlsoap.org/soap/envelope/";
    private static readonly XNamespace M = "http://schemas.microsoft.com/exchange/services/2006/messages";
    private static readonly XNamespace T = "http://schemas.microsoft.com/exchange/services/2006/types";
    private static readonly (string User, string Password)[] Users =
        [("eve@selvenex.test", "eve-exchange-pass"), ("max@selvenex.test", "max-exchange-pass"), ("fen@selvenex.test", "fen-exchange-pass"), ("tix@selvenex.test", "tix-exchange-pass")];
    private static readonly object Gate = new();
    private static readonly Dictionary<string, Mailbox> Mailboxes = new(StringComparer.OrdinalIgnoreCase);
    private static long _sequence;

    private sealed class Folder(string id, string? parent, string name, string folderClass, string? wellKnown)
    {
        public string Id { get; } = id;
        public string? Parent { get; set; } = parent;
        public string Name { get; } = name;
        public string Class { get; } = folderClass;
        public string? WellKnown { get; } = wellKnown;
        public int Revision { get; set; } = 1;
    }

    private sealed class Item(string id, string folder, byte[] mime, MimeMessage message, bool read, DateTimeOffset received)
    {
        public string Id { get; set; } = id;
        public string Folder { get; set; } = folder;
        public byte[] Mime { get; } = mime;
        public MimeMessage Message { get; } = message;
        public bool Read { get; set; } = read;
        public int? Flag { get; set; }
        public DateTimeOffset Received { get; } = received;
        public long Order { get; } = Interlocked.Increment(ref _sequence);
        public int Revision { get; set; } = 1;   // any change: the ChangeKey
        public int Content { get; set; } = 1;    // changes other than the read state
    }

    private sealed record Seen(int Content, bool Read);

    private sealed class Mailbox
    {
        public Dictionary<string, Folder> Folders { get; } = new(StringComparer.Ordinal);
        public Dictionary<string, Item> Items { get; } = new(StringComparer.Ordinal);
        public Dictionary<string, (string Folder, Dictionary<string, Seen> Seen)> SyncStates { get; } = new(StringComparer.Ordinal);

        public Mailbox()
        {
            var root = Add(null, "Top of Information Store", "IPF.Note", "msgfolderroot");
            foreach (var (name, id) in new[] { ("Inbox", "inbox"), ("Drafts", "drafts"), ("Sent Items", "sentitems"),
                         ("Deleted Items", "deleteditems"), ("Junk Email", "junkemail"), ("Outbox", "outbox"), ("Archive", (string?)null) })
                Add(root.Id, name, "IPF.Note", id);
            Add(root.Id, "Calendar", "IPF.Appointment", "calendar");
        }

        public Folder Add(string? parent, string name, string folderClass, string? wellKnown)
        {
            var folder = new Folder(NewId(), parent, name, folderClass, wellKnown);
            Folders[folder.Id] = folder;
            return folder;
        }

        public Folder? Find(XElement? id) => id is null ? null
            : id.Name == T + "DistinguishedFolderId"
                ? Folders.Values.FirstOrDefault(f => f.WellKnown == (string?)id.Attribute("Id"))
                : Folders.GetValueOrDefault((string?)id.Attribute("Id") ?? "");

        public Folder WellKnown(string id) => Folders.Values.First(f => f.WellKnown == id);
    }

    public void Map(WebApplication app)
    {
        var site = app.MapGroup("").RequireHost("localhost", "127.0.0.1");
        site.MapPost("/EWS/Exchange.asmx", async (HttpContext context) =>
        {
            if (SignedIn(context) is not { } user) return Challenge(context);
            XDocument request;
            try
            {
                using var reader = XmlReader.Create(context.Request.Body, new XmlReaderSettings
                    { Async = true, DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
                request = await XDocument.LoadAsync(reader, LoadOptions.None, context.RequestAborted);
            }
            catch (XmlException) { return Fault("The request failed schema validation."); }
            var operation = request.Root?.Element(S + "Body")?.Elements().FirstOrDefault();
            if (operation is null || operation.Name.Namespace != M) return Fault("The request failed schema validation.");
            IEnumerable<XElement>? messages;
            lock (Gate)
            {
                var box = Mailboxes.TryGetValue(user, out var existing) ? existing : Mailboxes[user] = new Mailbox();
                messages = operation.Name.LocalName switch
                {
                    "GetFolder" => GetFolder(box, user, operation),
                    "FindFolder" => FindFolder(box, operation),
                    "SyncFolderItems" => SyncFolderItems(box, operation),
                    "FindItem" => FindItem(box, operation),
                    "GetItem" => GetItem(box, operation),
                    "UpdateItem" => UpdateItem(box, operation),
                    "DeleteItem" => DeleteItem(box, operation),
                    "MoveItem" => MoveItem(box, operation),
                    "CreateItem" => CreateItem(box, operation),
                    "DeleteFolder" => DeleteFolder(box, operation),
                    _ => null,
                };
                if (messages is not null) messages = messages.ToArray();
            }
            if (messages is null) return Fault("The operation is not supported.");
            var name = operation.Name.LocalName;
            return Envelope(new XElement(M + (name + "Response"), new XElement(M + "ResponseMessages", messages)));
        });
        site.MapPost("/EWS/test/deliver", async (HttpContext context) =>
        {
            if (SignedIn(context) is not { } user) return Challenge(context);
            using var body = new MemoryStream();
            await context.Request.Body.CopyToAsync(body);
            var target = context.Request.Query["folder"].ToString();
            lock (Gate)
            {
                var box = Mailboxes.TryGetValue(user, out var existing) ? existing : Mailboxes[user] = new Mailbox();
                var root = box.WellKnown("msgfolderroot");
                var folder = box.Folders.Values.FirstOrDefault(f => f.WellKnown == target) ??
                             box.Folders.Values.FirstOrDefault(f => f.Parent == root.Id && f.Name == target) ??
                             box.Add(root.Id, target, "IPF.Note", null);
                var item = Store(box, folder, body.ToArray(), false);
                return Results.Text(item.Id);
            }
        });
    }

    private static string? SignedIn(HttpContext context)
    {
        var header = context.Request.Headers.Authorization.ToString();
        if (!header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase)) return null;
        string pair;
        try { pair = Encoding.UTF8.GetString(Convert.FromBase64String(header[6..].Trim())); }
        catch (FormatException) { return null; }
        var colon = pair.IndexOf(':');
        if (colon < 0) return null;
        var (login, password) = (pair[..colon], pair[(colon + 1)..]);
        return Users.Any(u => u.User.Equals(login, StringComparison.OrdinalIgnoreCase) &&
                              CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(u.Password), Encoding.UTF8.GetBytes(password)))
            ? login : null;
    }

    private static IResult Challenge(HttpContext context)
    {
        context.Response.Headers.WWWAuthenticate = "Basic realm=\"" + context.Request.Host.Host + "\"";
        return Results.StatusCode(401);
    }

    /// <summary>
    /// Responses carry no SOAP header, so the ServerVersionInfo that Exchange puts in every
    /// response is absent here. Any RequestServerVersion the client sends is not read.
    /// </summary>
    private static IResult Envelope(XElement body) => Results.Content(
        new XDocument(new XElement(S + "Envelope", new XAttribute(XNamespace.Xmlns + "s", S),
            new XAttribute(XNamespace.Xmlns + "m", M), new XAttribute(XNamespace.Xmlns + "t", T),
            new XElement(S + "Body", body))).ToString(SaveOptions.DisableFormatting), "text/xml; charset=utf-8");

    private static IResult Fault(string text) => Results.Content(
        new XDocument(new XElement(S + "Envelope", new XElement(S + "Body", new XElement(S + "Fault",
            new XElement("faultcode", "s:Client"), new XElement("faultstring", text))))).ToString(),
        "text/xml; charset=utf-8", statusCode: 500);

    /// <summary>One response message: Success with NoError and the given content, or Error with the code.</summary>
    private static XElement Message(XElement operation, string? error, params object?[] content) =>
        new(M + (operation.Name.LocalName + "ResponseMessage"),
            new XAttribute("ResponseClass", error is null ? "Success" : "Error"),
            new XElement(M + "ResponseCode", error ?? "NoError"), error is null ? content : null);

    private static string NewId() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));

    private static HashSet<string> Fields(XElement? shape) =>
        shape?.Element(T + "AdditionalProperties")?.Elements(T + "FieldURI")
            .Select(f => (string?)f.Attribute("FieldURI") ?? "").ToHashSet(StringComparer.Ordinal) ?? [];

    /// <summary>
    /// Change keys here are a letter and a revision counter, not the opaque strings Exchange
    /// issues. They change only when Revision is incremented.
    /// </summary>
    private static XElement FolderIdOf(Folder folder, string name = "FolderId") =>
        new(T + name, new XAttribute("Id", folder.Id), new XAttribute("ChangeKey", "F" + folder.Revision));

    private static XElement FolderXml(Mailbox box, Folder folder, HashSet<string> fields)
    {
        var calendar = folder.Class.StartsWith("IPF.Appointment", StringComparison.Ordinal);
        var element = new XElement(T + (calendar ? "CalendarFolder" : "Folder"), FolderIdOf(folder));
        if (fields.Contains("folder:ParentFolderId") && folder.Parent is { } parent)
            element.Add(FolderIdOf(box.Folders[parent], "ParentFolderId"));
        if (fields.Contains("folder:FolderClass")) element.Add(new XElement(T + "FolderClass", folder.Class));
        if (fields.Contains("folder:DisplayName")) element.Add(new XElement(T + "DisplayName", folder.Name));
        if (fields.Contains("folder:ChildFolderCount"))
            element.Add(new XElement(T + "ChildFolderCount", box.Folders.Values.Count(f => f.Parent == folder.Id)));
        if (fields.Contains("folder:UnreadCount") && !calendar)
            element.Add(new XElement(T + "UnreadCount", box.Items.Values.Count(i => i.Folder == folder.Id && !i.Read)));
        return element;
    }

    private static IEnumerable<XElement> GetFolder(Mailbox box, string user, XElement operation)
    {
        // The folder BaseShape is not read, so only the FolderId and the listed additional fields
        // come back, whatever base shape is asked for.
        var fields = Fields(operation.Element(M + "FolderShape"));
        foreach (var id in operation.Element(M + "FolderIds")?.Elements() ?? [])
        {
            // A well-known folder may name its mailbox; only the signed-in user's own is open here.
            var mailbox = (string?)id.Element(T + "Mailbox")?.Element(T + "EmailAddress");
            if (mailbox is not null && !mailbox.Equals(user, StringComparison.OrdinalIgnoreCase))
                yield return Message(operation, "ErrorNonExistentMailbox");
            else if (box.Find(id) is { } folder)
                yield return Message(operation, null, new XElement(M + "Folders", FolderXml(box, folder, fields)));
            else yield return Message(operation, "ErrorFolderNotFound");
        }
    }

    private static IEnumerable<XElement> FindFolder(Mailbox box, XElement operation)
    {
        var fields = Fields(operation.Element(M + "FolderShape"));
        var deep = (string?)operation.Attribute("Traversal") == "Deep";
        var view = operation.Element(M + "IndexedPageFolderView");
        var offset = (int?)view?.Attribute("Offset") ?? 0;
        var maximum = (int?)view?.Attribute("MaxEntriesReturned") ?? int.MaxValue;
        foreach (var id in operation.Element(M + "ParentFolderIds")?.Elements() ?? [])
        {
            if (box.Find(id) is not { } parent) { yield return Message(operation, "ErrorFolderNotFound"); continue; }
            var found = new List<Folder>();
            void Walk(string under)
            {
                foreach (var child in box.Folders.Values.Where(f => f.Parent == under).OrderBy(f => f.Name, StringComparer.Ordinal))
                {
                    found.Add(child);
                    if (deep) Walk(child.Id);
                }
            }
            Walk(parent.Id);
            var page = found.Skip(offset).Take(maximum).ToArray();
            yield return Message(operation, null, new XElement(M + "RootFolder",
                new XAttribute("IndexedPagingOffset", offset + page.Length),
                new XAttribute("TotalItemsInView", found.Count),
                new XAttribute("IncludesLastItemInRange", offset + page.Length >= found.Count ? "true" : "false"),
                new XElement(T + "Folders", page.Select(f => FolderXml(box, f, fields)))));
        }
    }

    private static XElement ItemIdOf(Item item) =>
        new(T + "ItemId", new XAttribute("Id", item.Id), new XAttribute("ChangeKey", "I" + item.Revision));

    private static XElement Address(InternetAddress address) =>
        new(T + "Mailbox", new XElement(T + "Name", address.Name ?? ""),
            new XElement(T + "EmailAddress", (address as MailboxAddress)?.Address ?? ""));

    private static string Time(DateTimeOffset value) => value.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");

    /// <summary>An item with the properties the shape asks for (IdOnly plus additional ones).</summary>
    private static XElement ItemXml(Mailbox box, Item item, XElement? shape)
    {
        // BaseShape is not read, so Default and AllProperties give the same output as IdOnly: the
        // ItemId plus the listed fields. Exchange adds the properties that those base shapes
        // include.
        var fields = Fields(shape);
        var message = item.Message;
        var element = new XElement(T + "Message");
        if ((bool?)shape?.Element(T + "IncludeMimeContent") == true)
            element.Add(new XElement(T + "MimeContent", new XAttribute("CharacterSet", "UTF-8"), Convert.ToBase64String(item.Mime)));
        element.Add(ItemIdOf(item));
        if (fields.Contains("item:ParentFolderId")) element.Add(FolderIdOf(box.Folders[item.Folder], "ParentFolderId"));
        if (fields.Contains("item:Subject")) element.Add(new XElement(T + "Subject", message.Subject ?? ""));
        if (fields.Contains("item:DateTimeReceived")) element.Add(new XElement(T + "DateTimeReceived", Time(item.Received)));
        if (fields.Contains("item:Size")) element.Add(new XElement(T + "Size", item.Mime.Length));
        if (fields.Contains("item:DateTimeSent"))
            element.Add(new XElement(T + "DateTimeSent", Time(message.Date == default ? item.Received : message.Date)));
        var flagAsked = shape?.Element(T + "AdditionalProperties")?.Elements(T + "ExtendedFieldURI")
            .Any(e => string.Equals((string?)e.Attribute("PropertyTag"), "0x1090", StringComparison.OrdinalIgnoreCase)) == true;
        if (flagAsked && item.Flag is { } flag)
            element.Add(new XElement(T + "ExtendedProperty", FlagUri(), new XElement(T + "Value", flag)));
        if (fields.Contains("message:ToRecipients") && message.To.Count > 0)
            element.Add(new XElement(T + "ToRecipients", message.To.Mailboxes.Select(Address)));
        if (fields.Contains("message:CcRecipients") && message.Cc.Count > 0)
            element.Add(new XElement(T + "CcRecipients", message.Cc.Mailboxes.Select(Address)));
        if (fields.Contains("message:From") && message.From.Mailboxes.FirstOrDefault() is { } from)
            element.Add(new XElement(T + "From", Address(from)));
        if (fields.Contains("message:IsRead")) element.Add(new XElement(T + "IsRead", item.Read ? "true" : "false"));
        return element;
    }

    private static XElement FlagUri() => new(T + "ExtendedFieldURI",
        new XAttribute("PropertyTag", "0x1090"), new XAttribute("PropertyType", "Integer"));

    /// <summary>
    /// A sync state is the set of items (with their content revision and read state) the client has
    /// been told about; the next call reports what differs from it, at most MaxChangesReturned.
    /// </summary>
    private static IEnumerable<XElement> SyncFolderItems(Mailbox box, XElement operation)
    {
        var shape = operation.Element(M + "ItemShape");
        if (box.Find(operation.Element(M + "SyncFolderId")?.Elements().FirstOrDefault()) is not { } folder)
            return [Message(operation, "ErrorFolderNotFound")];
        var token = (string?)operation.Element(M + "SyncState");
        var known = new Dictionary<string, Seen>(StringComparer.Ordinal);
        if (!string.IsNullOrEmpty(token))
        {
            if (!box.SyncStates.TryGetValue(token, out var state) || state.Folder != folder.Id)
                return [Message(operation, "ErrorInvalidSyncStateData")];
            known = new(state.Seen, StringComparer.Ordinal);
        }
        var maximum = Math.Clamp((int?)operation.Element(M + "MaxChangesReturned") ?? 512, 1, 512);
        var current = box.Items.Values.Where(i => i.Folder == folder.Id).OrderBy(i => i.Order).ToArray();
        var changes = new List<XElement>();
        foreach (var item in current)
        {
            if (changes.Count == maximum) break;
            if (!known.TryGetValue(item.Id, out var seen) || seen.Content != item.Content)
                changes.Add(new XElement(T + (seen is null ? "Create" : "Update"), ItemXml(box, item, shape)));
            else if (seen.Read != item.Read)
                changes.Add(new XElement(T + "ReadFlagChange", ItemIdOf(item), new XElement(T + "IsRead", item.Read ? "true" : "false")));
            else continue;
            known[item.Id] = new Seen(item.Content, item.Read);
        }
        foreach (var gone in known.Keys.Where(id => !current.Any(i => i.Id == id)).ToArray())
        {
            if (changes.Count == maximum) break;
            changes.Add(new XElement(T + "Delete", new XElement(T + "ItemId", new XAttribute("Id", gone))));
            known.Remove(gone);
        }
        var last = current.All(i => known.TryGetValue(i.Id, out var s) && s.Content == i.Content && s.Read == i.Read) &&
                   known.Count == current.Length;
        var next = NewId();
        box.SyncStates[next] = (folder.Id, known);
        return [Message(operation, null, new XElement(M + "SyncState", next),
            new XElement(M + "IncludesLastItemInRange", last ? "true" : "false"), new XElement(M + "Changes", changes))];
    }

    private static IEnumerable<XElement> FindItem(Mailbox box, XElement operation)
    {
        var shape = operation.Element(M + "ItemShape");
        var view = operation.Element(M + "IndexedPageItemView");
        var offset = (int?)view?.Attribute("Offset") ?? 0;
        var maximum = (int?)view?.Attribute("MaxEntriesReturned") ?? int.MaxValue;
        // Only the Order attribute is read. The FieldURI the sort names is ignored, and items are
        // always ordered by receipt time and then insertion order, where Exchange sorts by the
        // named field. A Restriction is never read either, so every item in the folder is in the
        // view.
        var order = operation.Element(M + "SortOrder")?.Element(T + "FieldOrder");
        var newestFirst = (string?)order?.Attribute("Order") == "Descending";
        foreach (var id in operation.Element(M + "ParentFolderIds")?.Elements() ?? [])
        {
            if (box.Find(id) is not { } folder) { yield return Message(operation, "ErrorFolderNotFound"); continue; }
            var items = box.Items.Values.Where(i => i.Folder == folder.Id).OrderBy(i => i.Received).ThenBy(i => i.Order).ToList();
            if (newestFirst) items.Reverse();
            var page = items.Skip(offset).Take(maximum).ToArray();
            yield return Message(operation, null, new XElement(M + "RootFolder",
                new XAttribute("IndexedPagingOffset", offset + page.Length),
                new XAttribute("TotalItemsInView", items.Count),
                new XAttribute("IncludesLastItemInRange", offset + page.Length >= items.Count ? "true" : "false"),
                new XElement(T + "Items", page.Select(i => ItemXml(box, i, shape)))));
        }
    }

    private static IEnumerable<XElement> GetItem(Mailbox box, XElement operation)
    {
        var shape = operation.Element(M + "ItemShape");
        foreach (var id in operation.Element(M + "ItemIds")?.Elements(T + "ItemId") ?? [])
            yield return box.Items.TryGetValue((string?)id.Attribute("Id") ?? "", out var item)
                ? Message(operation, null, new XElement(M + "Items", ItemXml(box, item, shape)))
                : Message(operation, "ErrorItemNotFound");
    }

    /// <summary>
    /// Sets message:IsRead or the flag status; with NeverOverwrite a stale ChangeKey is a conflict.
    /// </summary>
    private static IEnumerable<XElement> UpdateItem(Mailbox box, XElement operation)
    {
        var overwrite = (string?)operation.Attribute("ConflictResolution") != "NeverOverwrite";
        foreach (var change in operation.Element(M + "ItemChanges")?.Elements(T + "ItemChange") ?? [])
        {
            var id = change.Element(T + "ItemId");
            if (!box.Items.TryGetValue((string?)id?.Attribute("Id") ?? "", out var item))
            { yield return Message(operation, "ErrorItemNotFound"); continue; }
            if (!overwrite && (string?)id!.Attribute("ChangeKey") is { } key && key != "I" + item.Revision)
            { yield return Message(operation, "ErrorIrresolvableConflict"); continue; }
            // Only IsRead and the 0x1090 property can be set here. Other fields that Exchange lets
            // a client set, such as Subject, give ErrorInvalidPropertySet, and changes made
            // earlier in the same ItemChange stay applied.
            string? error = null;
            foreach (var set in change.Element(T + "Updates")?.Elements(T + "SetItemField") ?? [])
            {
                var value = set.Element(T + "Message");
                if ((string?)set.Element(T + "FieldURI")?.Attribute("FieldURI") == "message:IsRead" &&
                    bool.TryParse((string?)value?.Element(T + "IsRead"), out var read))
                {
                    if (item.Read != read) { item.Read = read; item.Revision++; }
                }
                else if (string.Equals((string?)set.Element(T + "ExtendedFieldURI")?.Attribute("PropertyTag"), "0x1090",
                             StringComparison.OrdinalIgnoreCase) &&
                         int.TryParse((string?)value?.Element(T + "ExtendedProperty")?.Element(T + "Value"), out var flag))
                {
                    item.Flag = flag; item.Revision++; item.Content++;
                }
                else error = "ErrorInvalidPropertySet";
            }
            yield return error is not null ? Message(operation, error)
                : Message(operation, null, new XElement(M + "Items", new XElement(T + "Message", ItemIdOf(item))));
        }
    }

    private static IEnumerable<XElement> DeleteItem(Mailbox box, XElement operation)
    {
        // SoftDelete and HardDelete both remove the item from the mailbox at once. On Exchange a
        // soft delete keeps the item recoverable outside its folder.
        var toTrash = (string?)operation.Attribute("DeleteType") == "MoveToDeletedItems";
        var trash = box.WellKnown("deleteditems");
        foreach (var id in operation.Element(M + "ItemIds")?.Elements(T + "ItemId") ?? [])
        {
            if (!box.Items.TryGetValue((string?)id.Attribute("Id") ?? "", out var item))
            { yield return Message(operation, "ErrorItemNotFound"); continue; }
            // From the trash itself, a move to the trash deletes the item.
            if (toTrash && item.Folder != trash.Id) Move(box, item, trash);
            else box.Items.Remove(item.Id);
            yield return Message(operation, null);
        }
    }

    private static IEnumerable<XElement> MoveItem(Mailbox box, XElement operation)
    {
        var target = box.Find(operation.Element(M + "ToFolderId")?.Elements().FirstOrDefault());
        foreach (var id in operation.Element(M + "ItemIds")?.Elements(T + "ItemId") ?? [])
        {
            if (target is null) { yield return Message(operation, "ErrorToFolderNotFound"); continue; }
            if (!box.Items.TryGetValue((string?)id.Attribute("Id") ?? "", out var item))
            { yield return Message(operation, "ErrorItemNotFound"); continue; }
            Move(box, item, target);
            yield return Message(operation, null, new XElement(M + "Items", new XElement(T + "Message", ItemIdOf(item))));
        }
    }

    /// <summary>A moved item is a new item in its new folder, with a new id.</summary>
    private static void Move(Mailbox box, Item item, Folder target)
    {
        box.Items.Remove(item.Id);
        item.Id = NewId();
        item.Folder = target.Id;
        item.Revision++;
        box.Items[item.Id] = item;
    }

    private static IEnumerable<XElement> CreateItem(Mailbox box, XElement operation)
    {
        // MessageDisposition is not read, so every created message is only saved, even with
        // SendOnly or SendAndSaveCopy, which on Exchange send it.
        var folder = box.Find(operation.Element(M + "SavedItemFolderId")?.Elements().FirstOrDefault()) ?? box.WellKnown("drafts");
        foreach (var message in operation.Element(M + "Items")?.Elements(T + "Message") ?? [])
        {
            byte[] mime;
            try { mime = Convert.FromBase64String((string?)message.Element(T + "MimeContent") ?? ""); }
            catch (FormatException) { mime = []; }
            if (mime.Length == 0) { yield return Message(operation, "ErrorInvalidMimeContent"); continue; }
            var item = Store(box, folder, mime, (bool?)message.Element(T + "IsRead") ?? false);
            yield return Message(operation, null, new XElement(M + "Items", new XElement(T + "Message", ItemIdOf(item))));
        }
    }

    private static Item Store(Mailbox box, Folder folder, byte[] mime, bool read)
    {
        using var stream = new MemoryStream(mime, false);
        var item = new Item(NewId(), folder.Id, mime, MimeMessage.Load(stream), read, DateTimeOffset.UtcNow);
        box.Items[item.Id] = item;
        return item;
    }

    /// <summary>
    /// MoveToDeletedItems moves the folder (with what it holds) under Deleted Items; a hard delete
    /// removes it, its subfolders and their items. Well-known folders can't be deleted.
    /// </summary>
    private static IEnumerable<XElement> DeleteFolder(Mailbox box, XElement operation)
    {
        var toTrash = (string?)operation.Attribute("DeleteType") == "MoveToDeletedItems";
        var trash = box.WellKnown("deleteditems");
        foreach (var id in operation.Element(M + "FolderIds")?.Elements() ?? [])
        {
            if (box.Find(id) is not { } folder) { yield return Message(operation, "ErrorFolderNotFound"); continue; }
            if (folder.WellKnown is not null) { yield return Message(operation, "ErrorDeleteDistinguishedFolder"); continue; }
            if (toTrash && folder.Parent != trash.Id) { folder.Parent = trash.Id; folder.Revision++; }
            else
            {
                var removed = new HashSet<string> { folder.Id };
                for (var grown = true; grown;)
                    grown = box.Folders.Values.Where(f => f.Parent is { } p && removed.Contains(p)).Aggregate(false, (g, f) => removed.Add(f.Id) | g);
                foreach (var gone in removed) box.Folders.Remove(gone);
                foreach (var item in box.Items.Values.Where(i => removed.Contains(i.Folder)).ToArray()) box.Items.Remove(item.Id);
            }
            yield return Message(operation, null);
        }
    }
}
