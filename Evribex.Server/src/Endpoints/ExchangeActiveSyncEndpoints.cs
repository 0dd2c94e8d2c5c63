/*
 * Builds the ActiveSync XML responses for the Settings command and for the folder-hierarchy
 * commands FolderSync, FolderCreate, FolderUpdate and FolderDelete, all for one principal. Each
 * handler finds request elements by local name, so namespaces are ignored, then reads or changes
 * data through IMailStore and returns a new XDocument. The folder handlers share one path:
 * BuildEasFolderListAsync puts together the visible folders, and ComputeFolderSyncKey hashes that
 * list in order into a sync key. Any change to a folder's id, parent, name, type or position
 * therefore gives a new key. Settings writes out-of-office data through
 * PatchVacationOnCurrentPrincipalAsync and then recompiles the principal's Sieve script.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Protocols.ActiveSync;

namespace Evribex.Server.Endpoints;

/// <summary>
/// ActiveSync-Endpunkte (<c>MS-ASHTTP</c>) für mobile Clients (iOS, Android, Windows).
/// </summary>
public static partial class ExchangeActiveSyncEndpoints
{
    /// <summary>
    /// Bearbeitet einen einzelnen ActiveSync-Befehlssatz (<c>Settings</c>) — Out-of-Office (OOF) und Benutzerinformationen.
    /// </summary>
    private static async Task<XDocument> HandleSettingsAsync(Principal user, XDocument reqXml, IMailStore store,
        Evribex.Server.Services.LocalMailDeliveryAndComposeService composeService, CancellationToken ct)
    {
        // The top-level Status is always "1". Each sub-block below carries its own Status, so a
        // failed OOF update shows up only inside the Oof element.
        XNamespace ns = EasWbxmlCodec.NsSettings;
        var root = new XElement(ns + "Settings", new XElement(ns + "Status", "1"));

        // 1. Device Information (Wir bestätigen Empfang)
        if (reqXml.Descendants().Any(e => e.Name.LocalName == "DeviceInformation"))
        {
            // The device data in the request is not read here; the response only confirms it was
            // received.
            root.Add(new XElement(ns + "DeviceInformation", new XElement(ns + "Status", "1")));
        }

        // 2. User Information (E-Mail-Adressen & Primary SMTP mitteilen, damit iOS User-ID hat)
        if (reqXml.Descendants().Any(e => e.Name.LocalName == "UserInformation"))
        {
            // The address list is fetched only when the request contains a UserInformation
            // element.
            var emailAddresses = await store.ListAddressesAsync(user.Id, ct);
            // The principal's Name, in lower case, is sent as both the first SMTPAddress and the
            // PrimarySmtpAddress.
            var eaXml = new XElement(ns + "EmailAddresses",
                new XElement(ns + "SMTPAddress", user.Name.ToLowerInvariant()),
                new XElement(ns + "PrimarySmtpAddress", user.Name.ToLowerInvariant()));

            // Disabled addresses are skipped. So is any stored address equal to Name, compared
            // without case, so the primary address is not listed twice.
            foreach (var ea in emailAddresses.Where(a => a.IsEnabled && !a.Address.Equals(user.Name, StringComparison.OrdinalIgnoreCase)))
            {
                eaXml.Add(new XElement(ns + "SMTPAddress", ea.Address.ToLowerInvariant()));
            }

            root.Add(new XElement(ns + "UserInformation",
                new XElement(ns + "Status", "1"),
                new XElement(ns + "Get", eaXml)));
        }

        // 3. Out Of Office (OOF) - Abwesenheitsnotiz
        var oofSetXml = reqXml.Descendants().FirstOrDefault(e => e.Name.LocalName == "Oof");
        // Only the first Oof element found anywhere in the request is handled. If it has a Set
        // child, the request is an update; otherwise it is a query.
        if (oofSetXml != null)
        {
            // Setzen (Set)
            var setElement = oofSetXml.Elements().FirstOrDefault(e => e.Name.LocalName == "Set");
            if (setElement != null)
            {
                // After trimming, only "1" or "2" turns OOF on. A missing element, "0" or any
                // other value turns it off.
                var oofStateStr = setElement.Descendants().FirstOrDefault(e => e.Name.LocalName == "OofState")?.Value?.Trim();
                var isEnabled = oofStateStr == "1" || oofStateStr == "2"; // 1 = Global, 2 = Time-based

                // If ReplyMessage is absent, this is null and the patch keeps the stored body. An
                // empty element gives an empty string, which replaces the stored body.
                var messageBody = setElement.Descendants().FirstOrDefault(e => e.Name.LocalName == "ReplyMessage")?.Value?.Trim();
                var startTimeStr = setElement.Descendants().FirstOrDefault(e => e.Name.LocalName == "StartTime")?.Value;
                var endTimeStr = setElement.Descendants().FirstOrDefault(e => e.Name.LocalName == "EndTime")?.Value;

                // The parsed times are passed on as they are. A null start or end clears the
                // stored value, because the patch always assigns both.
                var startTime = ParseEasTime(startTimeStr);
                var endTime = ParseEasTime(endTimeStr);

                var updated = await PatchVacationOnCurrentPrincipalAsync(
                    store, user.Id, isEnabled, messageBody, startTime, endTime, ct);

                // The patch returns null when the principal is missing, inactive or soft-deleted.
                // In that case nothing is saved and only the Oof status reports the failure.
                if (updated is null)
                {
                    root.Add(new XElement(ns + "Oof", new XElement(ns + "Status", "3"))); // 3 = Server Error
                }
                else
                {
                    // Sieve-Skript sofort aktualisieren
                    await composeService.RecompilePrincipalSieveAsync(updated, null, ct);
                    // Status "1" is added only after the recompile has finished. If the recompile
                    // throws, the exception leaves this method and no response is built.
                    root.Add(new XElement(ns + "Oof", new XElement(ns + "Status", "1")));
                }
            }
            else
            {
                // Abfragen (Get)
                var oofState = user.VacationEnabled
                    ? (user.VacationStartsAtUtc.HasValue || user.VacationExpiresAtUtc.HasValue ? "2" : "1")
                    : "0";

                // The state comes from the Principal passed in, not from a new read. Disabled
                // gives "0". Enabled with a start or an expiry time gives "2", for example an
                // expiry time alone. Enabled with neither time gives "1".
                var getElems = new XElement(ns + "Get",
                    new XElement(ns + "OofState", oofState));

                // StartTime and EndTime are sent only when set, using FormatEasTime on the stored
                // UTC values.
                if (user.VacationStartsAtUtc.HasValue)
                    getElems.Add(new XElement(ns + "StartTime", FormatEasTime(user.VacationStartsAtUtc.Value)));
                if (user.VacationExpiresAtUtc.HasValue)
                    getElems.Add(new XElement(ns + "EndTime", FormatEasTime(user.VacationExpiresAtUtc.Value)));

                // OofMessage is always sent as a single internal-scope message with BodyType TEXT,
                // and with an empty ReplyMessage when no body is stored.
                getElems.Add(new XElement(ns + "OofMessage",
                    new XElement(ns + "AppliesToInternal"),
                    new XElement(ns + "Enabled", user.VacationEnabled ? "1" : "0"),
                    new XElement(ns + "ReplyMessage", user.VacationBody ?? string.Empty),
                    new XElement(ns + "BodyType", "TEXT")));

                root.Add(new XElement(ns + "Oof",
                    new XElement(ns + "Status", "1"),
                    getElems));
            }
        }

        var doc = new XDocument(root);
        return doc;
    }

    /// <summary>
    /// Loads the principal again by id instead of trusting the caller's copy, so a principal that
    /// was deactivated or deleted in the meantime is never written. It returns null without saving
    /// in those cases. Otherwise it saves and returns the updated record, which the caller needs
    /// for the Sieve recompile.
    /// </summary>
    internal static async Task<Principal?> PatchVacationOnCurrentPrincipalAsync(
        IMailStore store,
        Guid principalId,
        bool enabled,
        string? body,
        DateTimeOffset? start,
        DateTimeOffset? end,
        CancellationToken ct)
    {
        var current = await store.GetPrincipalByIdAsync(principalId, ct);
        if (current is null || !current.IsActive || current.DeletedAtUtc.HasValue)
            return null;

        // The record's with-expression copies the current principal. The German default subject is
        // used only when no non-blank subject is stored. A null body keeps the old one, and the
        // start and expiry times are always overwritten, including with null.
        var updated = current with
        {
            VacationEnabled = enabled,
            VacationSubject = string.IsNullOrWhiteSpace(current.VacationSubject) ? "Automatische Antwort (Abwesend)" : current.VacationSubject,
            VacationBody = body ?? current.VacationBody,
            VacationStartsAtUtc = start,
            VacationExpiresAtUtc = end
        };

        await store.UpsertPrincipalAsync(updated, ct);
        return updated;
    }

    /// <summary>
    /// The folder order is mailboxes in the order the store returns them, then the four fixed
    /// folders, then shared calendars. The sync key hashes this order, so changing it changes every
    /// client's key. The extra capacity of 4 covers the fixed entries.
    /// </summary>
    private static async Task<List<EasFolderDescriptor>> BuildEasFolderListAsync(Principal user, IMailStore store, CancellationToken ct)
    {
        var mailbox = await store.ListMailboxesAsync(user.Id, ct);
        var folders = new List<EasFolderDescriptor>(mailbox.Count + 4);

        foreach (var m in mailbox)
        {
            // Interne Notizen-Spiegelordner und gelöschte Ordner werden nicht angezeigt.
            if (Evribex.Protocols.Notes.AppleImapNotesBridge.IsInternalNotesMirrorMailbox(m))
                continue;
            // The "__deleted_" name prefix marks retired mailboxes. FolderDelete also treats this
            // prefix as already deleted.
            if (m.Name.StartsWith("__deleted_", StringComparison.OrdinalIgnoreCase))
                continue;

            // Special uses not listed here fall back to the generic mail type, including None for
            // folders created by FolderCreate.
            var typeStr = m.SpecialUse switch
            {
                SpecialUseFolder.Drafts => "3",
                SpecialUseFolder.Sent => "5",
                SpecialUseFolder.Trash => "4",
                SpecialUseFolder.Inbox => "2",
                _ => "12" // Generic mail folder
            };

            // Ids use the form "mbx:" plus the Guid in N format, which is 32 hex digits with no
            // hyphens. Folders with no parent get "0" as their parent id.
            var parentIdStr = m.ParentId.HasValue ? $"mbx:{m.ParentId.Value:N}" : "0";
            folders.Add(new EasFolderDescriptor($"mbx:{m.Id:N}", parentIdStr, m.Name, typeStr));
        }

        // Feste Ordner für Kalender, Kontakte, Notizen und Aufgaben.
        folders.Add(new EasFolderDescriptor("cal:default", "0", "Kalender", "8"));    // 8 = Kalender
        folders.Add(new EasFolderDescriptor("card:default", "0", "Kontakte", "9"));  // 9 = Kontakte
        folders.Add(new EasFolderDescriptor("notes:default", "0", "Notizen", "10"));  // 10 = Notizen
        folders.Add(new EasFolderDescriptor("tasks:default", "0", "Aufgaben", "7"));   // 7 = Aufgaben

        // Freigegebene Kalender erscheinen als zusätzliche Kalenderordner auf oberster Ebene.
        var sharedCalendars = CurrentSharedCalendars.Value;
        // When no shared-calendar service is set in CurrentSharedCalendars, only own folders are
        // listed. Shared calendars get the id "cal:" plus their UrlSlug.
        if (sharedCalendars is not null)
        {
            var foreigns = await sharedCalendars.ListAsync(user, ct);
            foreach (var sh in foreigns)
                folders.Add(new EasFolderDescriptor(
                    $"cal:{sh.UrlSlug}", "0", sh.DisplayName, "13"));
        }

        return folders;
    }

    /// <summary>Deterministischer SyncKey für die Ordnerhierarchie.
    /// <para>
    /// Der Key wird aus dem aktuellen Ordnerbestand (Server-ID, ParentId, Anzeigename, Typ) per SHA-256 gebildet.
    /// Stimmt der Client-Key mit der aktuellen Ordnerdefinition überein, wird ein leeres Ergebnis zurückgegeben.
    /// </para>
    /// </summary>
    private static string ComputeFolderSyncKey(IReadOnlyList<EasFolderDescriptor> folders)
    {
        // Each folder is written as ServerId|ParentId|DisplayName|TypeCode; in sequence. For
        // example, the fixed calendar adds "cal:default|0|Kalender|8;". The key is "fh-" plus the
        // first 10 lowercase hex characters, which is 40 bits of the hash.
        var sb = new StringBuilder();
        foreach (var f in folders)
        {
            sb.Append(f.ServerId).Append('|').Append(f.ParentId).Append('|').Append(f.DisplayName).Append('|').Append(f.TypeCode).Append(';');
        }
        // SyncKey: <c>fh-</c> + 10 Hex-Zeichen von SHA-256.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()));
        var hex = Convert.ToHexStringLower(hash)[..10];
        return "fh-" + hex;
    }

    /// <summary>FolderSync — liefert die gesamte Hierarchie aller Ordner des Nutzers an das Handy.</summary>
    private static async Task<XDocument> HandleFolderSyncAsync(Principal user, XDocument reqXml, IMailStore store, CancellationToken ct)
    {
        XNamespace ns = EasWbxmlCodec.NsFolderHierarchy;
        // A missing SyncKey is treated as "0", the initial sync.
        var clientKey = reqXml.Descendants().FirstOrDefault(e => e.Name.LocalName == "SyncKey")?.Value?.Trim() ?? "0";

        var folders = await BuildEasFolderListAsync(user, store, ct);
        var serverKey = ComputeFolderSyncKey(folders);

        var root = new XElement(ns + "FolderSync");
        root.Add(new XElement(ns + "Status", "1"));
        root.Add(new XElement(ns + "SyncKey", serverKey));

        // When the client key is "0" or differs from the server key, every folder is sent again as
        // an Add, with no Delete entries. When the keys match, only Count 0 is sent. The new
        // server key is returned in both cases.
        var changesEl = new XElement(ns + "Changes");
        // Entspricht der SyncKey des Clients bereits der aktuellen Ordnerdefinition, wird keine erneute Hierarchie geliefert.
        if (clientKey == "0" || !string.Equals(clientKey, serverKey, StringComparison.Ordinal))
        {
            // Erstabbildung ODER der Ordnerbestand hat sich geändert: komplette Hierarchie liefern.
            changesEl.Add(new XElement(ns + "Count", folders.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            foreach (var f in folders)
            {
                changesEl.Add(new XElement(ns + "Add",
                    new XElement(ns + "ServerId", f.ServerId),
                    new XElement(ns + "ParentId", f.ParentId),
                    new XElement(ns + "DisplayName", f.DisplayName),
                    new XElement(ns + "Type", f.TypeCode)));
            }
        }
        else
        {
            // Der Client ist bereits auf dem aktuellen Stand.
            changesEl.Add(new XElement(ns + "Count", "0"));
        }
        root.Add(changesEl);

        return new XDocument(new XElement(root));
    }

    /// <summary>FolderCreate — Erstellung eines neuen Postfachs (Ordners) durch das Handy.</summary>
    private static async Task<XDocument> HandleFolderCreateAsync(Principal user, XDocument reqXml, IMailStore store, CancellationToken ct)
    {
        XNamespace ns = EasWbxmlCodec.NsFolderHierarchy;
        // The default name applies only when no DisplayName element exists. An empty element gives
        // an empty name after trimming.
        var displayName = reqXml.Descendants().FirstOrDefault(e => e.Name.LocalName == "DisplayName")?.Value?.Trim() ?? "Neuer Ordner";
        var parentIdStr = reqXml.Descendants().FirstOrDefault(e => e.Name.LocalName == "ParentId")?.Value?.Trim();
        Guid? parentId = null;
        // The parent is used only if its id parses, the mailbox exists and it belongs to this
        // user. Otherwise the folder is silently created at the top level.
        if (TryParseMailboxGuid(parentIdStr, out var pId))
        {
            var parent = await store.GetMailboxByIdAsync(pId, ct);
            if (parent is not null && parent.PrincipalId == user.Id)
                parentId = pId;
        }

        // Legt ein neues Postfach in der Datenbank an
        var mb = new Mailbox { PrincipalId = user.Id, Name = displayName, SpecialUse = SpecialUseFolder.None, ParentId = parentId };
        // The returned ServerId is built from mb.Id after the upsert, in the same "mbx:" N format
        // that the folder list uses.
        await store.UpsertMailboxAsync(mb, ct);

        // The key is computed after the insert, so it already includes the new folder and matches
        // the client's next FolderSync.
        var folders = await BuildEasFolderListAsync(user, store, ct);
        var syncKey = ComputeFolderSyncKey(folders);

        var root = new XElement(ns + "FolderCreate");
        root.Add(new XElement(ns + "Status", "1"));
        root.Add(new XElement(ns + "SyncKey", syncKey));
        root.Add(new XElement(ns + "ServerId", $"mbx:{mb.Id:N}"));

        return new XDocument(new XElement(root));
    }

    /// <summary>FolderUpdate — Umbenennen eines vorhandenen Ordners.</summary>
    private static async Task<XDocument> HandleFolderUpdateAsync(Principal user, XDocument reqXml, IMailStore store, CancellationToken ct)
    {
        XNamespace ns = EasWbxmlCodec.NsFolderHierarchy;
        var serverId = reqXml.Descendants().FirstOrDefault(e => e.Name.LocalName == "ServerId")?.Value?.Trim();
        var newName = reqXml.Descendants().FirstOrDefault(e => e.Name.LocalName == "DisplayName")?.Value?.Trim();

        // The rename happens only when the id parses, the new name is not blank, the mailbox
        // belongs to the user and it is not a protected system or mirror folder. In every case the
        // response has Status "1" and a freshly computed key.
        if (TryParseMailboxGuid(serverId, out var mbId) && !string.IsNullOrWhiteSpace(newName))
        {
            var mailbox = await store.GetMailboxByIdAsync(mbId, ct);
            if (mailbox is not null && mailbox.PrincipalId == user.Id &&
                !Evribex.Server.Services.SharedMailboxOperations.IsProtectedSystemOrMirrorMailbox(mailbox))
            {
                await store.UpsertMailboxAsync(mailbox with { Name = newName }, ct);
            }
        }

        var folders = await BuildEasFolderListAsync(user, store, ct);

        var root = new XElement(ns + "FolderUpdate");
        root.Add(new XElement(ns + "Status", "1"));
        root.Add(new XElement(ns + "SyncKey", ComputeFolderSyncKey(folders)));

        return new XDocument(new XElement(root));
    }

    /// <summary>FolderDelete — Entfernung eines Ordners (Soft-Delete).</summary>
    private static async Task<XDocument> HandleFolderDeleteAsync(
        Principal user,
        XDocument reqXml,
        IMailStore store,
        IMapiStore mapi,
        CancellationToken ct)
    {
        XNamespace ns = EasWbxmlCodec.NsFolderHierarchy;
        var serverId = reqXml.Descendants().FirstOrDefault(e => e.Name.LocalName == "ServerId")?.Value?.Trim();

        string status;
        // Because of short-circuit evaluation, the StartsWith check runs only after
        // TryParseMailboxGuid succeeds. Ids that are not mailboxes get "3" if TryResolveDavKind
        // recognises them, and "4" otherwise.
        if (!TryParseMailboxGuid(serverId, out var mbId) || !serverId!.StartsWith("mbx:", StringComparison.OrdinalIgnoreCase))
        {
            status = serverId != null && TryResolveDavKind(serverId, out _, out _) ? "3" : "4";
        }
        else
        {
            var mb = await store.GetMailboxByIdAsync(mbId, ct);
            // A missing mailbox, one owned by someone else, or one already retired with the
            // "__deleted_" prefix gives status "4".
            if (mb is null || mb.PrincipalId != user.Id || mb.Name.StartsWith("__deleted_", StringComparison.OrdinalIgnoreCase))
            {
                status = "4";
            }
            else
            {
                // Mailbox ids listed by OutlookSyncFolders count as active. Deleting them, or
                // deleting protected system or mirror folders, is refused with "3".
                var active = await Evribex.Protocols.Mapi.OutlookSyncFolders.MailboxIdsAsync(mapi, store, user.Id, ct);
                if (Evribex.Server.Services.SharedMailboxOperations.IsProtectedSystemOrMirrorMailbox(mb) || active.Contains(mb.Id))
                    status = "3";
                else
                {
                    // The folder is soft-retired rather than removed, and the active set is passed
                    // to the retire call.
                    await Evribex.Server.Services.SharedMailboxOperations.RetireFolderAsync(mb, store, ct, active);
                    status = "1";
                }
            }
        }

        // The key is computed after any retirement in every branch, so a successful delete returns
        // a key that no longer includes that folder.
        var folders = await BuildEasFolderListAsync(user, store, ct);
        var root = new XElement(ns + "FolderDelete");
        root.Add(new XElement(ns + "Status", status));
        root.Add(new XElement(ns + "SyncKey", ComputeFolderSyncKey(folders)));

        return new XDocument(new XElement(root));
    }
}
