using System.Text.Json;
using System.Text.Json.Nodes;

namespace Evribex.Server.Services.Identity;

/// <summary>
/// SCIM 2.0 (RFC 7643 / RFC 7644) primitives: well-known URNs, the standard error envelope, and
/// JSON navigation that is deliberately AOT-safe (no reflection-based object mapping). SCIM
/// documents are schema-dynamic, so they travel as <see cref="JsonObject"/> node trees rather
/// than fixed DTOs — the only place the server touches their shape directly is
/// <see cref="Scim.ApplyPatch"/>, which has to assign into arbitrary attribute paths.
/// </summary>
public static class Scim
{
    /// <summary>Core user schema URN.</summary>
    public const string UserSchema = "urn:ietf:params:scim:schemas:core:2.0:User";

    /// <summary>Core group schema URN.</summary>
    public const string GroupSchema = "urn:ietf:params:scim:schemas:core:2.0:Group";

    /// <summary>The standard SCIM enterprise-user extension (<c>manager</c>, <c>department</c>, …).</summary>
    public const string EnterpriseSchema = "urn:ietf:params:scim:schemas:extension:enterprise:2.0:User";

    /// <summary>The server's own user extension.</summary>
    public const string EvribexSchema = "urn:ietf:params:scim:schemas:extension:evribex:2.0:User";

    /// <summary>ListResponse message schema.</summary>
    public const string ListSchema = "urn:ietf:params:scim:api:messages:2.0:ListResponse";

    /// <summary>Error message schema.</summary>
    public const string ErrorSchema = "urn:ietf:params:scim:api:messages:2.0:Error";

    /// <summary>PatchOp message schema.</summary>
    public const string PatchSchema = "urn:ietf:params:scim:api:messages:2.0:PatchOp";

    /// <summary>The media type Entra and Okta expect on SCIM responses.</summary>
    public const string MediaType = "application/scim+json; charset=utf-8";

    /// <summary>
    /// Returns the actual (possibly differently-cased) key a JSON object uses for an attribute,
    /// since SCIM attribute names are case-insensitive and a PATCH path may arrive as
    /// <c>UserName</c>. <c>JsonObject</c>'s own indexer is case-sensitive on .NET, so every
    /// attribute read/write/remove in this file goes through <see cref="Get"/>,
    /// <see cref="Set"/> and <see cref="Remove"/> — preserving the key the object was created
    /// with rather than inventing a new canonical form.
    /// </summary>
    public static string? KeyOf(JsonObject obj, string name)
    {
        // An exact-case key wins. Otherwise the first case-insensitive match in object order is
        // returned.
        if (obj.ContainsKey(name))
        {
            return name;
        }

        foreach (KeyValuePair<string, JsonNode?> pair in obj)
        {
            if (string.Equals(pair.Key, name, StringComparison.OrdinalIgnoreCase))
            {
                return pair.Key;
            }
        }

        return null;
    }

    /// <summary>Reads an attribute the same way <see cref="Set"/> writes it (whatever casing is on file).</summary>
    public static JsonNode? Get(this JsonObject obj, string name)
    {
        string? key = KeyOf(obj, name);
        return key is null ? null : obj[key];
    }

    /// <summary>Writes an attribute under the key already on file, falling back to the canonical casing.</summary>
    public static void Set(JsonObject obj, string name, JsonNode? value)
    {
        // A new attribute is stored with the casing of the name as passed.
        obj[KeyOf(obj, name) ?? name] = value;
    }

    /// <summary>Removes an attribute regardless of the key casing it was stored under.</summary>
    public static void Remove(JsonObject obj, string name)
    {
        string? key = KeyOf(obj, name);
        if (key is not null)
        {
            obj.Remove(key);
        }
    }

    /// <summary>
    /// A scalar JSON value as a string, for comparing against SCIM values the IdP may have sent
    /// as JSON booleans or numbers rather than ISO-8601 text. Non-scalar nodes return
    /// <c>null</c>.
    /// </summary>
    public static string? Str(JsonNode? n)
    {
        string? s = null;
        bool b = false;
        long l = 0;
        double d = 0;
        // Tried in the order string, bool, long, double, so a whole number comes out as an integer
        // string rather than through double formatting. Invariant culture always gives a decimal
        // point, e.g. 1.5 becomes "1.5" under any server locale.
        return n is not JsonValue v ? null : v.TryGetValue<string>(out s) ? s : v.TryGetValue<bool>(out b) ? (b ? "true" : "false") : v.TryGetValue<long>(out l) ? l.ToString(System.Globalization.CultureInfo.InvariantCulture) : v.TryGetValue<double>(out d) ? d.ToString(System.Globalization.CultureInfo.InvariantCulture) : null;
    }

    /// <summary>
    /// A scalar JSON value as a boolean, accepting both the boolean and quoted-string forms SCIM
    /// IdPs send interchangeably for flags like <c>active</c>. Returns <c>null</c> when the
    /// node is absent or not recognisably boolean.
    /// </summary>
    public static bool? Bool(JsonNode? n)
    {
        if (n is not JsonValue v)
        {
            return null;
        }

        if (v.TryGetValue<bool>(out bool b))
        {
            return b;
        }

        // Surrounding whitespace and any letter case are accepted, e.g. " True " gives true. Forms
        // like "1" or "yes" give null.
        return v.TryGetValue<string>(out string? s) && bool.TryParse(s.Trim(), out bool p) ? p : null;
    }

    /// <summary>The RFC 7644 §3.12 error envelope every SCIM client parses.</summary>
    public static JsonObject Error(int status, string detail, string? scimType = null)
    {
        // The status is written as a string, e.g. 400 becomes "400".
        JsonObject error = new()
        {
            ["schemas"] = new JsonArray(ErrorSchema),
            ["status"] = status.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["detail"] = detail,
        };

        // When no scimType is given the member is left out entirely rather than written as null.
        if (scimType is not null)
        {
            error["scimType"] = scimType;
        }

        return error;
    }

    /// <summary>
    /// Splits a SCIM attribute path into schema/attribute/sub-attribute/bracket-filter parts:
    /// <c>emails[type eq "work"].value</c> becomes attr <c>emails</c> with a <c>type eq
    /// "work"</c> value filter and sub-attribute <c>value</c>; a bare <c>manager</c> is just an
    /// attr. A leading <c>urn:…:User:</c> segment is peeled off as the schema prefix. Throws
    /// <see cref="FormatException"/> on malformed paths — there is no recursive descent parser
    /// here because SCIM paths are at most one bracket deep in practice (RFC 7644 leaves deeper
    /// nesting undefined).
    /// </summary>
    public static AttrPath ParsePath(string path)
    {
        string p = path.Trim();
        string? schema = null;

        if (p.StartsWith("urn:", StringComparison.OrdinalIgnoreCase))
        {
            // Schema URNs contain colons, so the attribute is whatever follows the last colon
            // before any bracket. Colons inside a filter value are ignored. For example,
            // "urn:…:enterprise:2.0:User:manager" gives schema "urn:…:enterprise:2.0:User" and
            // attribute "manager".
            int bracket = p.IndexOf('[');
            string head = bracket >= 0 ? p[..bracket] : p;
            int colon = head.LastIndexOf(':');
            schema = p[..colon];
            p = p[(colon + 1)..];
        }

        ScimFilter? filter = null;
        string? sub = null;
        string attr;
        int open = p.IndexOf('[');
        if (open >= 0)
        {
            int close = p.IndexOf(']', open);
            if (close < 0)
            {
                throw new FormatException("Unclosed '[' in path.");
            }

            attr = p[..open];
            filter = ScimFilter.Parse(p[(open + 1)..close]);
            // Text after ']' is kept only when it starts with '.'. Anything else there is dropped.
            string after = p[(close + 1)..];
            if (after.StartsWith('.'))
            {
                sub = after[1..];
            }
        }
        else
        {
            // Without a bracket the path splits at the first dot, e.g. "name.givenName" gives
            // attribute "name" and sub-attribute "givenName".
            int dot = p.IndexOf('.');
            if (dot >= 0)
            {
                attr = p[..dot];
                sub = p[(dot + 1)..];
            }
            else
            {
                attr = p;
            }
        }

        return new AttrPath(schema, attr, filter, sub);
    }

    /// <summary>
    /// The object a path's attributes live in: the resource itself for the two core schemas,
    /// otherwise the matching extension under its schema URN — created on demand (and registered
    /// in <c>schemas</c>) only when <paramref name="create"/> is set, so a <c>remove</c> on an
    /// absent extension never materialises an empty one.
    /// </summary>
    private static JsonObject? Container(JsonObject resource, string? schema, bool create)
    {
        // A null schema means the path was unqualified, so it resolves on the resource itself.
        if (schema is null || schema.Equals(UserSchema, StringComparison.OrdinalIgnoreCase) || schema.Equals(GroupSchema, StringComparison.OrdinalIgnoreCase))
        {
            return resource;
        }

        if (Get(resource, schema) is JsonObject existing)
        {
            return existing;
        }

        // When create is false, an absent extension yields a detached empty object. A remove then
        // finds nothing and leaves the resource untouched.
        JsonObject ext = new();
        if (create)
        {
            resource[schema] = ext;
            // The URN is appended to "schemas" only when that array exists and does not already
            // list it, compared case-insensitively.
            if (Get(resource, "schemas") is JsonArray schemas && !schemas.Any(s => string.Equals(Str(s), schema, StringComparison.OrdinalIgnoreCase)))
            {
                schemas.Add(schema);
            }
        }

        return ext;
    }

    /// <summary>
    /// Applies a SCIM PatchOp body (RFC 7644 §3.5.2) to a resource document in place: each
    /// <c>{ "op", "path", "value" }</c> is add/replace/remove, and object values without a path
    /// merge attribute-by-attribute. Entra's form uppercases the op (<c>"Replace"</c>), hence the
    /// case-insensitive comparison. Throws <see cref="FormatException"/> on a malformed operation.
    /// </summary>
    public static void ApplyPatch(JsonObject resource, JsonArray operations)
    {
        foreach (JsonNode? node in operations)
        {
            // Entries that are not objects are skipped without error.
            if (node is not JsonObject op)
            {
                continue;
            }

            // A missing op becomes the empty string and fails the check below. The error message
            // shows the lowercased form.
            string kind = (Str(Get(op, "op")) ?? string.Empty).Trim().ToLowerInvariant();
            if (kind != "add" && kind != "replace" && kind != "remove")
            {
                throw new FormatException($"Unsupported op '{kind}'.");
            }

            string? path = Str(Get(op, "path"));
            // The value is cloned because a JsonNode can have only one parent. Attaching the
            // operation's own node to the resource would throw, and later reuse of the operation
            // document would see resource edits.
            JsonNode? value = Get(op, "value")?.DeepClone();

            if (string.IsNullOrWhiteSpace(path))
            {
                if (value is not JsonObject bag)
                {
                    if (kind == "remove")
                    {
                        throw new FormatException("Remove needs a path.");
                    }

                    throw new FormatException("Operation without path needs an object value.");
                }

                // The bag is copied to an array first, and each value is cloned because it is
                // still parented to the bag.
                foreach (KeyValuePair<string, JsonNode?> pair in bag.ToArray())
                {
                    ApplyOne(resource, kind, pair.Key, pair.Value?.DeepClone());
                }
            }
            else
            {
                ApplyOne(resource, kind, path, value);
            }
        }
    }

    /// <summary>Applies one add/replace/remove operation at a (possibly qualified/filtered) path.</summary>
    private static void ApplyOne(JsonObject resource, string kind, string path, JsonNode? value)
    {
        // A whole extension (e.g. "urn:…:enterprise:2.0:User" with an object value) is just a
        // bag of attributes: expand it into per-attribute operations against that schema.
        if (path.StartsWith("urn:", StringComparison.OrdinalIgnoreCase) && value is JsonObject bag && !path.Contains('['))
        {
            // Only these two extension URNs expand here. Any other URN path falls through to
            // ParsePath.
            if (path.Equals(EnterpriseSchema, StringComparison.OrdinalIgnoreCase) || path.Equals(EvribexSchema, StringComparison.OrdinalIgnoreCase))
            {
                JsonObject ext = Container(resource, path, create: true)!;
                foreach (KeyValuePair<string, JsonNode?> bagPair in bag.ToArray())
                {
                    ApplyOne(ext, kind, bagPair.Key, bagPair.Value?.DeepClone());
                }

                return;
            }
        }

        AttrPath parsed = ParsePath(path);
        // Only add and replace may create an extension container.
        JsonObject obj = Container(resource, parsed.Schema, create: kind != "remove")!;

        // A bracket filter selects (or, failing that, defines) the element(s) to modify within
        // a complex collection.
        if (parsed.ValueFilter is { } filter)
        {
            JsonArray? coll = Get(obj, parsed.Attr) as JsonArray;
            // Matches are snapshotted into a list, so removing elements below does not disturb the
            // enumeration.
            List<JsonObject> matched = coll?.OfType<JsonObject>().Where(filter.Matches).ToList() ?? [];

            if (kind == "remove")
            {
                if (coll is null)
                {
                    return;
                }

                foreach (JsonObject el in matched)
                {
                    if (parsed.Sub is null)
                    {
                        coll.Remove(el);
                    }
                    else
                    {
                        Remove(el, parsed.Sub);
                    }
                }

                return;
            }

            if (matched.Count == 0)
            {
                // RFC 7644 §3.5.2.1: an add/replace that matched nothing still creates the element,
                // seeded with the filter's own clause (`type eq "work"` yields `{"type": "work", ...}`).
                JsonObject tpl = filter.AsTemplate();
                if (parsed.Sub is not null)
                {
                    Set(tpl, parsed.Sub, value);
                }
                else if (value is JsonObject vmap)
                {
                    foreach (KeyValuePair<string, JsonNode?> f in vmap.ToArray())
                    {
                        Set(tpl, f.Key, f.Value?.DeepClone());
                    }
                }

                // Only one element may claim primary (RFC 7644 §3.5.2), so a freshly created
                // `type eq "work"` member does not become a second, contradictory primary email.
                if (parsed.Attr.Equals("emails", StringComparison.OrdinalIgnoreCase)
                    && Get(tpl, "type") is not null
                    && string.Equals(Str(Get(tpl, "type")), "work", StringComparison.OrdinalIgnoreCase)
                    && (coll?.Count is null or 0))
                {
                    tpl["primary"] = true;
                }

                // The collection is created only when missing. A non-array value under the
                // attribute is replaced by the new array.
                if (coll is null)
                {
                    coll = [];
                    Set(obj, parsed.Attr, coll);
                }

                coll.Add(tpl);
                return;
            }

            foreach (JsonObject el in matched)
            {
                if (parsed.Sub is not null)
                {
                    // Each matched element gets its own clone because one node cannot be attached
                    // under several parents.
                    Set(el, parsed.Sub, value?.DeepClone());
                }
                else if (value is JsonObject vmap)
                {
                    foreach (KeyValuePair<string, JsonNode?> f in vmap.ToArray())
                    {
                        Set(el, f.Key, f.Value?.DeepClone());
                    }
                }
            }

            return;
        }

        if (parsed.Sub is not null)
        {
            // A sub-attribute can sit next to a parent that is already an object or a collection
            // of objects (e.g. `emails.value`), so handle all three resolution shapes.
            JsonNode? parent = Get(obj, parsed.Attr);
            if (kind == "remove")
            {
                if (parent is JsonObject po)
                {
                    Remove(po, parsed.Sub);
                }
                else if (parent is JsonArray pa)
                {
                    // Removing a sub-attribute with no filter strips it from every object element,
                    // e.g. "emails.value" clears every email's value.
                    foreach (JsonObject el in pa.OfType<JsonObject>())
                    {
                        Remove(el, parsed.Sub);
                    }
                }
            }
            else if (parent is JsonArray pa)
            {
                // Likewise, add or replace writes the sub-attribute into every object element of
                // the collection.
                foreach (JsonObject el in pa.OfType<JsonObject>())
                {
                    Set(el, parsed.Sub, value?.DeepClone());
                }
            }
            else
            {
                // A missing or scalar parent is replaced by a new object. For example,
                // "name.givenName" on a user with no name yields {"name": {"givenName": …}}.
                JsonObject? po = parent as JsonObject;
                if (po is null)
                {
                    po = new JsonObject();
                    Set(obj, parsed.Attr, po);
                }

                Set(po, parsed.Sub, value);
            }

            return;
        }

        if (kind == "remove")
        {
            if (value is JsonArray items)
            {
                // Remove can carry a value array to subtract from a multi-valued (often a
                // `groups` membership set) attribute, matching by each item's `value` when it is
                // an object and by the item itself when it is a plain string — a shape IdPs that
                // nest `{"value": "group-id"}` elements under `groups` rely on.
                if (Get(obj, parsed.Attr) is JsonArray existing)
                {
                    // Object items match by their "value" and string items by themselves; null
                    // keys are dropped. For example, [{"value":"g1"},"g2"] gives {g1, g2},
                    // compared case-insensitively.
                    var ids = items.Select(x => Str(x is JsonObject o ? Get(o, "value") : x)).OfType<string>().ToHashSet(StringComparer.OrdinalIgnoreCase);
                    // The matches are copied to a list before removal. Only object elements are
                    // ever removed, so plain-string elements in the existing array stay.
                    foreach (JsonObject el in existing.OfType<JsonObject>().Where(el =>
                    {
                        string? v = Str(Get(el, "value"));
                        return v is not null && ids.Contains(v);
                    }).ToList())
                    {
                        existing.Remove(el);
                    }
                }
                else
                {
                    // A value array against an attribute that is not an array removes the
                    // attribute entirely.
                    Remove(obj, parsed.Attr);
                }
            }
            else
            {
                Remove(obj, parsed.Attr);
            }

            return;
        }

        // When the attribute is missing or not an array, this falls through and the array is
        // stored whole.
        if (kind == "add" && value is JsonArray addItems)
        {
            // `add` on a multi-valued attribute appends rather than replacing (RFC 7644 §3.5.2.1),
            // matched against any existing element by its `value` (the member's identity) so that
            // re-adding an already-present item does not duplicate it.
            if (Get(obj, parsed.Attr) is JsonArray current)
            {
                foreach (JsonNode? item in addItems)
                {
                    JsonObject? io = item as JsonObject;
                    string? key = Str(io is not null ? Get(io, "value") : item);
                    // An item without a usable key is always appended. Keys compare
                    // case-insensitively against both object and plain elements.
                    bool dup = key is not null && current.Any(c =>
                    {
                        JsonObject? co = c as JsonObject;
                        return string.Equals(Str(co is not null ? Get(co, "value") : c), key, StringComparison.OrdinalIgnoreCase);
                    });

                    if (!dup)
                    {
                        // The item is cloned because it still belongs to the operation's array.
                        current.Add(item?.DeepClone());
                    }
                }

                return;
            }
        }

        // A bare scalar `manager` should read as the object RFC 7644 expects on a SCIM resource
        // even when the IdP sent just the value.
        if (parsed.Attr.Equals("manager", StringComparison.OrdinalIgnoreCase) && value is JsonValue mv)
        {
            // For example, "manager": "123" is stored as {"value": "123"}, and a numeric 123
            // becomes the string "123". Object values are stored as sent.
            Set(obj, parsed.Attr, new JsonObject { ["value"] = Str(mv) });
        }
        else
        {
            // Add and replace both overwrite here. A null value stores JSON null rather than
            // removing the attribute.
            Set(obj, parsed.Attr, value);
        }
    }

    /// <summary>A parsed SCIM attribute path — see <see cref="ParsePath"/>.</summary>
    public sealed record AttrPath(string? Schema, string Attr, ScimFilter? ValueFilter, string? Sub);
}
