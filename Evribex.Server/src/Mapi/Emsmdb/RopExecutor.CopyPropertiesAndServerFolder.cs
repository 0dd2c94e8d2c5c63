/*
 * Copies a message's properties, and optionally its recipients and attachments, onto another
 * message object, and creates a server folder backed by a new DAV collection. Property tags are
 * translated from the source mailbox's ids to the target mailbox's ids before they are written.
 * Folder creation builds a unique slug, stores the collection and reads it back to get its id. It
 * then publishes a change event and invalidates the mailbox before looking the folder up by its
 * new key.
 */
using Evribex.Core;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Protocols.Mapi;
using Evribex.Protocols.Mapi.Wire;
using Evribex.Server.Mapi.Store;
using System.Text.Json;

namespace Evribex.Server.Mapi.Emsmdb;

public sealed partial class RopExecutor
{
    /// <summary>
    /// The filter tests each property's type. With noOverwrite, tags already on the target are
    /// skipped. With subObjects, recipients and attachments are replaced wholesale, not merged.
    /// </summary>
    private async Task CopyMessagePropertiesAsync(MessageObject from, MessageObject to, Func<ushort, bool>? filter, bool noOverwrite, bool subObjects, CancellationToken ct)
    {
        // Named properties are translated to the target mailbox's own ids before copying.
        var names = from.Props.All
            .Where(x => filter == null || filter(x.Type))
            .ToList();
        foreach (var copied in await TranslateNamedAsync(from.Logon.Mailbox, to.Logon.Mailbox, names, ct).ConfigureAwait(false))
        {
            if (noOverwrite && to.Props.Contains(copied.Tag)) continue;
            to.Props.Set(copied.Tag, copied.Value);
            // Each written property's id goes into ChangedIds, so the target records what was
            // touched.
            to.ChangedIds.Add(copied.Id);
        }
        if (!subObjects) return;
        // Existing recipients are dropped, and each copy keeps the source RowId and RecipientType.
        to.Recipients.Clear();
        foreach (var r in from.Recipients)
        {
            var copy = new MapiRecipient { RowId = r.RowId, RecipientType = r.RecipientType };
            foreach (var copied in await TranslateNamedAsync(from.Logon.Mailbox, to.Logon.Mailbox, r.Props.All.ToList(), ct).ConfigureAwait(false))
                copy.Props.Set(copied.Tag, copied.Value);
            to.Recipients.Add(copy);
        }
        to.RecipientsChanged = true;
        to.Attachments.Clear();
        // Attachments are renumbered from zero in source order: three attachments get 0, 1 and 2,
        // and NextAttachNumber becomes 3.
        uint next = 0;
        foreach (var a in from.Attachments)
        {
            var copy = new AttachmentObject
            {
                Logon = to.Logon, Message = to, AttachNumber = next++, IsNew = true,
                Dirty = true, DeferredContent = a.DeferredContent, EmbeddedEml = a.EmbeddedEml, Embedded = a.Embedded,
            };
            foreach (var copied in await TranslateNamedAsync(from.Logon.Mailbox, to.Logon.Mailbox,
                         a.Props.All.Where(x => x.Type is not (PropType.Error or PropType.Object)).ToList(),
                         ct).ConfigureAwait(false))
                copy.Props.Set(copied.Tag, copied.Value);
            // This is set after translation, so it overrides any AttachNumber carried over from
            // the source.
            copy.Props.Set(PropTags.AttachNumber, (int)copy.AttachNumber); // the §2.2.5.2.2 matching key
            to.Attachments.Add(copy);
        }
        to.NextAttachNumber = next;
        to.ChangedIds.Add(0x0E1B); // PidTagHasAttachments
    }

    private async Task<MapiFolder> CreateServerFolderAsync(MapiMailbox mailbox, MapiFolder parent, string name, CancellationToken ct)
    {
        const int MaxChildren = 500; // per-parent fan-out bound
        var siblings = await _mail.ListDavCollectionsAsync(mailbox.Owner.Id, cancellationToken: ct).ConfigureAwait(false);
        // The limit applies to the list fetched here without a kind argument; at 500 or more
        // entries, creation fails.
        if (siblings.Count >= MaxChildren) throw new RopException(0x477u);
        var kind = parent.Dav.Kind;
        // Lowercasing happens first, and every character other than an ASCII letter or digit
        // becomes '-': "Q3 Reports!" becomes "q3-reports-", then "q3-reports" after the trim.
        string slug = new(name.ToLowerInvariant().Select(c => char.IsAsciiLetterOrDigit(c) ? c : '-').ToArray());
        slug = slug.Trim('-');
        if (slug.Length == 0) slug = "folder";
        if (slug.Length > 48) slug = slug[..48];
        var baseSlug = slug;
        int suffix = 2;
        // Matching is case-insensitive. If "q3-reports" and "q3-reports-2" exist, the result is
        // "q3-reports-3".
        while (siblings.Any(s => s.Slug.Equals(slug, StringComparison.OrdinalIgnoreCase)))
            slug = $"{baseSlug}-{suffix++}";
        var created = new DavCollection { PrincipalId = mailbox.Owner.Id, Kind = kind, Slug = slug, DisplayName = name };
        await _mail.UpsertDavCollectionAsync(created, ct).ConfigureAwait(false);
        // The re-read supplies the stored row's Id; if no exact-case match is found, the unsaved
        // object is used.
        var row = (await _mail.ListDavCollectionsAsync(mailbox.Owner.Id, kind, ct).ConfigureAwait(false))
            .FirstOrDefault(c => c.Slug == slug) ?? created;
        var key = MapiMailbox.DavKey(row.Id); // the client-visible record key
        // Folders below a parent other than the IPM subtree record that parent's key.
        if (parent.Key != (await mailbox.GetSpecialAsync(MapiSpecialFolder.IpmSubtree, ct).ConfigureAwait(false)).Key)
            await _mapi.SetPropertiesAsync(mailbox.Owner.Id, key,
                [PropertyBag.Encode(new PropValue(0x7DF5001Fu, parent.Key))], ct).ConfigureAwait(false);
        _services.Events.Publish(new GroupwareChangedEvent(mailbox.Owner.Id, kind, slug)); // tables resync
        // Invalidating first lets the lookup see the new folder; the call throws if the folder is
        // still absent.
        mailbox.Invalidate();
        return await mailbox.GetFolderByKeyAsync(key, ct).ConfigureAwait(false) ?? throw new RopException(0x80004005u);
    }
}
