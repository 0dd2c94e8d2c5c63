/*
 * Serves the JMAP address-book and contact-card methods for the caller's own account and for
 * accounts that share address books with them, turning each call into reads and writes on stored
 * DAV collections and vCard items. Most handlers first build a View through LoadAsync, which
 * resolves the addressed account, lists its books with the caller's access, and indexes the cards
 * held in the readable ones. The card state string comes from a snapshot of the readable books.
 * The book state is derived from the JSON each book renders to. Card writes all pass through
 * WriteAsync, which maps JSContact back to vCard text, checks permissions and limits, and stores
 * one copy per target book; the set methods then reload the View to report the new state.
 */
using System.Text;
using System.Text.Json.Nodes;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Protocols.Calendar;
using Evribex.Protocols.Contacts;
using Evribex.Protocols.Jmap;
using Evribex.Server.Services;
using E = Evribex.Protocols.Jmap.JmapJson;

namespace Evribex.Server.Jmap;

/// <summary>
/// JMAP for Contacts (RFC 9610): the AddressBook and ContactCard types over
/// the same address-book store as CardDAV. A card keeps its vCard in the
/// stored item; the JSContact form is a view produced by the mapper.
/// </summary>
public sealed class JmapContactsExtension : JmapGroupwareBase, IJmapExtension
{
    /// <summary>
    /// Capability names advertised in the session. Methods ties every method except parse to the
    /// first one; parse belongs to the second.
    /// </summary>
    public const string CapContacts = "urn:ietf:params:jmap:contacts";
    public const string CapParse = "urn:ietf:params:jmap:contacts:parse";

    /// <summary>Upper bound on the media bytes one card write may embed.</summary>
    public const long MaxMediaBytes = 12 * 1024 * 1024;

    /// <summary>
    /// Passed to StandardGet as the book property list; it holds the same keys that BookJson emits.
    /// </summary>
    private static readonly string[] BookProps =
    ["id", "name", "description", "sortOrder", "isDefault", "isSubscribed", "shareWith", "myRights"];

    /// <summary>
    /// All dependencies go to the shared groupware base, which exposes the Store, Sharing and Prefs
    /// members used throughout this class.
    /// </summary>
    public JmapContactsExtension(IMailStore store, IMailEventBus bus, SharingService sharing,
        JmapCollectionPrefs prefs) : base(store, bus, sharing, prefs)
    {
    }

    /// <summary>
    /// These overrides tell the base class which collection kind and share kind this extension
    /// handles. ShareKind is also passed here to permission normalisation and to grant listing when
    /// a book is destroyed.
    /// </summary>
    protected override DavCollectionKind DavKind => DavCollectionKind.AddressBook;
    protected override ShareResourceKind ShareKind => ShareResourceKind.AddressBook;

    /// <summary>
    /// Both capabilities are advertised together. ContributeAccountsAsync fills in each one for
    /// every account it adds.
    /// </summary>
    public IReadOnlyCollection<string> Capabilities { get; } = [CapContacts, CapParse];

    /// <summary>
    /// The switch in InvokeAsync handles exactly these ten names and throws unknownMethod for any
    /// other name.
    /// </summary>
    public IReadOnlyDictionary<string, string> Methods { get; } = new Dictionary<string, string>
    {
        ["AddressBook/get"] = CapContacts,
        ["AddressBook/changes"] = CapContacts,
        ["AddressBook/set"] = CapContacts,
        ["ContactCard/get"] = CapContacts,
        ["ContactCard/changes"] = CapContacts,
        ["ContactCard/query"] = CapContacts,
        ["ContactCard/queryChanges"] = CapContacts,
        ["ContactCard/set"] = CapContacts,
        ["ContactCard/copy"] = CapContacts,
        ["ContactCard/parse"] = CapParse,
    };

    /// <summary>
    /// ContactCard is the only type name LookupBlobAsync answers for; any other type name gets an
    /// empty list.
    /// </summary>
    public IReadOnlyCollection<string> BlobTypeNames { get; } = ["ContactCard"];

    /// <summary>
    /// Adds the caller's own account as personal and marks it primary for both capabilities. Each
    /// owner who shares address books with the caller gets a non-personal account, and each such
    /// account receives both capability objects.
    /// </summary>
    public async Task ContributeAccountsAsync(JmapSessionBuilder session, CancellationToken ct)
    {
        var accountId = AccountIdOf(session.User);
        // A null maxAddressBooksPerCard advertises no limit on how many books a card may sit in,
        // and WriteAsync accepts any number of target books. Only the own account advertises
        // mayCreateAddressBook true.
        session.Account(accountId, session.User.Name, isPersonal: true).Capabilities[CapContacts] = new JsonObject
        {
            ["maxAddressBooksPerCard"] = null,
            ["mayCreateAddressBook"] = true,
        };
        session.Account(accountId, session.User.Name, isPersonal: true).Capabilities[CapParse] = new JsonObject();
        session.PrimaryAccounts[CapContacts] = accountId;
        session.PrimaryAccounts[CapParse] = accountId;
        // A shared account is made writable only when the grant includes Write.
        // mayCreateAddressBook is false there because BookSetAsync refuses book creation outside
        // the caller's own account.
        foreach (var (owner, perms) in await SharingOwnersAsync(session.User, ct))
        {
            var account = session.Account(AccountIdOf(owner), owner.Name, isPersonal: false);
            if (perms.HasFlag(SharePermissions.Write))
                account.IsReadOnly = false;
            account.Capabilities[CapContacts] = new JsonObject
            {
                ["maxAddressBooksPerCard"] = null,
                ["mayCreateAddressBook"] = false,
            };
            account.Capabilities[CapParse] = new JsonObject();
        }
    }

    /// <summary>The address books of the addressed account and the cards in
    /// the readable ones.</summary>
    private async Task<View> LoadAsync(Principal user, string? accountId, CancellationToken ct)
    {
        // Callers that must not fail (GetStatesAsync and the two blob lookups) catch
        // JmapMethodException around this. The method handlers let it propagate as the call's
        // error.
        var owner = await ResolveAccountAsync(user, accountId, ct);
        var books = await CollectionsAsync(user, owner, ct);
        // Only readable books feed the card index. CreateCardAsync derives card ids from the uid
        // through DavJmapIndex.IdForUid, and an object's Copies become its addressBookIds, so one
        // card can appear in several books.
        var cards = await DavJmapIndex.LoadAsync(
            Store, books.Where(b => b.CanRead), null, ct);
        return new View(owner, AccountIdOf(owner), books, cards);
    }

    /// <summary>
    /// Computes both states without loading any card data: the book state from each book's rendered
    /// JSON, and the card state from a snapshot of the readable books.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, string>> GetStatesAsync(
        Principal user, string? accountId, CancellationToken ct)
    {
        // If the account cannot be resolved, the result is an empty map, not an error.
        try
        {
            var owner = await ResolveAccountAsync(user, accountId, ct);
            var books = await CollectionsAsync(user, owner, ct);
            return new Dictionary<string, string>
            {
                ["AddressBook"] = CollectionState(books.Select(b => (b.Id, BookJson(user, b)))),
                ["ContactCard"] = DavJmapIndex.SnapshotOf(books.Where(b => b.CanRead)).Encode(),
            };
        }
        catch (JmapMethodException)
        {
            return new Dictionary<string, string>();
        }
    }

    /// <summary>
    /// Renders one book as the caller sees it. Per-user preferences and the caller's rights are
    /// part of the output, and CollectionState is built from these objects. So a change to the
    /// caller's sort order, subscription or sharing also changes the AddressBook state.
    /// </summary>
    private JsonObject BookJson(Principal user, DavCollectionAccess b)
    {
        var pref = Prefs.Get(user.Id, b.Collection.Id);
        var owner = b.IsOwner(user);
        JsonObject? shareWith = null;
        // Only the owner or a user with manage rights sees the grants; everyone else gets a null
        // shareWith. Each grant is normalised for address books and rendered with mayDelete false.
        if (owner || b.CanManage)
        {
            shareWith = new JsonObject();
            foreach (var (principalId, permissions) in DirectGrants(b))
                shareWith[principalId] = Rights(SharePermissionEvaluator.Normalize(ShareKind, permissions), false);
        }
        // isDefault is true only for the owner, and only when the slug is "default". The same slug
        // forces mayDelete false, which matches BookSetAsync refusing to destroy that book or any
        // book the caller does not own.
        return new JsonObject
        {
            ["id"] = b.Id,
            ["name"] = b.Collection.DisplayName,
            ["description"] = string.IsNullOrEmpty(b.Collection.Description) ? null : b.Collection.Description,
            ["sortOrder"] = pref.SortOrder,
            ["isDefault"] = owner && b.Collection.Slug == "default",
            ["isSubscribed"] = pref.IsSubscribed,
            ["shareWith"] = shareWith,
            ["myRights"] = Rights(b.Rights, owner && b.Collection.Slug != "default"),
        };
    }

    /// <summary>
    /// Maps permission flags to the four right booleans. mayDelete is not read from the flags; the
    /// caller decides it.
    /// </summary>
    private static JsonObject Rights(SharePermissions p, bool mayDelete) => new()
    {
        ["mayRead"] = p.HasFlag(SharePermissions.Read),
        ["mayWrite"] = p.HasFlag(SharePermissions.Write),
        ["mayShare"] = p.HasFlag(SharePermissions.Share),
        ["mayDelete"] = mayDelete,
    };

    /// <summary>
    /// Reverses Rights for shareWith input. A missing or false right adds nothing, mayDelete is
    /// ignored, and mayWrite also adds DeleteObject. Example: {mayRead:true, mayWrite:true} gives
    /// Read | Write | DeleteObject.
    /// </summary>
    private static SharePermissions FromRights(JsonObject r)
    {
        var p = SharePermissions.None;
        if (E.Bool(r, "mayRead") == true) p |= SharePermissions.Read;
        if (E.Bool(r, "mayWrite") == true) p |= SharePermissions.Write | SharePermissions.DeleteObject;
        if (E.Bool(r, "mayShare") == true) p |= SharePermissions.Share;
        return p;
    }

    /// <summary>
    /// Builds the JSContact view from the primary copy's vCard and refers to a photo by the
    /// Sha256Hex of its bytes. OpenBlobAsync and LookupBlobAsync match blob ids against that same
    /// hash, which is how a media blobId leads back to the photo.
    /// </summary>
    private static JsonObject CardJson(DavJmapObject o)
    {
        var j = JsContactMapper.ToJsContact(o.Primary.RawData, o.Created, o.Updated,
            photo => E.Sha256Hex(photo));
        // The JMAP id and the book membership are not stored in the vCard, so they are added here.
        // Every copy's book is set to true.
        j["id"] = o.Id;
        var books = new JsonObject();
        foreach (var (book, _) in o.Copies)
            books[book.Id] = true;
        j["addressBookIds"] = books;
        return j;
    }

    /// <summary>
    /// Serves a card photo as a blob. It scans every readable card, decodes its vCard, and returns
    /// the first non-empty photo whose hash equals the blob id, ignoring case. It returns null when
    /// the account cannot be loaded or no photo matches.
    /// </summary>
    public async Task<JmapBlobContent?> OpenBlobAsync(
        Principal user, string? accountId, string blobId, CancellationToken ct)
    {
        View view;
        try
        {
            view = await LoadAsync(user, accountId, ct);
        }
        catch (JmapMethodException)
        {
            return null;
        }
        // The scan is linear in the number of readable cards, and each card's vCard is parsed on
        // every call.
        foreach (var o in view.Cards.Values)
        {
            var photo = VCardContact.Parse(o.Primary.RawData).Photo;
            if (photo is { Length: > 0 } && E.Sha256Hex(photo).Equals(blobId, StringComparison.OrdinalIgnoreCase))
            {
                return new JmapBlobContent(photo, VCardContact.Parse(o.Primary.RawData).PhotoMimeType);
            }
        }
        return null;
    }

    /// <summary>
    /// Returns the ids of all cards whose photo hashes to the blob id, so several cards that share
    /// one image all appear.
    /// </summary>
    public async Task<IReadOnlyList<string>> LookupBlobAsync(
        Principal user, string? accountId, string typeName, string blobId, CancellationToken ct)
    {
        if (typeName != "ContactCard")
            return [];
        View view;
        try
        {
            view = await LoadAsync(user, accountId, ct);
        }
        catch (JmapMethodException)
        {
            return [];
        }
        return view.Cards.Values
            .Where(o => VCardContact.Parse(o.Primary.RawData).Photo is { Length: > 0 } photo &&
                        E.Sha256Hex(photo).Equals(blobId, StringComparison.OrdinalIgnoreCase))
            .Select(o => o.Id)
            .ToList();
    }

    /// <summary>
    /// Dispatches one method call. Most branches load a fresh View, so results reflect the store at
    /// call time. Only ContactCard/copy can return more than one response.
    /// </summary>
    public async Task<IReadOnlyList<JmapResponse>> InvokeAsync(
        string method, JsonObject args, JmapCallContext ctx)
    {
        switch (method)
        {
            case "AddressBook/get":
            {
                var view = await LoadAsync(ctx.User, E.Str(args, "accountId"), ctx.Ct);
                // The state is computed from the same JSON that is returned, so a get and its
                // state agree.
                var books = view.Books.ToDictionary(b => b.Id, b => BookJson(ctx.User, b));
                return [new(method, E.StandardGet(view.AccountId,
                    CollectionState(books.Select(kv => (kv.Key, kv.Value))), books, args,
                    BookProps))];
            }
            case "AddressBook/changes":
            {
                var view = await LoadAsync(ctx.User, E.Str(args, "accountId"), ctx.Ct);
                var currentBooks = view.Books.Select(b => (b.Id, BookJson(ctx.User, b))).ToList();
                var since = E.Str(args, "sinceState") ??
                    throw new JmapMethodException("invalidArguments", "sinceState is required.");
                // A null from CollectionChanges means the old state cannot be related to the
                // current books; it is reported as cannotCalculateChanges.
                var changes = CollectionChanges(since, currentBooks) ??
                    throw new JmapMethodException("cannotCalculateChanges");
                var result = E.StandardChanges(view.AccountId, since, CollectionState(currentBooks),
                    changes.Created, changes.Updated, changes.Destroyed, args);
                // A null updatedProperties tells the client that any property of an updated book
                // may have changed.
                result["updatedProperties"] = null;
                return [new(method, result)];
            }
            case "AddressBook/set":
                return [new(method, await BookSetAsync(args, ctx))];

            case "ContactCard/get":
            {
                var view = await LoadAsync(ctx.User, E.Str(args, "accountId"), ctx.Ct);
                // Every readable card is rendered and handed to StandardGet together with args.
                var objs = view.Cards.ToDictionary(kv => kv.Key, kv => CardJson(kv.Value));
                var state = DavJmapIndex.SnapshotOf(view.Readable).Encode();
                // Ids may be creation references from earlier calls in the request, so they are
                // resolved first. This happens on a deep clone, which leaves the caller's args
                // object unchanged. A null entry is resolved as an empty string.
                if (args["ids"] is JsonArray ids)
                {
                    var resolved = new JsonArray(ids.Select(i =>
                        (JsonNode?)Resolve(ctx, i?.GetValue<string>() ?? "")).ToArray());
                    args = (JsonObject)args.DeepClone();
                    args["ids"] = resolved;
                }
                return [new(method, E.StandardGet(view.AccountId, state, objs, args))];
            }
            case "ContactCard/changes":
            {
                var view = await LoadAsync(ctx.User, E.Str(args, "accountId"), ctx.Ct);
                var since = E.Str(args, "sinceState") ??
                    throw new JmapMethodException("invalidArguments", "sinceState is required.");
                // A null result from ChangesAsync means the changes since that state cannot be
                // computed.
                var changes = await DavJmapIndex.ChangesAsync(
                    Store, view.Readable, view.Cards, since, null, ctx.Ct) ??
                    throw new JmapMethodException("cannotCalculateChanges");
                return [new(method, E.StandardChanges(view.AccountId, since,
                    DavJmapIndex.SnapshotOf(view.Readable).Encode(),
                    changes.Created, changes.Updated, changes.Destroyed, args))];
            }
            case "ContactCard/query":
            {
                var view = await LoadAsync(ctx.User, E.Str(args, "accountId"), ctx.Ct);
                // Query returns rendered cards that already passed the filter. StandardQuery
                // applies sorting through CompareCards, plus paging.
                var cards = Query(view, args, ctx.Ct);
                return [new(method, E.StandardQuery(view.AccountId,
                    DavJmapIndex.SnapshotOf(view.Readable).Encode(), cards, args, CompareCards))];
            }
            case "ContactCard/queryChanges":
            {
                var view = await LoadAsync(ctx.User, E.Str(args, "accountId"), ctx.Ct);
                // Recomputes the whole current result list. Changes are looked up only when a
                // sinceQueryState is given and differs from the current state. ChangesAsync may
                // itself return null, which also leaves changes null.
                var state = DavJmapIndex.SnapshotOf(view.Readable).Encode();
                var cards = Query(view, args, ctx.Ct);
                var ids = E.IdList(E.StandardQuery(view.AccountId, state, cards, args, CompareCards)["ids"]);
                // Both created and updated card ids are passed as changed ids, and destroyed ids
                // are passed separately.
                var since = E.Str(args, "sinceQueryState");
                (List<string> Created, List<string> Updated, List<string> Destroyed)? changes = since == null || since == state
                    ? null
                    : await DavJmapIndex.ChangesAsync(Store, view.Readable, view.Cards, since, null, ctx.Ct);
                return [new(method, E.StandardQueryChanges(view.AccountId, state, ids, args,
                    a => changes.HasValue
                        ? ([.. changes.Value.Created, .. changes.Value.Updated], changes.Value.Destroyed)
                        : ((IReadOnlyCollection<string>, IReadOnlyCollection<string>)?)null))];
            }
            case "ContactCard/set":
                return [new(method, await CardSetAsync(args, ctx))];
            case "ContactCard/copy":
                // Copy builds its own response list because it may append a ContactCard/set
                // response for destroying the originals.
                return await CardCopyAsync(args, ctx);
            case "ContactCard/parse":
                return [new(method, await ParseAsync(args, ctx))];
        }
        throw new JmapMethodException("unknownMethod");
    }

    // ---- AddressBook/set --------------------------------------------------

    private async Task<JsonObject> BookSetAsync(JsonObject args, JmapCallContext ctx)
    {
        // Runs creates, then updates, then destroys against one View loaded up front. Created
        // books are added to view.Books and recorded in ctx, so later updates and destroys in the
        // same call can name them by creation id.
        var view = await LoadAsync(ctx.User, E.Str(args, "accountId"), ctx.Ct);
        var state = CollectionState(view.Books.Select(b => (b.Id, BookJson(ctx.User, b))));
        // ifInState is compared with the state from before any change. A mismatch rejects the
        // whole call.
        if (E.Str(args, "ifInState") is { } ifInState && ifInState != state)
            throw new JmapMethodException("stateMismatch");
        // If CountSetOps gives more than 500, the whole call is rejected before anything is
        // written.
        if (CountSetOps(args) > 500)
            throw new JmapMethodException("requestTooLarge");
        // Book creation is allowed only when the addressed account is the caller's own.
        var isOwnAccount = view.Owner.Id == ctx.User.Id;
        var created = new JsonObject();
        var updated = new JsonObject();
        var destroyed = new JsonArray();
        var notCreated = new JsonObject();
        var notUpdated = new JsonObject();
        var notDestroyed = new JsonObject();

        foreach (var (cid, node) in args["create"] as JsonObject ?? new JsonObject())
        {
            if (!isOwnAccount)
            {
                notCreated[cid] = E.SetError("forbidden", "Address books can only be created in your own account.");
                continue;
            }
            // A missing name, a name of only whitespace, and a create entry that is not an object
            // all get the same error.
            if (node is not JsonObject obj || string.IsNullOrWhiteSpace(E.Str(obj, "name")))
            {
                notCreated[cid] = E.SetError("invalidProperties", "name is required.", new JsonArray("name"));
                continue;
            }
            // The first server-set property found rejects the entry. The break only leaves this
            // inner loop; the ContainsKey check below is what skips the entry.
            foreach (var p in new[] { "id", "isDefault", "myRights" })
            {
                if (obj.ContainsKey(p))
                {
                    notCreated[cid] = E.SetError("invalidProperties", p + " is server-set.", new JsonArray(p));
                    break;
                }
            }
            if (notCreated.ContainsKey(cid))
                continue;
            // The new book belongs to the caller. It gets a slug from NewSlug, the trimmed name,
            // an empty description when none is given, and a fixed Color value.
            var collection = new DavCollection
            {
                PrincipalId = ctx.User.Id,
                Kind = DavCollectionKind.AddressBook,
                Slug = NewSlug("jmap"),
                DisplayName = E.Str(obj, "name")!.Trim(),
                Description = E.Str(obj, "description") ?? "",
                Color = "#2563EB",
            };
            await Store.UpsertDavCollectionAsync(collection, ctx.Ct);
            // The stored row is read back by slug to get the id the store assigned. If the read
            // returns null, the in-memory object is used.
            var stored = await Store.GetDavCollectionBySlugAsync(ctx.User.Id, DavCollectionKind.AddressBook,
                collection.Slug, ctx.Ct) ?? collection;
            // The creator holds all permissions, normalised for address books.
            var book = new DavCollectionAccess(ctx.User, stored,
                SharePermissionEvaluator.Normalize(ShareKind, SharePermissions.All));
            // Sort order defaults to 0 and subscription defaults to true when the create does not
            // give them.
            await Prefs.UpdateAsync(ctx.User.Id, stored.Id, e =>
            {
                e.SortOrder = E.Long(obj, "sortOrder") ?? 0;
                e.IsSubscribed = E.Bool(obj, "isSubscribed") ?? true;
            }, ctx.Ct);
            // If applying shareWith fails, the new collection is deleted again and the entry
            // reports the sharing error.
            if (obj["shareWith"] is JsonObject shareWith &&
                await ApplyShareWithAsync(ctx.User, book, shareWith, FromRights, ctx.Ct) is { } err)
            {
                notCreated[cid] = err;
                await Store.DeleteDavCollectionAsync(stored.Id, ctx.Ct);
                continue;
            }
            // Adding the book to the View lets later updates and destroys in this call find it,
            // and RecordCreated lets them name it by creation id.
            view.Books.Add(book);
            ctx.RecordCreated(cid, book.Id);
            var json = BookJson(ctx.User, book);
            // The created result echoes only values the server set or defaulted, taken from a
            // fresh rendering of the book.
            created[cid] = new JsonObject
            {
                ["id"] = book.Id,
                ["isDefault"] = false,
                ["myRights"] = json["myRights"]!.DeepClone(),
                ["sortOrder"] = json["sortOrder"]!.DeepClone(),
                ["isSubscribed"] = json["isSubscribed"]!.DeepClone(),
            };
            Changed(book);
        }

        // Each update applies the patch to the book's current JSON and compares before with after.
        // A path patch and a whole-property replace therefore go through the same checks.
        foreach (var (key, node) in args["update"] as JsonObject ?? new JsonObject())
        {
            var id = Resolve(ctx, key);
            var book = view.Books.FirstOrDefault(x => x.Id == id);
            if (book == null)
            {
                // Errors are keyed by the resolved id, not by the reference the client sent.
                notUpdated[id] = E.SetError("notFound");
                continue;
            }
            if (node is not JsonObject patch)
            {
                notUpdated[id] = E.SetError("invalidPatch");
                continue;
            }
            var before = BookJson(ctx.User, book);
            var after = E.ApplyPatch(before, patch, out var patchError);
            if (after == null)
            {
                notUpdated[id] = E.SetError("invalidPatch", patchError);
                continue;
            }
            // Patching a server-set property to a different value is rejected. Patching it to its
            // current value passes, because only a difference is detected.
            var serverSet = new[] { "id", "isDefault", "myRights" }
                .FirstOrDefault(k => !JsonNode.DeepEquals(before[k], after[k]));
            if (serverSet != null)
            {
                notUpdated[id] = E.SetError("invalidProperties", serverSet + " is server-set.",
                    new JsonArray(serverSet));
                continue;
            }
            // The collection is written only when name or description changed, and only the owner
            // or a manager may do it. The with expression copies the stored collection, so its
            // other fields stay as they were.
            if (!JsonNode.DeepEquals(before["name"], after["name"]) ||
                !JsonNode.DeepEquals(before["description"], after["description"]))
            {
                if (!book.IsOwner(ctx.User) && !book.CanManage)
                {
                    notUpdated[id] = E.SetError("forbidden", "Only the owner may rename the address book.");
                    continue;
                }
                var name = E.Str(after, "name") ?? "";
                // The name is checked after trimming, so a whitespace-only name is refused.
                if (name.Trim().Length == 0)
                {
                    notUpdated[id] = E.SetError("invalidProperties", "name must not be empty.", new JsonArray("name"));
                    continue;
                }
                await Store.UpsertDavCollectionAsync(book.Collection with
                {
                    DisplayName = name.Trim(),
                    Description = E.Str(after, "description") ?? "",
                }, ctx.Ct);
            }
            // Sharing is reapplied only when shareWith changed; a patch that sets it to null
            // passes null on. If this fails, a rename done above has already been stored.
            if (!JsonNode.DeepEquals(before["shareWith"], after["shareWith"]) &&
                await ApplyShareWithAsync(ctx.User, book, after["shareWith"] as JsonObject,
                    FromRights, ctx.Ct) is { } err)
            {
                notUpdated[id] = err;
                continue;
            }
            // Sort order and subscription are per-user preferences, so any user who can see the
            // book may change them without manage rights. A missing value keeps the current one.
            await Prefs.UpdateAsync(ctx.User.Id, book.Collection.Id, e =>
            {
                e.SortOrder = E.Long(after, "sortOrder") ?? e.SortOrder;
                e.IsSubscribed = E.Bool(after, "isSubscribed") ?? e.IsSubscribed;
            }, ctx.Ct);
            // A null value reports success with no further server-changed properties.
            updated[id] = null;
            Changed(book);
        }

        // Unless this flag is true, a book that still holds items is refused rather than
        // destroyed.
        var removeContents = E.Bool(args, "onDestroyRemoveContents") ?? false;
        foreach (var node in args["destroy"] as JsonArray ?? new JsonArray())
        {
            var id = Resolve(ctx, node?.GetValue<string>() ?? "");
            var book = view.Books.FirstOrDefault(x => x.Id == id);
            if (book == null)
            {
                notDestroyed[id] = E.SetError("notFound");
                continue;
            }
            // Only the owner may destroy a book, and never the one with slug "default". Shared
            // users get forbidden whatever rights they hold.
            if (!book.IsOwner(ctx.User) || book.Collection.Slug == "default")
            {
                notDestroyed[id] = E.SetError("forbidden", "This address book cannot be destroyed.");
                continue;
            }
            // Only the item count is used here, to decide whether the book is empty.
            var items = await Store.ListDavItemsAsync(book.Collection.Id, false, ctx.Ct);
            if (items.Count > 0 && !removeContents)
            {
                notDestroyed[id] = E.SetError("addressBookHasContents");
                continue;
            }
            // After the collection is deleted, the owner's grants whose ResourceId equals the slug
            // (ignoring case) are removed, and then the stored preferences for the collection.
            await Store.DeleteDavCollectionAsync(book.Collection.Id, ctx.Ct);
            foreach (var grant in Sharing.ListGrantsByOwner(ctx.User.Id, ShareKind)
                         .Where(g => string.Equals(g.ResourceId, book.Collection.Slug, StringComparison.OrdinalIgnoreCase)))
                await Sharing.RemoveGrantAsync(grant.Id, ctx.User, ctx.Ct);
            await Prefs.RemoveCollectionAsync(book.Collection.Id, ctx.Ct);
            view.Books.Remove(book);
            destroyed.Add(id);
            Changed(book);
        }

        // The new state is computed from a reload of the store, not from the View changed above.
        var reloaded = await LoadAsync(ctx.User, view.AccountId, ctx.Ct);
        return SetResponse(view.AccountId, state,
            CollectionState(reloaded.Books.Select(b => (b.Id, BookJson(ctx.User, b)))),
            created, updated, destroyed, notCreated, notUpdated, notDestroyed);
    }

    // ---- ContactCard/set --------------------------------------------------

    private async Task<JsonObject> CardSetAsync(JsonObject args, JmapCallContext ctx)
    {
        // Runs the same create, update and destroy order as BookSetAsync on one View. Unlike the
        // book creates, cards created here are not added to view.Cards.
        var view = await LoadAsync(ctx.User, E.Str(args, "accountId"), ctx.Ct);
        var state = DavJmapIndex.SnapshotOf(view.Readable).Encode();
        if (E.Str(args, "ifInState") is { } ifInState && ifInState != state)
            throw new JmapMethodException("stateMismatch");
        if (CountSetOps(args) > 500)
            throw new JmapMethodException("requestTooLarge");
        var created = new JsonObject();
        var updated = new JsonObject();
        var destroyed = new JsonArray();
        var notCreated = new JsonObject();
        var notUpdated = new JsonObject();
        var notDestroyed = new JsonObject();

        foreach (var (cid, node) in args["create"] as JsonObject ?? new JsonObject())
        {
            // A create entry that is not a JSON object is rejected without reaching
            // CreateCardAsync.
            if (node is not JsonObject card)
            {
                notCreated[cid] = E.SetError("invalidArguments");
                continue;
            }
            var (ok, err) = await CreateCardAsync(view, card, ctx);
            if (err != null)
                notCreated[cid] = err;
            else
            {
                // The new card's id is recorded so later calls in the request can refer to it by
                // creation id.
                ctx.RecordCreated(cid, E.Str(ok!, "id"));
                created[cid] = ok;
            }
        }

        foreach (var (key, node) in args["update"] as JsonObject ?? new JsonObject())
        {
            var id = Resolve(ctx, key);
            if (!view.Cards.TryGetValue(id, out var obj))
            {
                notUpdated[id] = E.SetError("notFound");
                continue;
            }
            if (node is not JsonObject patch)
            {
                notUpdated[id] = E.SetError("invalidPatch");
                continue;
            }
            // The patch is applied to the card's full current rendering, and the whole result is
            // written back. Properties the patch leaves alone come from the current vCard as
            // mapped to JSContact.
            var before = CardJson(obj);
            var after = E.ApplyPatch(before, patch, out var patchError);
            if (after == null)
            {
                notUpdated[id] = E.SetError("invalidPatch", patchError);
                continue;
            }
            // Changing either uid or id is refused. The error always names uid, even when only id
            // changed.
            if (!JsonNode.DeepEquals(before["uid"], after["uid"]) || !JsonNode.DeepEquals(before["id"], after["id"]))
            {
                notUpdated[id] = E.SetError("invalidProperties", "uid and id cannot change.", new JsonArray("uid"));
                continue;
            }
            // WriteAsync returns null on success or a SetError object that is reported as is.
            if (await WriteAsync(view, obj, after, ctx) is { } err)
                notUpdated[id] = err;
            else
                updated[id] = null;
        }

        foreach (var node in args["destroy"] as JsonArray ?? new JsonArray())
        {
            var id = Resolve(ctx, node?.GetValue<string>() ?? "");
            if (!view.Cards.TryGetValue(id, out var obj))
            {
                notDestroyed[id] = E.SetError("notFound");
                continue;
            }
            // A card is removed from every readable book that holds it, and only if the caller may
            // remove items from all of them; otherwise nothing is deleted.
            if (obj.Copies.Any(c => !c.Access.CanRemoveItems))
            {
                notDestroyed[id] = E.SetError("forbidden", "No permission to delete this card.");
                continue;
            }
            foreach (var (book, item) in obj.Copies)
            {
                await Store.DeleteDavItemAsync(book.Collection.Id, item.HrefName, null, ctx.Ct);
                Changed(book);
            }
            view.Cards.Remove(id);
            destroyed.Add(id);
        }

        // The state is reread after all the writes, as in BookSetAsync.
        var reloaded = await LoadAsync(ctx.User, view.AccountId, ctx.Ct);
        return SetResponse(view.AccountId, state, DavJmapIndex.SnapshotOf(reloaded.Readable).Encode(),
            created, updated, destroyed, notCreated, notUpdated, notDestroyed);
    }

    /// <summary>PUT the Card into every copy's book, remove it from the ones
    /// dropped, and record all of them; ContactCard creation and update both
    /// land here.</summary>
    private async Task<JsonObject?> WriteAsync(View view, DavJmapObject obj, JsonObject card, JmapCallContext ctx)
    {
        // The targets are the keys of addressBookIds whose value is JSON true, with creation
        // references resolved; an entry set to false is dropped. Example: {"b1":true,"b2":false}
        // targets only b1.
        var targets = ((card["addressBookIds"] as JsonObject) ?? new JsonObject())
            .Where(kv => (kv.Value as JsonValue)?.GetValue<bool>() == true)
            .Select(kv => Resolve(ctx, kv.Key))
            .ToHashSet(StringComparer.Ordinal);
        // An empty target set is refused, so every card stays in at least one book.
        if (targets.Count == 0)
            return E.SetError("invalidProperties",
                "A card must be in at least one address book.", new JsonArray("addressBookIds"));
        var destinations = new List<DavCollectionAccess>();
        // All targets are checked before any write. The first unknown or read-only book aborts the
        // whole write.
        foreach (var t in targets)
        {
            var b = view.Books.FirstOrDefault(x => x.Id == t);
            if (b == null)
                return E.SetError("invalidProperties", $"Unknown address book '{t}'.", new JsonArray("addressBookIds"));
            if (!b.CanWrite)
                return E.SetError("forbidden", "No permission to write to this address book.");
            destinations.Add(b);
        }
        // Copies in books that are no longer targeted are removed after the writes, which requires
        // remove rights in each such book.
        var removals = obj.Copies.Where(c => !targets.Contains(c.Access.Id)).ToList();
        if (removals.Any(r => !r.Access.CanRemoveItems))
            return E.SetError("forbidden", "No permission to remove the card from an address book.");
        var blobs = new Dictionary<string, (byte[] Bytes, string Type)>(StringComparer.OrdinalIgnoreCase);
        // A single budget of MaxMediaBytes covers all media of the card. Each read may use what is
        // left, and the bytes read are then subtracted. Example: a first image of 8 MiB leaves 4
        // MiB for the rest.
        long mediaBudget = MaxMediaBytes;
        foreach (var m in ((card["media"] as JsonObject) ?? new JsonObject()).Select(kv => kv.Value).OfType<JsonObject>())
        {
            // A media entry without a blobId, or a call context without a blob service, is
            // skipped. Otherwise the blob is looked up first in the caller's own account and then
            // in the card's account.
            var blobId = ctx.ResolveId(E.Str(m, "blobId"));
            if (blobId == null || ctx.Service == null) continue;
            var photo = await ctx.Service.OpenBlobAsync(ctx.User, AccountIdOf(ctx.User), blobId, ctx.Ct)
                     ?? await ctx.Service.OpenBlobAsync(ctx.User, view.AccountId, blobId, ctx.Ct);
            // A blob id used by several media entries is read and charged against the budget once.
            if (photo != null && !blobs.ContainsKey(blobId))
            {
                byte[] bytes;
                try
                {
                    bytes = await photo.ReadAllBytesAsync(ctx.Ct, mediaBudget);
                }
                catch (JmapBlobTooLargeException)
                {
                    return E.SetError("tooLarge",
                        $"Media of a card may have at most {MaxMediaBytes} octets.", new JsonArray("media"));
                }
                mediaBudget -= bytes.Length;
                blobs[blobId] = (bytes, photo.Type);
            }
            // The resolved id is written back even when the blob could not be opened, so the
            // mapper sees real ids rather than creation references.
            m["blobId"] = blobId;
        }
        // A card with existing copies passes its current vCard to the mapper. A new card, which
        // has no copies, passes null.
        var previousData = obj.Copies.Count > 0 ? obj.Primary.RawData : null;
        // The callback hands the mapper the bytes and type read above, or null for a blob not
        // read. On failure the mapper returns null with a message and the offending property
        // names.
        var vcard = JsContactMapper.FromJsContact(card, previousData,
            blobId => blobs.TryGetValue(blobId, out var b) ? b : null,
            out var message, out var properties);
        if (vcard == null)
            return E.SetError("invalidProperties", message,
                properties == null ? null : E.ToArray(properties));
        var parsed = VCardContact.Parse(vcard);
        // The secondary text joins the first email, the organisation and the first phone with " ·
        // " and skips blank parts. Example: an email E and phone P with no organisation give "E ·
        // P".
        var secondary = string.Join(" · ", new[]
        {
            parsed.Emails.FirstOrDefault()?.Value,
            parsed.Organization,
            parsed.Phones.FirstOrDefault()?.Value,
        }.Where(s => !string.IsNullOrWhiteSpace(s)));
        // Limits are checked for every destination before any copy is written, so a limit failure
        // stores nothing. When the book has no copy, FirstOrDefault yields a default tuple whose
        // Item is null.
        foreach (var b in destinations)
        {
            var violation = await DavResourceLimits.CheckPutAsync(Store, b.Owner, b.Collection.Id,
                obj.Copies.FirstOrDefault(c => c.Access.Id == b.Id).Item, vcard.Length, ctx.Ct);
            // ResourceTooLarge maps to tooLarge, and any other violation maps to overQuota.
            if (violation == DavLimitViolation.ResourceTooLarge)
                return E.SetError("tooLarge", "The card exceeds 16777216 octets.");
            if (violation != DavLimitViolation.None)
                return E.SetError("overQuota", "The contact storage of the account is full.");
        }
        foreach (var b in destinations)
        {
            // An existing copy keeps its href and item id. A new copy gets an href derived from
            // the uid and a fresh version-7 Guid.
            var existing = obj.Copies.FirstOrDefault(c => c.Access.Id == b.Id).Item;
            var href = existing?.HrefName ?? DavJmapIndex.HrefFor(obj.Uid, ".vcf");
            var item = new DavResourceItem
            {
                Id = existing?.Id ?? Guid.CreateVersion7(),
                CollectionId = b.Collection.Id,
                PrincipalId = b.Owner.Id,
                HrefName = href,
                Uid = obj.Uid,
                ETag = "\"pending\"",
                ContentType = "text/vcard; charset=utf-8",
                RawData = vcard,
                Summary = parsed.DisplayName,
                SecondaryText = secondary,
            };
            // The third argument is true only for a book that had no copy of this card.
            var (stored, _) = await Store.PutDavItemAsync(item, null, existing == null, ctx.Ct);
            if (!stored)
            {
                // A href already in use by a different UID: suffix it.
                item = item with { HrefName = Guid.CreateVersion7().ToString("N") + ".vcf" };
                // The random href is tried once. If that also fails, serverFail is returned, while
                // copies already written to earlier destinations in this loop stay stored.
                var (again, _) = await Store.PutDavItemAsync(item, null, true, ctx.Ct);
                if (!again)
                    return E.SetError("serverFail", "Could not store the card.");
            }
            // The recorded change is the new length minus the old copy's length. Example:
            // replacing a 3000-character copy with 2000 records -1000, and a new copy records its
            // full length.
            DavResourceLimits.Record(b.Owner.Id, vcard.Length - (existing?.RawData.Length ?? 0));
            Changed(b);
        }
        // Removals run only after all destinations were written, and each affected book is marked
        // changed.
        foreach (var (copy, item) in removals)
        {
            await Store.DeleteDavItemAsync(copy.Collection.Id, item.HrefName, null, ctx.Ct);
            Changed(copy);
        }
        // Null tells both callers that every copy was written.
        return null;
    }

    /// <summary>ContactCard/copy: copies cards from another account and, on
    /// request, destroys the originals afterwards.</summary>
    private async Task<IReadOnlyList<JmapResponse>> CardCopyAsync(
        JsonObject args, JmapCallContext ctx)
    {
        // fromAccountId is required. Both accounts are loaded with the caller's access, so reading
        // the source and creating in the target each follow the caller's rights.
        var fromId = E.Str(args, "fromAccountId") ?? throw new JmapMethodException("invalidArguments", "fromAccountId is required.");
        var from = await LoadAsync(ctx.User, fromId, ctx.Ct);
        var to = await LoadAsync(ctx.User, E.Str(args, "accountId"), ctx.Ct);
        // The comparison uses the resolved account ids, so two spellings of the same account are
        // also refused.
        if (from.AccountId == to.AccountId) throw new JmapMethodException("invalidArguments", "fromAccountId and accountId must differ.");
        // Both state checks use states from before any change; a mismatch on either account aborts
        // the whole call.
        var fromState = DavJmapIndex.SnapshotOf(from.Readable).Encode();
        if (E.Str(args, "ifFromInState") is { } ifFromInState && ifFromInState != fromState)
            throw new JmapMethodException("stateMismatch");
        var oldState = DavJmapIndex.SnapshotOf(to.Readable).Encode();
        if (E.Str(args, "ifInState") is { } ifInState && ifInState != oldState)
            throw new JmapMethodException("stateMismatch");
        var created = new JsonObject();
        var notCreated = new JsonObject();
        var copiedSources = new List<string>();
        var cp = args["create"] as JsonObject ?? new JsonObject();
        // Each create entry must name, by id, an existing readable card in the source account;
        // otherwise it gets notFound.
        foreach (var (cid, node) in cp)
        {
            if (node is not JsonObject o || E.Str(o, "id") is not { } srcId ||
                !from.Cards.TryGetValue(srcId, out var src))
            {
                notCreated[cid] = E.SetError("notFound");
                continue;
            }
            // The source is rendered without its id and book membership, and then every other
            // property of the entry overrides it. addressBookIds given in the entry choose the
            // target books; without them CreateCardAsync picks a writable book. The uid is kept,
            // so a target that already holds that uid yields alreadyExists.
            var card = CardJson(src);
            card.Remove("id");
            card.Remove("addressBookIds");
            foreach (var (key, value) in o)
                if (key != "id")
                    card[key] = value?.DeepClone();
            var (ok, err) = await CreateCardAsync(to, card, ctx);
            if (err != null)
                notCreated[cid] = err;
            else
            {
                ctx.RecordCreated(cid, E.Str(ok!, "id"));
                created[cid] = ok;
                copiedSources.Add(srcId);
            }
        }
        // The target is reloaded so newState reflects the created cards.
        to = await LoadAsync(ctx.User, to.AccountId, ctx.Ct);
        var result = new JsonObject
        {
            ["fromAccountId"] = from.AccountId,
            ["accountId"] = to.AccountId,
            ["oldState"] = oldState,
            ["newState"] = DavJmapIndex.SnapshotOf(to.Readable).Encode(),
            ["created"] = created.Count > 0 ? created : null,
            ["notCreated"] = notCreated.Count > 0 ? notCreated : null,
        };
        var responses = new List<JmapResponse> { new("ContactCard/copy", result) };
        // Only cards copied successfully are destroyed, through a normal CardSetAsync on the
        // source account, with destroyFromIfInState passed as its ifInState. A method error there
        // is appended as an error response, and the copy result stays intact.
        if (E.Bool(args, "onSuccessDestroyOriginal") == true && copiedSources.Count > 0)
        {
            var destroyArgs = new JsonObject
            {
                ["accountId"] = from.AccountId,
                ["destroy"] = E.ToArray(copiedSources),
            };
            if (E.Str(args, "destroyFromIfInState") is { } dfifs)
                destroyArgs["ifInState"] = dfifs;
            try
            {
                responses.Add(new("ContactCard/set", await CardSetAsync(destroyArgs, ctx)));
            }
            catch (JmapMethodException ex)
            {
                responses.Add(new("error", ex.ToJson()));
            }
        }
        return responses;
    }

    private async Task<(JsonObject? Created, JsonObject? Error)> CreateCardAsync(
        View view, JsonObject card, JmapCallContext ctx)
    {
        // The card is cloned first so that the defaults filled in below do not change the caller's
        // arguments.
        card = card.DeepClone().AsObject();
        if (card.ContainsKey("id"))
            return (null, E.SetError("invalidProperties", "id is server-set.", new JsonArray("id")));
        // The ??= operator fills @type and version only when they are missing or null.
        card["@type"] ??= "Card";
        card["version"] ??= "1.0";
        var uidGenerated = false;
        // A missing or blank uid is replaced with a urn:uuid value, and only a generated uid is
        // reported back to the client.
        if (string.IsNullOrWhiteSpace(E.Str(card, "uid")))
        {
            card["uid"] = "urn:uuid:" + Guid.NewGuid().ToString("D");
            uidGenerated = true;
        }
        var uid = E.Str(card, "uid")!;
        // The id comes from the uid, so a second card with the same uid in this View is refused
        // and its existing id is returned.
        var id = DavJmapIndex.IdForUid(uid);
        if (view.Cards.ContainsKey(id))
        {
            var existing = E.SetError("alreadyExists", "A card with this uid exists.");
            existing["existingId"] = id;
            return (null, existing);
        }
        // The fallback prefers a writable book with slug "default" and otherwise takes the first
        // writable book. If no book is writable, the create fails.
        if ((card["addressBookIds"] as JsonObject) is not { Count: > 0 })
        {
            // Absent means the owning account's primary address book.
            var target = view.Books.FirstOrDefault(b => b.Collection.Slug == "default" && b.CanWrite)
                ?? view.Books.FirstOrDefault(b => b.CanWrite);
            if (target == null)
                return (null, E.SetError("invalidProperties", "addressBookIds is required.",
                    new JsonArray("addressBookIds")));
            card["addressBookIds"] = new JsonObject { [target.Id] = true };
        }
        // The new object has no copies, so WriteAsync treats every destination as fresh and
        // removes nothing.
        var obj = new DavJmapObject { Id = id, Uid = uid };
        var written = await WriteAsync(view, obj, card, ctx);
        if (written != null) return (null, written);
        var res = new JsonObject { ["id"] = id };
        if (uidGenerated) res["uid"] = uid;
        return (res, null);
    }

    private async Task<JsonObject> ParseAsync(JsonObject args, JmapCallContext ctx)
    {
        // The accountId is required and is resolved only to check that the caller may address it;
        // the blobs are then opened from that account.
        var accountId = E.Str(args, "accountId") ?? throw new JmapMethodException("accountNotFound");
        await ResolveAccountAsync(ctx.User, accountId, ctx.Ct);
        var blobIds = E.IdList(args["blobIds"]) ?? throw new JmapMethodException("invalidArguments", "blobIds is required.");
        // More than 500 blob ids reject the whole call.
        if (blobIds.Count > 500) throw new JmapMethodException("requestTooLarge");
        var props = E.IdList(args["properties"]);
        var parsed = new JsonObject();
        var notParsable = new JsonArray();
        var notFound = new JsonArray();
        // This budget of 50,000,000 bytes covers all blobs in the call. A blob that would exceed
        // what is left fails the whole call instead of being marked unparsable.
        long budget = 50000000;
        // This maps each resolved blob id to the first raw id that reached it. A later raw id that
        // resolves to the same blob copies the first one's outcome without reading the blob again.
        var firstRaw = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in blobIds.Distinct(StringComparer.Ordinal))
        {
            ctx.Ct.ThrowIfCancellationRequested();
            var blobId = Resolve(ctx, raw);
            if (firstRaw.TryGetValue(blobId, out var prior))
            {
                // The earlier outcome is found in parsed, then in notParsable, and otherwise the
                // earlier raw id is taken to have been not found.
                if (parsed[prior] is { } p) parsed[raw] = p.DeepClone();
                else if (notParsable.Any(n => n?.GetValue<string>() == prior)) notParsable.Add(raw);
                else notFound.Add(raw);
                continue;
            }
            firstRaw[blobId] = raw;
            var content = ctx.Service is null ? null : await ctx.Service.OpenBlobAsync(ctx.User, accountId, blobId, ctx.Ct);
            if (content == null)
            {
                notFound.Add(raw);
                continue;
            }
            byte[] bytes;
            try
            {
                bytes = await content.ReadAllBytesAsync(ctx.Ct, budget);
            }
            catch (JmapBlobTooLargeException)
            {
                throw new JmapMethodException("requestTooLarge", "ContactCard/parse reads at most 50000000 octets per call.");
            }
            budget -= bytes.Length;
            string text;
            try
            {
                // The decoder throws on invalid UTF-8, and any such blob is reported as
                // notParsable.
                text = new UTF8Encoding(false, true).GetString(bytes);
            }
            catch (DecoderFallbackException)
            {
                notParsable.Add(raw);
                continue;
            }
            var cards = new JsonArray();
            // Each BEGIN:VCARD up to the next END:VCARD, matched without regard to case, becomes
            // one card, with the END line included. Scanning resumes after that line and stops at
            // the first missing BEGIN or END. Example: a blob holding two vCards yields a list of
            // two.
            for (int pos = 0; ;)
            {
                var begin = text.IndexOf("BEGIN:VCARD", pos, StringComparison.OrdinalIgnoreCase);
                if (begin < 0) break;
                var end = text.IndexOf("END:VCARD", begin, StringComparison.OrdinalIgnoreCase);
                if (end < 0) break;
                var one = text[begin..(end + "END:VCARD".Length)];
                pos = end + "END:VCARD".Length;
                // The card is not stored, so both timestamps are the current time and created is
                // dropped.
                var mapped = JsContactMapper.ToJsContact(one, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow);
                mapped.Remove("created");
                // With a properties list, only those keys are returned, and a key the card lacks
                // is set to null.
                if (props == null)
                    cards.Add(mapped);
                else
                {
                    var filtered = new JsonObject();
                    foreach (var p in props)
                        filtered[p] = mapped[p]?.DeepClone();
                    cards.Add(filtered);
                }
            }
            // A blob that decoded as text but contained no complete vCard counts as notParsable.
            if (cards.Count == 0)
                notParsable.Add(raw);
            else
                parsed[raw] = cards;
        }
        return new JsonObject
        {
            ["accountId"] = accountId,
            ["parsed"] = parsed.Count > 0 ? parsed : null,
            ["notParsable"] = notParsable.Count > 0 ? notParsable : null,
            ["notFound"] = notFound.Count > 0 ? notFound : null,
        };
    }

    // ---- filtering and sorting --------------------------------------------

    /// <summary>The given string properties of every entry in a JSContact map,
    /// plus the values of its components and the names of its units.</summary>
    private static IEnumerable<string> Texts(JsonNode? map, params string[] props)
    {
        // Entries that are not objects are skipped, as are values that E.Str does not yield as a
        // string. Example: emails {"e1":{"address":"x","label":"work"}} with props address and
        // label yields "x" and "work".
        foreach (var entry in (map as JsonObject ?? new JsonObject()).Select(kv => kv.Value).OfType<JsonObject>())
        {
            foreach (var p in props)
                if (E.Str(entry, p) is { } v)
                    yield return v;
            if (entry["components"] is JsonArray components)
                foreach (var c in components.OfType<JsonObject>())
                    if (E.Str(c, "value") is { } v)
                        yield return v;
            if (entry["units"] is JsonArray units)
                foreach (var u in units.OfType<JsonObject>())
                    if (E.Str(u, "name") is { } v)
                        yield return v;
        }
    }

    /// <summary>
    /// With a null kind, this yields the full name first and then every component value. With a
    /// kind, it yields only components of that kind, and the full name is left out.
    /// </summary>
    private static IEnumerable<string> NameParts(JsonObject card, string? kind)
    {
        if (card["name"] is JsonObject n)
        {
            if (kind == null && E.Str(n, "full") is { } full)
                yield return full;
            foreach (var c in (n["components"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                if ((kind == null || E.Str(c, "kind") == kind) && E.Str(c, "value") is { } v)
                    yield return v;
        }
    }

    /// <summary>
    /// Case-insensitive substring match against any of the values.
    /// </summary>
    private static bool Any(IEnumerable<string> values, string needle) =>
        values.Any(v => v.Contains(needle, StringComparison.OrdinalIgnoreCase));

    private static List<JsonObject> Query(View view, JsonObject args, CancellationToken ct)
    {
        // The filter shape is checked once, before any card is evaluated.
        E.CheckFilter(args["filter"]);
        var list = new List<JsonObject>();
        foreach (var o in view.Cards.Values)
        {
            var card = CardJson(o);
            // The joined text for the text filter is built at most once per card and reused by
            // every condition that names text.
            string? cardText = null;
            if (E.MatchFilter(args["filter"], c =>
            {
                foreach (var (key, node) in c)
                {
                    // A non-string condition value is compared as an empty string. All keys of one
                    // condition must match, and evaluation stops at the first one that does not.
                    // The before comparisons are strict, the after comparisons include the
                    // boundary, and an unparseable date matches nothing. A card without kind
                    // counts as individual. An unknown key throws only when it is reached.
                    var v = (node as JsonValue)?.TryGetValue<string>(out var s) == true ? s! : "";
                    var ok = key switch
                    {
                        "inAddressBook" => o.Copies.Any(cp => cp.Access.Id == v),
                        "uid" => string.Equals(E.Str(card, "uid"), v, StringComparison.Ordinal),
                        "hasMember" => (card["members"] as JsonObject)?.ContainsKey(v) == true,
                        "kind" => (E.Str(card, "kind") ?? "individual") == v,
                        "createdBefore" => E.TryParseUtc(v, out var b) && o.Created < b,
                        "createdAfter" => E.TryParseUtc(v, out var a) && o.Created >= a,
                        "updatedBefore" => E.TryParseUtc(v, out var b) && o.Updated < b,
                        "updatedAfter" => E.TryParseUtc(v, out var a) && o.Updated >= a,
                        "text" => (cardText ??= string.Join("\n", NameParts(card, null)
                            .Concat(Texts(card["nicknames"], "name"))
                            .Concat(Texts(card["organizations"], "name"))
                            .Concat(Texts(card["emails"], "address", "label"))
                            .Concat(Texts(card["phones"], "number", "label"))
                            .Concat(Texts(card["onlineServices"], "service", "uri", "user", "label"))
                            .Concat(Texts(card["addresses"], "full", "countryCode"))
                            .Concat(Texts(card["notes"], "note"))))
                            .Contains(v, StringComparison.OrdinalIgnoreCase),
                        "name" => Any(NameParts(card, null), v),
                        "name/given" => Any(NameParts(card, "given"), v),
                        "name/surname" => Any(NameParts(card, "surname"), v),
                        "name/surname2" => Any(NameParts(card, "surname2"), v),
                        "nickname" => Any(Texts(card["nicknames"], "name"), v),
                        "organization" => Any(Texts(card["organizations"], "name"), v),
                        "email" => Any(Texts(card["emails"], "address", "label"), v),
                        "phone" => Any(Texts(card["phones"], "number", "label"), v),
                        "onlineService" => Any(Texts(card["onlineServices"], "service", "uri", "user", "label"), v),
                        "address" => Any(Texts(card["addresses"], "full", "countryCode"), v),
                        "note" => Any(Texts(card["notes"], "note"), v),
                        _ => throw new JmapMethodException("unsupportedFilter", $"Unknown filter '{key}'."),
                    };
                    if (!ok) return false;
                }
                return true;
            }, ct))
                list.Add(card);
        }
        return list;
    }

    /// <summary>
    /// created and updated compare the rendered strings ordinally. The name sorts compare the first
    /// component of that kind through CompareText. Any other property throws unsupportedSort.
    /// </summary>
    private static int CompareCards(string prop, JsonObject a, JsonObject b) => prop switch
    {
        "created" => string.CompareOrdinal(E.Str(a, "created"), E.Str(b, "created")),
        "updated" => string.CompareOrdinal(E.Str(a, "updated"), E.Str(b, "updated")),
        "name/given" => E.CompareText(NameParts(a, "given").FirstOrDefault(), NameParts(b, "given").FirstOrDefault()),
        "name/surname" => E.CompareText(NameParts(a, "surname").FirstOrDefault(), NameParts(b, "surname").FirstOrDefault()),
        "name/surname2" => E.CompareText(NameParts(a, "surname2").FirstOrDefault(), NameParts(b, "surname2").FirstOrDefault()),
        _ => throw new JmapMethodException("unsupportedSort", $"Cannot sort by '{prop}'."),
    };

    /// <summary>
    /// Books and Cards are mutable, so the set methods can record their own creates and destroys in
    /// the View while they run.
    /// </summary>
    private sealed record View(Principal Owner, string AccountId, List<DavCollectionAccess> Books,
        Dictionary<string, DavJmapObject> Cards)
    {
        /// <summary>
        /// Readable is rebuilt from Books on each access, so it includes books added or removed
        /// during a set call.
        /// </summary>
        public List<DavCollectionAccess> Readable => Books.Where(b => b.CanRead).ToList();
    }
}
