/*
 * Maps IMAP mailbox names under the "Other Users" prefix and under two auxiliary-store prefixes
 * onto concrete mailboxes owned by another principal or by an auxiliary store, and builds the LIST
 * replies for those branches. IsSharedName and AuxPrefixOf classify a name, and TryParse splits
 * "Other Users/<address>/<folder>". ResolveAsync builds on these to look up one mailbox and
 * returns it only when the caller's effective permissions include Read. BuildListEntriesAsync
 * first walks the auxiliary stores the resolver reports, then the grants shared with the caller,
 * and filters every candidate name through Matches. Hidden mailboxes are left out of both
 * resolution and listing.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Protocols.Notes;

namespace Evribex.Protocols.Imap;

// Shared-mailbox namespace parsing + permission resolution for the IMAP server.
internal static class ImapSharedMailboxes
{
    // Top-level namespace component under which shared mailboxes extend.
    public const string Prefix = "Other Users";

    // Exact reply line advertised by the server for the NAMESPACE probe: a
    // personal namespace, the shared `(("Other Users/" "/"))` namespace, and
    // no public namespace (NIL).
    public const string NamespaceLine =
        "* NAMESPACE ((\"\" \"/\")) ((\"Other Users/\" \"/\")) NIL";

    // Auxiliary-store folder-name prefix families.
    public const string ArchivePrefix = "Online-Archiv";
    public const string PublicPrefix = "Öffentliche Ordner";
    /// <summary>
    /// AuxPrefixOf checks these in order and returns the first family whose name equals the input
    /// or prefixes it followed by '/'.
    /// </summary>
    private static readonly string[] AuxPrefixes = new[] { ArchivePrefix, PublicPrefix };

    // Exact reply line when public folders are shared.
    public const string NamespaceLineWithPublic =
        "* NAMESPACE ((\"\" \"/\")) ((\"Other Users/\" \"/\")) ((\"Öffentliche Ordner/\" \"/\"))";

    // True when a folder name falls inside any shared/auxiliary branch.
    public static bool IsSharedName(string name)
    {
        // Surrounding whitespace and quotes are stripped so quoted client arguments match, and
        // null becomes empty, which matches nothing. The required '/' keeps a name like "Other
        // Usersx" out of the shared branch.
        string n = (name ?? string.Empty).Trim().Trim('"');
        return n.Equals(Prefix, System.StringComparison.OrdinalIgnoreCase)
               || n.StartsWith(Prefix + "/", System.StringComparison.OrdinalIgnoreCase)
               || AuxPrefixOf(n) is not null;
    }

    // The auxiliary prefix family this name falls under, or null.
    public static string? AuxPrefixOf(string name)
    {
        string n = (name ?? string.Empty).Trim().Trim('"');
        foreach (string p in AuxPrefixes)
        {
            // A bare prefix such as "Online-Archiv" matches, while "Online-Archiv2" does not,
            // because a longer name must continue with '/'.
            if (n.Equals(p, System.StringComparison.OrdinalIgnoreCase)
                || n.StartsWith(p + "/", System.StringComparison.OrdinalIgnoreCase)) return p;
        }
        return null;
    }

    // "Other Users/<owner-address>[/<folder…>]" → (ownerAddress, folder). The
    // owner is the second component; folder is everything after it (preserving
    // '/' for nested-folder paths).
    public static bool TryParse(string name, out string ownerAddress, out string folder)
    {
        ownerAddress = folder = string.Empty;
        string n = name.Trim().Trim('"').Trim('/');
        if (!n.StartsWith(Prefix + "/", System.StringComparison.OrdinalIgnoreCase)) return false;
        string rest = n[(Prefix.Length + 1)..];
        int slash = rest.IndexOf('/');
        ownerAddress = (slash < 0 ? rest : rest[..slash]).Trim().ToLowerInvariant();
        folder = slash < 0 ? string.Empty : rest[(slash + 1)..].Trim('/');
        // Both out values stay assigned even on failure; an owner without '@', as in "Other
        // Users/shared", makes the parse fail.
        return ownerAddress.Contains('@');
    }

    /// <summary>
    /// Builds the name that TryParse splits back apart, using box.Name unchanged, including any
    /// nested '/' it contains.
    /// </summary>
    public static string FullName(string ownerAddress, Mailbox box)
        => $"{Prefix}/{ownerAddress}/{box.Name}";

    // Resolves the named mailbox (auxiliary-store or "Other Users" forms) to
    // the concrete mailbox we serve, gating on a share grant. Returns a null
    // mailbox when the name is not a shared mailbox, the owner/store has no
    // such folder, or the caller lacks Read.
    public static async Task<(Evribex.Core.Domain.Mailbox box, SharePermissions perms)> ResolveAsync(
        IShareAccessResolver resolver, IMailStore store, Principal user,
        string requestedName, CancellationToken ct)
    {
        // Auxiliary-store branch: the requested name starts with that store's
        // prefix, so the folder is looked up by name in that store.
        string? auxPrefix = AuxPrefixOf(requestedName);
        if (auxPrefix is not null)
        {
            string rest = requestedName.Trim().Trim('"').Trim('/');
            // Removes the prefix and its separating '/': "Online-Archiv/INBOX" leaves "INBOX", and
            // the bare prefix leaves an empty string, which resolves to nothing.
            rest = rest.Length > auxPrefix.Length ? rest[(auxPrefix.Length + 1)..].Trim('/') : string.Empty;
            if (rest.Length == 0) return (null!, 0);
            IReadOnlyList<Evribex.Core.Abstractions.AuxiliaryStore> stores = await resolver
                .ListAuxiliaryStoresAsync(user, ct).ConfigureAwait(false);
            // Only the caller's own auxiliary store for this prefix family is used; with none,
            // resolution fails.
            Evribex.Core.Abstractions.AuxiliaryStore? aux = stores.FirstOrDefault(s =>
                s.ImapPrefix.Equals(auxPrefix, System.StringComparison.OrdinalIgnoreCase));
            if (aux is null) return (null!, 0);
            // INBOX is case-insensitive in IMAP, so any spelling is mapped to the canonical
            // "INBOX" before lookup.
            string auxName = rest.Equals("INBOX", System.StringComparison.OrdinalIgnoreCase) ? "INBOX" : rest;
            // An exact-name lookup is tried first, and a case-insensitive scan over all of the
            // store's mailboxes serves as the fallback.
            Evribex.Core.Domain.Mailbox? auxBox = await store.GetMailboxByNameAsync(aux.Store.Id, auxName, ct).ConfigureAwait(false)
                    ?? (await store.ListMailboxesAsync(aux.Store.Id, ct).ConfigureAwait(false))
                        .FirstOrDefault(m => m.Name.Equals(auxName, System.StringComparison.OrdinalIgnoreCase));
            if (auxBox is null || IsHidden(auxBox)) return (null!, 0);
            // Grant on the aux store's folder.
            SharePermissions auxPerms = await resolver
                .GetEffectivePermissionsAsync(user, aux.Store.Id, ShareResourceKind.Mailbox, auxBox.Id.ToString("D"), ct)
                .ConfigureAwait(false);
            // A null box with zero permissions means not found or not readable, so callers must
            // test the box, not the tuple.
            return auxPerms.HasFlag(SharePermissions.Read) ? (auxBox, auxPerms) : (null!, 0);
        }
        // An empty folder names the owner node itself, which is only a \Noselect container.
        if (!TryParse(requestedName, out string owner, out string folder) || folder.Length == 0)
            return (null!, 0);

        Principal? target = await store.GetPrincipalByAddressAsync(owner, ct).ConfigureAwait(false);
        // The caller's own account, principals of another tenant and deleted principals are never
        // resolved through this path.
        if (target is null || target.Id == user.Id || target.TenantId != user.TenantId
            || target.DeletedAtUtc is not null)
            return (null!, 0);

        string normalized = folder.Equals("INBOX", System.StringComparison.OrdinalIgnoreCase) ? "INBOX" : folder;
        Evribex.Core.Domain.Mailbox? box = await store.GetMailboxByNameAsync(target.Id, normalized, ct).ConfigureAwait(false)
                ?? (await store.ListMailboxesAsync(target.Id, ct).ConfigureAwait(false))
                    .FirstOrDefault(m => m.Name.Equals(normalized, System.StringComparison.OrdinalIgnoreCase));
        if (box is null) return (null!, 0);
        // Hidden folders are rejected after lookup so they behave exactly like folders that do not
        // exist.
        if (IsHidden(box)) return (null!, 0);

        // …and gate on the caller's effective share grant on the owner's folder.
        SharePermissions perms = await resolver
            .GetEffectivePermissionsAsync(user, target.Id, ShareResourceKind.Mailbox, box.Id.ToString("D"), ct)
            .ConfigureAwait(false);
        return perms.HasFlag(SharePermissions.Read) ? (box, perms) : (null!, 0);
    }

    // Builds the LIST lines for the shared and auxiliary namespaces matching a
    // single `pattern` (combined with `reference`).
    public static async Task<IReadOnlyList<string>> BuildListLinesAsync(
        IShareAccessResolver resolver, IMailStore store, Principal user, string command,
        string? reference, string pattern, CancellationToken ct)
    {
        return (await BuildListEntriesAsync(resolver, store, user, command, reference,
                new[] { pattern }, ct).ConfigureAwait(false))
            .Select(e => e.ListLine).ToList();
    }

    /// <summary>
    /// ListLine is the ready-to-send untagged response, and SelectableMailbox is null for \Noselect
    /// container nodes.
    /// </summary>
    public sealed record SharedListEntry(string ListLine, string FullMailboxName,
        Mailbox? SelectableMailbox);

    public static async Task<IReadOnlyList<SharedListEntry>> BuildListEntriesAsync(
        IShareAccessResolver resolver, IMailStore store, Principal user, string command,
        string? reference, IReadOnlyList<string> patterns, CancellationToken ct)
    {
        string refPrefix = reference ?? string.Empty;
        // The reference is prepended without inserting a delimiter: reference "Other Users/" with
        // pattern "%" gives "Other Users/%". Empty results are dropped and case-insensitive
        // duplicates collapse.
        var effectivePatterns = patterns
            .Select(p => refPrefix + (p ?? string.Empty))
            .Where(ep => ep.Length > 0)
            .Distinct(System.StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (effectivePatterns.Count == 0) return System.Array.Empty<SharedListEntry>();
        // A candidate is emitted if any one of the effective patterns matches it.
        bool Wanted(string candidate)
            => effectivePatterns.Any(ep => Matches(candidate, ep));
        var entries = new System.Collections.Generic.List<SharedListEntry>();

        // (1) Auxiliary-store folders the caller can see.
        IReadOnlyList<Evribex.Core.Abstractions.AuxiliaryStore> auxStores = await resolver
            .ListAuxiliaryStoresAsync(user, ct).ConfigureAwait(false);
        foreach (Evribex.Core.Abstractions.AuxiliaryStore aux in auxStores)
        {
            var auxBoxes = new System.Collections.Generic.List<Evribex.Core.Domain.Mailbox>();
            // Permissions are fetched one folder at a time, so a store with many folders costs one
            // resolver call each.
            foreach (Evribex.Core.Domain.Mailbox b in (await store.ListMailboxesAsync(aux.Store.Id, ct).ConfigureAwait(false))
                .Where(b => !IsHidden(b)))
            {
                SharePermissions p = await resolver
                    .GetEffectivePermissionsAsync(user, aux.Store.Id, ShareResourceKind.Mailbox, b.Id.ToString("D"), ct)
                    .ConfigureAwait(false);
                if (p.HasFlag(SharePermissions.Read)) auxBoxes.Add(b);
            }
            // The prefix node is listed even when no folder is readable, and then carries
            // \HasNoChildren.
            if (Wanted(aux.ImapPrefix)) entries.Add(new SharedListEntry(
                $"* {command} (\\Noselect {(auxBoxes.Count > 0 ? "\\HasChildren" : "\\HasNoChildren")}) \"/\" \"{Escape(aux.ImapPrefix)}\"",
                aux.ImapPrefix, null));
            // INBOX sorts first, then the remaining folders by name ignoring case.
            foreach (Evribex.Core.Domain.Mailbox b in auxBoxes.OrderBy(b => b.SpecialUse == SpecialUseFolder.Inbox ? 0 : 1).ThenBy(b => b.Name, System.StringComparer.OrdinalIgnoreCase))
            {
                string fn = aux.ImapPrefix + "/" + b.Name;
                if (Wanted(fn)) entries.Add(new SharedListEntry(
                    $"* {command} (\\HasNoChildren{SpecialAttr(b.SpecialUse)}) \"/\" \"{Escape(fn)}\"", fn, b));
            }
        }

        // (2) Other Users/<owner-address>/<folder> — caller must hold a grant,
        // either on the owner's whole mailbox ("*") or on individual folders.
        IReadOnlyList<SharedResource> grants = await resolver.ListSharedWithAsync(user, ShareResourceKind.Mailbox, ct).ConfigureAwait(false);
        // Without any grant, the "Other Users" node is not listed at all.
        if (grants.Count == 0) return entries;
        // Once any grant exists, this node is listed even if every owner is later skipped for
        // having no visible folders.
        if (Wanted(Prefix)) entries.Add(new SharedListEntry($"* {command} (\\Noselect \\HasChildren) \"/\" \"{Prefix}\"", Prefix, null));
        foreach (System.Linq.IGrouping<System.Guid, SharedResource> g in grants.GroupBy(r => r.OwnerPrincipalId))
        {
            // Grants are grouped by owner id, and the owner's address is taken from the first
            // grant in the group.
            string ownerAddress = g.First().OwnerAddress;
            string ownerNode = Prefix + "/" + ownerAddress;
            // A ResourceId of "*" is a whole-mailbox grant; only the first such grant's
            // permissions count.
            SharePermissions whole = g.FirstOrDefault(r => r.ResourceId == "*")?.Permissions ?? SharePermissions.None;
            // Per-folder grants are compared against the mailbox id in "D" format, for example
            // 8-4-4-4-12 hex digits with hyphens.
            var folderIds = g.Where(r => r.Permissions.HasFlag(SharePermissions.Read)).Select(r => r.ResourceId).ToHashSet(System.StringComparer.OrdinalIgnoreCase);
            var granted = (await store.ListMailboxesAsync(g.Key, ct).ConfigureAwait(false))
                .Where(b => !IsHidden(b)
                    && (whole.HasFlag(SharePermissions.Read) || folderIds.Contains(b.Id.ToString("D"))))
                .OrderBy(b => b.SpecialUse == SpecialUseFolder.Inbox ? 0 : 1).ThenBy(b => b.Name, System.StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Owners with no readable, visible folder are skipped entirely, including their
            // container node.
            if (granted.Count == 0) continue;
            if (Wanted(ownerNode)) entries.Add(new SharedListEntry($"* {command} (\\Noselect \\HasChildren) \"/\" \"{Escape(ownerNode)}\"", ownerNode, null));
            foreach (Evribex.Core.Domain.Mailbox b in granted)
            {
                string fullName = FullName(ownerAddress, b);
                if (Wanted(fullName)) entries.Add(new SharedListEntry(
                    $"* {command} (\\HasNoChildren{SpecialAttr(b.SpecialUse)}) \"/\" \"{Escape(fullName)}\"", fullName, b));
            }
        }
        return entries;
    }

    // IMAP `LIST` pattern matcher: `*` matches any run (including '/'), `%`
    // matches anything except the hierarchy delimiter '/', everything else is a
    // case-insensitive literal. So `Other Users/*/*` lists every user/folder.
    public static bool Matches(string name, string pattern)
    {
        // cur[i] is true when the pattern consumed so far can match the first i characters of
        // name.
        int m = name.Length;
        var cur = new bool[m + 1];
        var next = new bool[m + 1];
        cur[0] = true;
        foreach (char pc in pattern)
        {
            System.Array.Clear(next);
            bool any = false;
            if (pc == '*')
            {
                // From the smallest reachable position, '*' makes every later position reachable,
                // slashes included.
                for (int i = 0; i <= m; i++) if (cur[i]) { for (int j = i; j <= m; j++) next[j] = true; any = true; break; }
            }
            else if (pc == '%')
            {
                // tok tracks whether a reachable start lies within the current segment. A '/' sets
                // tok to false after its own position is marked, so '%' stops before the slash:
                // "%" against "a/b" reaches positions 0 and 1 only and fails.
                bool tok = false;
                for (int j = 0; j <= m; j++)
                {
                    if (cur[j]) tok = true;
                    if (tok) { next[j] = true; any = true; }
                    if (j < m && name[j] == '/') tok = false;
                }
            }
            else
            {
                // A literal advances exactly one character, compared case-insensitively through
                // upper-casing.
                char t = char.ToUpperInvariant(pc);
                for (int i = 0; i < m; i++)
                    if (cur[i] && char.ToUpperInvariant(name[i]) == t) { next[i + 1] = true; any = true; }
            }
            // When no position is reachable, no remaining pattern character can recover, so the
            // match fails early.
            if (!any) return false;
            (cur, next) = (next, cur);
        }
        // Succeeds only if the whole name was consumed.
        return cur[m];
    }

    /// <summary>
    /// The leading space lets the result be appended directly after \HasNoChildren; Inbox and
    /// unlisted kinds add nothing.
    /// </summary>
    private static string SpecialAttr(SpecialUseFolder use) => use switch
    {
        SpecialUseFolder.Drafts => " \\Drafts",
        SpecialUseFolder.Sent => " \\Sent",
        SpecialUseFolder.Trash => " \\Trash",
        SpecialUseFolder.Junk => " \\Junk",
        SpecialUseFolder.Archive => " \\Archive",
        _ => string.Empty,
    };

    /// <summary>
    /// The internal notes mirror, any folder named "Notes" and any name starting "__deleted_" are
    /// hidden from shared access.
    /// </summary>
    private static bool IsHidden(Evribex.Core.Domain.Mailbox b)
        => AppleImapNotesBridge.IsInternalNotesMirrorMailbox(b)
           || b.Name.Equals("Notes", System.StringComparison.OrdinalIgnoreCase)
           || b.Name.StartsWith("__deleted_", System.StringComparison.OrdinalIgnoreCase);

    private static string Escape(string s) => ImapServerService.EscapeQuoted(s);
}
