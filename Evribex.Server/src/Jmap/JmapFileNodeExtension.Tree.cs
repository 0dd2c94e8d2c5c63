using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Protocols.Jmap;
using Evribex.Server.Services.Files;
using Evribex.Storage.Files;

namespace Evribex.Server.Jmap;

public sealed partial class JmapFileNodeExtension : IJmapExtension, IJmapQuotaSource
{
	public static readonly string[] SortOptions = ["name", "mediaType", "size", "created", "modified",
		"nodeType", "tree"];
	private static readonly string[] Props =
	[
		"@type", "id", "parentId", "name", "created", "modified", "accessed", "changed",
		"isSubscribed", "myRights", "shareWith", "role", "blobId", "size", "mediaType", "executable"
	];
	/// <summary>
	/// Properties that apply only to folders; FileOnly lists those that apply only to files.
	/// </summary>
	private static readonly HashSet<string> DirectoryOnly
		= new(StringComparer.Ordinal) { "isSubscribed", "myRights", "shareWith", "role" };
	private static readonly HashSet<string> FileOnly
		= new(StringComparer.Ordinal) { "blobId", "size", "mediaType", "executable" };
	private static readonly string[] VersionProps =
		["id", "fileNodeId", "versionNo", "blobId", "size", "mediaType", "created"];
	private static readonly ConcurrentDictionary<string, Regex> GlobCache = new(StringComparer.Ordinal);

	/// <summary>What the account's owner may reach - the whole space, or the spaces folders shared with
	/// this user - and what writing there may mean. JMAP Files addresses everything as "accounts": one for a
	/// personal folder, one per shared space - so the two are one model, not a special case.</summary>
	private sealed class Account
	{
		public required string Id { get; init; }
		public required string Name { get; init; }
		public required FileSpace Space { get; set; }
		public bool IsPersonal { get; init; }
		public bool IsOwner { get; init; }
		public FileRights WholeRights { get; set; }
		public Dictionary<Guid, FileRights> Roots { get; } = [];

		/// <summary>Whole-space access: read rights over the whole space.</summary>
		public bool Whole => WholeRights.HasFlag(FileRights.Read);
		/// <summary>
		/// A member with only granted roots can never create at top level; this needs whole-space
		/// read and write.
		/// </summary>
		public bool MayCreateTopLevel => Whole && WholeRights.HasFlag(FileRights.Write);
		public bool AnyWrite => WholeRights.HasFlag(FileRights.Write)
			|| Roots.Values.Any(r => r.HasFlag(FileRights.Write));

		/// <summary>What this account may do - stamped onto every JmapState so a change to the rights alone
		/// re-syncs the tree.</summary>
		public string RightsDigest => JmapJson.StableHash(
			$"{(int)WholeRights}|{string.Join(",", Roots.OrderBy(r => r.Key).Select(r => $"{r.Key:N}={(int)r.Value}"))}")[..8];
	}

	/// <summary>The account's snapshot of the node tree, keyed by id, with the visible set and the per-node
	/// indexes the JMAP Files properties derive from. JMAP speaks parentId; the store keeps only the
	/// path, so all of that derivation lives here, once, against the snapshot.</summary>
	private sealed class Tree
	{
		public required Account Acct { get; init; }
		public Guid SpaceId => Acct.Space.Id;
		public Dictionary<Guid, FileNode> All { get; } = [];
		public Dictionary<Guid, List<Guid>> Children { get; } = [];
		public HashSet<Guid> Visible { get; } = [];
		/// <summary>Dead-property values keyed by (node id, property name).</summary>
		public Dictionary<(Guid NodeId, string Name), string> Props { get; } = [];

		public IEnumerable<FileNode> VisibleNodes => Visible.Select(id => All[id]);

		public IEnumerable<FileNode> SiblingsOf(Guid parentKey)
			=> (Children.GetValueOrDefault(parentKey) ?? []).Select(id => All[id]);

		public void Add(FileNode n)
		{
			All[n.Id] = n;
			if (!Children.TryGetValue(n.ParentId, out var sib)) Children[n.ParentId] = sib = [];
			// Keeps Add idempotent, so repeated Add or Replace never lists a child twice.
			if (!sib.Contains(n.Id)) sib.Add(n.Id);
		}

		public void Remove(Guid id)
		{
			if (!All.TryGetValue(id, out var n)) return;
			// Copies the child list first: each recursive Remove deletes the child from this same
			// list, which would break the enumeration.
			foreach (var child in Children.GetValueOrDefault(id)?.ToList() ?? []) Remove(child);
			All.Remove(id);
			Visible.Remove(id);
			Children.Remove(id);
			Children.GetValueOrDefault(n.ParentId)?.Remove(id);
		}

		public void Replace(FileNode n)
		{
			// Detaches the node from its old parent's child list before Add; otherwise a moved
			// node would be listed under both parents.
			if (All.TryGetValue(n.Id, out var old) && old.ParentId != n.ParentId)
				Children.GetValueOrDefault(old.ParentId)?.Remove(n.Id);
			Add(n);
		}

		/// <summary>Nearest to farthest excluding the node itself; stops at the space root.</summary>
		public IEnumerable<FileNode> Ancestors(FileNode n)
		{
			var guard = 0;
			// Also stops at the first parent missing from the snapshot, so ancestors above that
			// gap are never yielded.
			for (var cur = n; cur.ParentId != SpaceId && All.TryGetValue(cur.ParentId, out var p); cur = p)
			{
				// Caps the walk at 66 ancestors, so a parent cycle in the snapshot ends instead of
				// looping forever.
				if (guard++ >= 66) yield break;
				yield return p;
			}
		}

		public string PathOf(FileNode n) => FilePaths.Join(Ancestors(n).Reverse().Select(a => a.Name).Append(n.Name));

		/// <summary>A top-level node of this account's view: the space root for a personal folder; the
		/// shared folder itself for a member.</summary>
		public bool IsTopLevel(FileNode n) => Acct.Whole ? n.ParentId == SpaceId : Acct.Roots.ContainsKey(n.Id);

		/// <summary>JMAP Files wants one parent id or none; two roots of a member's view both present as
		/// top-level, never as nested under whichever folder is not theirs to see.</summary>
		public string? ParentIdOf(FileNode n) => IsTopLevel(n) ? null : n.ParentId.ToString("N");

		/// <summary>Path depth within the view - roots are 0.</summary>
		public int DepthOf(FileNode n)
		{
			var d = 0;
			foreach (var a in Ancestors(n))
			{
				// Counts only visible ancestors, stopping at the first hidden one, so a member's
				// shared root is depth 0 even if it sits deep in the space.
				if (!Visible.Contains(a.Id)) break;
				d++;
			}
			return d;
		}

		public bool IsBelow(FileNode n, Guid ancestorId) => Ancestors(n).Any(a => a.Id == ancestorId);

		/// <summary>The account's rights at <paramref name="n"/>: the whole-space rights widened by every
		/// granted root at or above it; owners hold all rights.</summary>
		public FileRights RightsOf(FileNode n)
		{
			// Owners get every right regardless of WholeRights or granted roots.
			if (Acct.IsOwner) return FileRights.Read | FileRights.Write | FileRights.Share | FileRights.Secret;
			var rights = Acct.WholeRights;
			foreach (var (root, r) in Acct.Roots)
				if (n.Id == root || IsBelow(n, root)) rights |= r;
			return FileStorageService.NormalizeRights(rights);
		}

		/// <summary>Rights only decide what you may do; what you are allowed to see is this - the whole
		/// space, or the granted roots and everything below them.</summary>
		public bool IsVisible(FileNode n) => Acct.Whole
			|| Acct.Roots.ContainsKey(n.Id) || Acct.Roots.Keys.Any(r => IsBelow(n, r));

		public string? Prop(Guid node, string name)
			=> Props.TryGetValue((node, name), out var v) ? v : null;
	}

	/// <summary>Writes (or, for null values, removes) the node's metadata properties and mirrors them
	/// into the snapshot.</summary>
	private async Task WriteMetaPropsAsync(Tree t, FileNode n, Dictionary<string, string?> values,
		JmapCallContext ctx, bool touch)
	{
		// An empty patch makes no store call and does not touch the node.
		if (values.Count == 0) return;
		var patch = values
			.Select(kv => (new FileDeadProperty(PropNs, kv.Key, kv.Value ?? string.Empty), kv.Value == null))
			.ToList();
		await files!.PatchDeadPropertiesAsync(Fctx(ctx), t.SpaceId, t.PathOf(n), patch, ctx.Ct, touch).ConfigureAwait(false);
		// The snapshot is updated only after the store patch returns, so a failed patch leaves it
		// unchanged.
		foreach (var (name, value) in values)
		{
			if (value == null) t.Props.Remove((n.Id, name));
			else t.Props[(n.Id, name)] = value;
		}
		// With touch, the node is re-read so the snapshot picks up what the store changed on the
		// node itself.
		if (touch && await files.Store.GetNodeAsync(n.Id, ctx.Ct).ConfigureAwait(false) is { } fresh)
			t.Replace(fresh);
	}

	private async Task<JsonObject> VersionsGetAsync(JsonObject args, JmapCallContext ctx)
	{
		var acct = await RequireAccountAsync(ctx, args, "accountId").ConfigureAwait(false);
		var tree = await LoadTreeAsync(acct, ctx.Ct).ConfigureAwait(false);
		var fileId = ctx.ResolveId(JmapJson.Str(args, "fileNodeId"))
			?? throw new JmapMethodException("invalidArguments", "fileNodeId is required.");
		// Visible is checked before the All lookup, so an unknown or hidden id is rejected as
		// invalid rather than failing on the indexer.
		if (!Guid.TryParseExact(fileId, "N", out var nodeId) || !tree.Visible.Contains(nodeId) || tree.All[nodeId].IsFolder)
			throw new JmapMethodException("invalidArguments", "fileNodeId is not a File of this account.");
		var all = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
		foreach (var v in await files!.Store.ListVersionsAsync(nodeId, ctx.Ct).ConfigureAwait(false))
		{
			all[v.Id.ToString("N")] = new JsonObject
			{
				["id"] = v.Id.ToString("N"),
				["fileNodeId"] = fileId,
				["versionNo"] = v.VersionNo,
				["blobId"] = v.BlobSha256.ToLowerInvariant(),
				["size"] = v.Size,
				["mediaType"] = v.ContentType,
				["created"] = JmapJson.Utc(v.CreatedAtUtc)
			};
		}
		return JmapJson.StandardGet(acct.Id, StateOf(acct), all, args, VersionProps, null);
	}

	public async Task<JmapBlobContent?> OpenBlobAsync(Principal user, string accountId, string blobId, CancellationToken ct)
	{
		if (await BlobOwnerAsync(user, accountId, blobId, ct).ConfigureAwait(false) is not { } owner) return null;
		// Blob ids are matched in lowercase, the same form VersionsGetAsync returns.
		var sha = blobId.ToLowerInvariant();
		string? type = null;
		long? size = null;
		var allowed = false;
		// At most 50 nodes are checked; the first visible one supplies the served type and size.
		foreach (var n in await files!.Store.ListNodesByBlobAsync(owner.Account.Space.Id, sha, 50, ct).ConfigureAwait(false))
			if (owner.Tree.Visible.Contains(n.Id)) { allowed = true; type = n.ContentType; size = n.Size; break; }
		// Falls back to stored versions, so content kept only in version history stays reachable.
		if (!allowed)
			foreach (var v in await files.Store.ListVersionsByBlobAsync(owner.Account.Space.Id, sha, 50, ct).ConfigureAwait(false))
				if (owner.Tree.Visible.Contains(v.NodeId)) { allowed = true; type = v.ContentType; size = v.Size; break; }
		// A blob just uploaded to another account may not be referenced by any node yet; the session's
		// upload registry covers it.
		if (!allowed && accountId != user.Id.ToString("D") && Jmap.Uploads.Contains(accountId, sha))
		{
			allowed = true;
			type = Jmap.Uploads.TypeOf(accountId, sha);
			size = Jmap.Uploads.SizeOf(accountId, sha);
		}
		if (!allowed) return null;
		// This blob is returned as empty content without asking the blob store.
		if (sha == EmptySha) return new JmapBlobContent([], type);
		// Content missing from the store yields null, the same result as denied access.
		if (!await blobs!.ExistsAsync(sha, ct).ConfigureAwait(false)) return null;
		return new JmapBlobContent(c => blobs!.OpenReadAsync(sha, c), size, type);
	}

	public async Task<IReadOnlyList<string>> LookupBlobAsync(Principal user, string accountId, string typeName,
		string blobId, CancellationToken ct)
	{
		// Only FileNode lookups are answered; any other type gets an empty list.
		if (typeName != "FileNode") return [];
		if (await BlobOwnerAsync(user, accountId, blobId, ct).ConfigureAwait(false) is not { } owner) return [];
		var nodes = await files!.Store.ListNodesByBlobAsync(owner.Account.Space.Id, blobId.ToLowerInvariant(), 500, ct)
			.ConfigureAwait(false);
		return nodes.Where(n => owner.Tree.Visible.Contains(n.Id)).Select(n => n.Id.ToString("N")).ToList();
	}

	private sealed partial record ChangeSet(List<string> Created, List<string> Updated, List<string> Destroyed,
		bool HasMore, long NewSeq);
}
