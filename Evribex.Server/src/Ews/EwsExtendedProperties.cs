/*
 * Stores EWS extended properties from item XML as MAPI properties in an IMapiStore, filed per
 * owner and object key, and reads them back as EWS values. Each property key becomes a 32-bit tag:
 * either a fixed tag, or a named-property id that is allocated per owner. The create, update,
 * load, copy and delete paths each fetch the store as an optional service. When the store is
 * absent they return early with nothing written, an empty result or false. The create and update
 * paths check all XML input and enforce a per-item property cap before they make any set or delete
 * call.
 */
using System.Xml.Linq;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Protocols.Ews;
using Evribex.Protocols.Mapi.Wire;

namespace Evribex.Server.Ews;

public static class EwsExtendedProperties
{
    /// <summary>
    /// Cap on distinct extended properties per item. The create path counts them by canonical key;
    /// the update path counts them by property id across everything already stored.
    /// </summary>
    private const int MaxExtendedPropertiesPerItem = 32;
    /// <summary>
    /// Property ids at or above this value are named ids allocated per owner, so CopyAsync must
    /// remap them between owners. Ids below it are copied unchanged.
    /// </summary>
    private const ushort NamedPropMin = 0x8000;

    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, so the key is "msg:" followed by 32 hex
    /// characters.
    /// </summary>
    public static string ObjectKeyForMessage(Guid messageId) => $"msg:{messageId:N}";

    public static string ObjectKeyForDav(Guid davId) => $"dav:{davId:N}";

    /// <summary>
    /// If the item carries a message, its key wins over a DAV entry. If it carries neither, the
    /// result is null.
    /// </summary>
    public static string? ObjectKeyOf(EwsResolvedItem item) => item.Message is { } m
        ? ObjectKeyForMessage(m.Id)
        : item.Dav is { } d ? ObjectKeyForDav(d.Id) : null;

    /// <summary>
    /// Collects every ExtendedFieldURI at any depth below the element. Unparseable URIs are skipped
    /// silently. Duplicates are removed by canonical key, ignoring case, and the first occurrence
    /// is kept. A null element gives an empty list.
    /// </summary>
    public static List<EwsExtendedFieldKey> ExtractFromXml(XElement? element)
    {
        if (element is null)
            return [];

        var result = new List<EwsExtendedFieldKey>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var node in element.Descendants().Where(e => e.Name.LocalName == "ExtendedFieldURI"))
        {
            var key = EwsExtendedProperty.TryParseFieldUri(node);
            if (key is null || !seen.Add(key.CanonicalKey))
                continue;
            result.Add(key);
        }

        return result;
    }

    /// <summary>
    /// Returns null for an unknown property type, or when the key has neither a tag nor a property
    /// set. An explicit PropertyTag takes priority over the set GUID. With create false, a named
    /// property never registered for this owner also gives null, so reads and deletes allocate no
    /// ids.
    /// </summary>
    private static async Task<(uint Tag, ushort PropType)?> ResolveTagAsync(
        IMapiStore mapi,
        Guid ownerId,
        EwsExtendedFieldKey key,
        bool create,
        CancellationToken ct)
    {
        if (!EwsExtendedProperty.TryGetMapiType(key.PropertyType, out var pt))
            return null;
        if (key.PropertyTag is { } tag)
            return (PropType.Tag(tag, pt), pt);
        if (key.PropertySetGuid is not { } set)
            return null;
        var propId = await mapi.GetNamedPropertyIdAsync(ownerId, set, key.PropertyId, key.PropertyName, create, ct).ConfigureAwait(false);
        return propId is { } p ? (PropType.Tag(p, pt), pt) : null;
    }

    /// <summary>
    /// Parses every ExtendedProperty child first and throws on the first invalid one, so bad input
    /// fails before any store write. The cap is checked next, and then all tags are resolved and
    /// written in a single SetPropertiesAsync call.
    /// </summary>
    public static async Task SaveFromCreateAsync(
        EwsContext ctx,
        Guid ownerId,
        string objectKey,
        XElement itemElement)
    {
        var nodes = EwsXml.Children(itemElement, "ExtendedProperty").ToList();
        if (nodes.Count == 0)
            return;

        var parsed = new List<EwsExtendedPropertyValue>(nodes.Count);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var node in nodes)
        {
            var (value, err) = EwsExtendedProperty.ParseExtendedProperty(node);
            if (value is null)
                throw new EwsError("ErrorInvalidExtendedPropertyValue", err ?? "Invalid ExtendedProperty.");
            // A duplicate key counts once toward the cap, but its row stays in parsed and is still
            // written.
            seen.Add(value.Key.CanonicalKey);
            parsed.Add(value);
        }

        // For example, 33 distinct keys throw ErrorQuotaExceeded, while 40 nodes that share 32
        // distinct keys pass.
        if (seen.Count > MaxExtendedPropertiesPerItem)
            throw new EwsError("ErrorQuotaExceeded", $"At most {MaxExtendedPropertiesPerItem} extended properties per item are allowed.");

        // Validation and the quota check run before this point, so invalid input still throws even
        // without a store.
        var mapi = ctx.OptionalService<IMapiStore>();
        if (mapi is null)
            return;

        var toWrite = new List<MapiStoredProperty>(parsed.Count);
        foreach (var row in parsed)
        {
            // With create true, a named id is allocated on first use. A null result therefore
            // means an unsupported type, or a key with no tag and no set.
            var resolved = await ResolveTagAsync(mapi, ownerId, row.Key, create: true, ctx.Ct).ConfigureAwait(false);
            if (resolved is null)
                throw new EwsError("ErrorInvalidExtendedProperty", "Could not allocate named property id.");
            toWrite.Add(new MapiStoredProperty(
                resolved.Value.Tag,
                EwsExtendedProperty.EncodeMapiBytes(resolved.Value.PropType, row.Value!)));
        }

        if (toWrite.Count > 0)
            await mapi.SetPropertiesAsync(ownerId, objectKey, toWrite, ctx.Ct).ConfigureAwait(false);
    }

    /// <summary>Applies wire delta; returns true when something was persisted.</summary>
    public static async Task<bool> ApplyUpdatesAsync(
        EwsContext ctx,
        Guid ownerId,
        string objectKey,
        IReadOnlyList<XElement> updates)
    {
        // Only updates with a direct ExtendedFieldURI child are handled here; other field updates
        // are left to the caller.
        var extUpdates = updates.Where(u => u.Elements().Any(c => c.Name.LocalName == "ExtendedFieldURI")).ToList();
        if (extUpdates.Count == 0)
            return false;

        var mapi = ctx.OptionalService<IMapiStore>();
        if (mapi is null)
            return false;

        // activePropIds holds property ids without their type bits. It covers every stored
        // property on the object and is kept in step with deletes and sets to enforce the cap.
        var existing = await mapi.GetPropertiesAsync(ownerId, objectKey, ctx.Ct).ConfigureAwait(false);
        var activePropIds = existing.Select(p => PropType.IdOf(p.Tag)).ToHashSet();
        var toSet = new List<MapiStoredProperty>();
        var toDelete = new HashSet<uint>();

        foreach (var update in extUpdates)
        {
            var fieldUri = update.Elements().FirstOrDefault(c => c.Name.LocalName == "ExtendedFieldURI");
            var key = EwsExtendedProperty.TryParseFieldUri(fieldUri);
            if (key is null)
                throw new EwsError("ErrorInvalidExtendedProperty", "Invalid ExtendedFieldURI in UpdateItem.");

            // A delete resolves without allocating, so an unregistered named property has nothing
            // to delete. Besides the resolved tag, it deletes every stored tag with the same id,
            // such as the same property stored under a different type.
            if (update.Name.LocalName == "DeleteItemField")
            {
                var resolved = await ResolveTagAsync(mapi, ownerId, key, create: false, ctx.Ct).ConfigureAwait(false);
                if (resolved is not null)
                {
                    toDelete.Add(resolved.Value.Tag);
                    var propId = PropType.IdOf(resolved.Value.Tag);
                    foreach (var p in existing.Where(p => PropType.IdOf(p.Tag) == propId))
                        toDelete.Add(p.Tag);
                    activePropIds.Remove(propId);
                }

                continue;
            }

            // The first child that is not the URI is the field container, and it must hold the
            // ExtendedProperty payload.
            var fieldNode = update.Elements().FirstOrDefault(e => e.Name.LocalName != "ExtendedFieldURI");
            var payload = fieldNode is not null ? EwsXml.Child(fieldNode, "ExtendedProperty") : null;
            if (payload is null)
                throw new EwsError("ErrorInvalidExtendedPropertyValue", "ExtendedProperty payload missing in UpdateItem.");

            var (parsed, err) = EwsExtendedProperty.ParseExtendedProperty(payload);
            if (parsed is null)
                throw new EwsError("ErrorInvalidExtendedPropertyValue", err ?? "Invalid ExtendedProperty value.");

            var resolvedTag = await ResolveTagAsync(mapi, ownerId, parsed.Key, create: true, ctx.Ct).ConfigureAwait(false);
            if (resolvedTag is null)
                throw new EwsError("ErrorInvalidExtendedProperty", "Could not allocate named property id.");

            // The cap is checked after adding the id. Overwriting an id that is already stored
            // leaves the count unchanged. With 32 stored ids, one new id makes 33 and throws,
            // while a same-id overwrite stays at 32.
            var newPropId = PropType.IdOf(resolvedTag.Value.Tag);
            activePropIds.Add(newPropId);
            if (activePropIds.Count > MaxExtendedPropertiesPerItem)
                throw new EwsError("ErrorQuotaExceeded", $"At most {MaxExtendedPropertiesPerItem} extended properties per item are allowed.");
            // Cancels an earlier delete of this exact tag in the same request, so delete-then-set
            // keeps the new value. Same-id tags of other types stay marked for deletion.
            toDelete.Remove(resolvedTag.Value.Tag);
            toSet.Add(new MapiStoredProperty(
                resolvedTag.Value.Tag,
                EwsExtendedProperty.EncodeMapiBytes(resolvedTag.Value.PropType, parsed.Value!)));
        }

        // Deletes run before sets, so removing other-type variants of an id cannot erase the value
        // just set for that id.
        if (toDelete.Count > 0)
            await mapi.DeletePropertiesAsync(ownerId, objectKey, toDelete, ctx.Ct).ConfigureAwait(false);
        if (toSet.Count > 0)
            await mapi.SetPropertiesAsync(ownerId, objectKey, toSet, ctx.Ct).ConfigureAwait(false);

        // True when at least one delete or set call was made. Every validation error in the loop
        // throws before either call.
        return toDelete.Count > 0 || toSet.Count > 0;
    }

    /// <summary>Loads wire-decodable values for requested canonical extended keys (canonical key → parsed wire value).</summary>
    public static async Task<Dictionary<string, EwsExtendedPropertyValue>> LoadAsync(
        EwsContext ctx,
        Guid ownerId,
        string objectKey,
        IReadOnlyList<EwsExtendedFieldKey> requestedKeys)
    {
        if (requestedKeys.Count == 0)
            return new Dictionary<string, EwsExtendedPropertyValue>();

        // Delegates to the batch loader with a single key. An object with no decodable requested
        // value has no batch entry, so an empty map is returned.
        var batch = await LoadBatchAsync(ctx, ownerId, [objectKey], requestedKeys).ConfigureAwait(false);
        return batch.TryGetValue(objectKey, out var map) ? map : new Dictionary<string, EwsExtendedPropertyValue>();
    }

    /// <summary>Resolves the requested keys and loads the properties of all objects in one bulk call. Returns objectKey → canonical-key → parsed wire value.</summary>
    public static async Task<Dictionary<string, Dictionary<string, EwsExtendedPropertyValue>>> LoadBatchAsync(
        EwsContext ctx,
        Guid ownerId,
        IReadOnlyCollection<string> objectKeys,
        IReadOnlyList<EwsExtendedFieldKey> requestedKeys)
    {
        // Objects with no matching decodable value get no entry at all.
        var result = new Dictionary<string, Dictionary<string, EwsExtendedPropertyValue>>(StringComparer.Ordinal);
        if (objectKeys.Count == 0 || requestedKeys.Count == 0)
            return result;
        var mapi = ctx.OptionalService<IMapiStore>();
        if (mapi is null)
            return result;

        // Several requested keys can resolve to one tag, so each tag keeps a list, and every key
        // in it gets its own entry under its own canonical key.
        var tagToKeys = new Dictionary<uint, List<(EwsExtendedFieldKey Key, ushort PropType)>>();
        foreach (var key in requestedKeys)
        {
            // Keys that cannot be resolved without allocating are skipped. If none resolve, the
            // method returns before reading any properties.
            var resolved = await ResolveTagAsync(mapi, ownerId, key, create: false, ctx.Ct).ConfigureAwait(false);
            if (resolved is { } r)
            {
                if (!tagToKeys.TryGetValue(r.Tag, out var list))
                {
                    list = [];
                    tagToKeys[r.Tag] = list;
                }

                list.Add((key, r.PropType));
            }
        }

        if (tagToKeys.Count == 0)
            return result;

        // One bulk read covers every object key.
        var bulk = await mapi.GetPropertiesAsync(ownerId, objectKeys, ctx.Ct).ConfigureAwait(false);
        foreach (var (objectKey, stored) in bulk)
        {
            Dictionary<string, EwsExtendedPropertyValue>? perObject = null;
            foreach (var p in stored)
            {
                // A stored tag includes its type bits, so a value stored under a different type
                // than the one requested does not match.
                if (!tagToKeys.TryGetValue(p.Tag, out var matches))
                    continue;
                foreach (var (key, propType) in matches)
                {
                    var decoded = EwsExtendedProperty.DecodeMapiBytes(propType, p.Value);
                    // A value that cannot be decoded is skipped, not treated as an error.
                    if (decoded is null)
                        continue;
                    // Created only on the first decoded match, with canonical keys compared
                    // ignoring case.
                    perObject ??= new Dictionary<string, EwsExtendedPropertyValue>(StringComparer.OrdinalIgnoreCase);
                    perObject[key.CanonicalKey] = new EwsExtendedPropertyValue(key, decoded);
                }
            }

            if (perObject is not null)
                result[objectKey] = perObject;
        }

        return result;
    }

    /// <summary>
    /// Copies every stored property from the source object to the destination object. Within one
    /// owner, named ids mean the same thing, so tags are written unchanged. Across owners, each
    /// named id is translated through the source owner's name map into an id looked up or allocated
    /// for the destination.
    /// </summary>
    public static async Task CopyAsync(EwsContext ctx, Guid srcOwnerId, string srcKey, Guid dstOwnerId, string dstKey)
    {
        var mapi = ctx.OptionalService<IMapiStore>();
        if (mapi is null)
            return;
        var props = await mapi.GetPropertiesAsync(srcOwnerId, srcKey, ctx.Ct).ConfigureAwait(false);
        if (props.Count == 0)
            return;

        if (srcOwnerId == dstOwnerId)
        {
            await mapi.SetPropertiesAsync(dstOwnerId, dstKey, props, ctx.Ct).ConfigureAwait(false);
            return;
        }

        var nameMap = await mapi.ListNamedPropertiesAsync(srcOwnerId, ctx.Ct).ConfigureAwait(false);
        var srcNamed = nameMap.ToDictionary(n => n.PropId);
        var remapped = new List<MapiStoredProperty>(props.Count);
        foreach (var p in props)
        {
            var pid = PropType.IdOf(p.Tag);
            var pt = PropType.Of(p.Tag);
            // A named id missing from the source map is dropped, as is one whose destination
            // lookup returns null. The type bits are kept when the tag is rebuilt.
            if (pid >= NamedPropMin && srcNamed.TryGetValue(pid, out var named))
            {
                var dstId = await mapi.GetNamedPropertyIdAsync(dstOwnerId, named.PropertySet, named.Lid, named.Name, create: true, ctx.Ct).ConfigureAwait(false);
                if (dstId is { } did)
                    remapped.Add(new MapiStoredProperty(PropType.Tag(did, pt), p.Value));
            }
            else if (pid < NamedPropMin)
            {
                remapped.Add(p);
            }
        }

        if (remapped.Count > 0)
            await mapi.SetPropertiesAsync(dstOwnerId, dstKey, remapped, ctx.Ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads all stored tags of the object, extended or not, and deletes them in one call. An
    /// object with no properties needs no delete call.
    /// </summary>
    public static async Task DeleteAllAsync(EwsContext ctx, Guid ownerId, string objectKey)
    {
        var mapi = ctx.OptionalService<IMapiStore>();
        if (mapi is null)
            return;
        var props = await mapi.GetPropertiesAsync(ownerId, objectKey, ctx.Ct).ConfigureAwait(false);
        if (props.Count == 0)
            return;
        await mapi.DeletePropertiesAsync(ownerId, objectKey, props.Select(p => p.Tag).ToList(), ctx.Ct).ConfigureAwait(false);
    }
}
