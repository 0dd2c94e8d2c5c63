/*
 * Runs the logon-related ROPs for the MAPI engine. HandleLogonAsync chooses the store to open: the
 * user's own mailbox, a shared mailbox that needs Read permission, or a delegate mailbox. It
 * builds a MapiMailbox for that store, registers the new logon handle in the session, and writes
 * the logon response. HandleGetLocalReplicaIdsAsync reserves a block of GLOBCNT ids from the
 * mailbox. CreateFolderFromPendingAsync turns a pending fast-transfer folder into a real one and
 * caches the result on the pending entry. All three read or update state on _session.
 */
using System.IO.Compression;
using Microsoft.Extensions.DependencyInjection;
using Evribex.Core.Domain;
using Evribex.Protocols.Mapi;
using Evribex.Protocols.Mapi.Rops;
using Evribex.Protocols.Mapi.Wire;
using Evribex.Security;
using Evribex.Server.Mapi.Store;

namespace Evribex.Server.Mapi.Emsmdb;

/// <summary>
/// The MAPI service engine: it runs a request buffer's ROP list against the session's handle table
/// and writes the response buffer.
/// </summary>
public sealed partial class RopExecutor
{
	private async Task<MapiFolder> CreateFolderFromPendingAsync(FxDestinationObject dest, FxPendingFolder pf, CancellationToken ct)
	{
		// Caching on pf.Created means later calls for the same pending folder return one folder
		// instead of creating it again.
		if (pf.Created is MapiFolder created) return created;
		// A display name that is missing or not a string falls back to "Folder".
		string? name = pf.Props.FirstOrDefault(p => p.Id == PropType.IdOf(PropTags.DisplayName))!.Value as string ?? "Folder";
		string? containerClassOverride = pf.Props.FirstOrDefault(p => p.Id == PropType.IdOf(PropTags.ContainerClass))!.Value as string;
		IReadOnlyList<MapiFolder>? kids = await dest.Logon.Mailbox.GetChildrenAsync(pf.Parent, ct).ConfigureAwait(false);
		// A child folder with the same name, compared case-insensitively, is reused instead of
		// creating a duplicate.
		MapiFolder? existing = kids.FirstOrDefault(f => string.Equals(f.DisplayName, name, StringComparison.OrdinalIgnoreCase));
		MapiFolder folder = existing ?? await CreateChildFolderAsync(dest.Logon, pf.Parent, name, null, containerClassOverride, ct).ConfigureAwait(false);
		var extra = pf.Props.Where(p => p.Id != PropType.IdOf(PropTags.DisplayName) && p.Id != PropType.IdOf(PropTags.ContainerClass)).ToList();
		// The remaining properties go onto a new folder. On a reused folder they are written only
		// if the caller has Edit rights on it.
		if (extra.Count > 0 && (existing is null || dest.Logon.Mailbox.Access.RightsOf(folder).HasFlag(SharePermissions.Edit)))
		{
			await dest.Logon.Mailbox.SetFolderPropertiesAsync(folder, extra, ct).ConfigureAwait(false);
		}
		pf.Created = folder;
		// Creating or reusing a folder marks the session as having pending events.
		_session.EventPending = true;
		return folder;
	}

	private async Task HandleGetLocalReplicaIdsAsync(RopGetLocalReplicaIdsRequest r, MapiWriter w, CancellationToken ct)
	{
		LogonObject logon = LogonOf(Input(r));
		// The client's IdCount ids are reserved from the mailbox's GLOBCNT counter; the reply
		// names the replica and the first reserved GLOBCNT, so the client gets [start,end).
		long start = await _mapi.AllocateGlobCntAsync(logon.Mailbox.Owner.Id, (int)Math.Max(1u, r.IdCount), ct).ConfigureAwait(false);
		// A zero IdCount still reserves one id. For example, start 100 with IdCount 0 gives the
		// range [100,101).
		long end = start + Math.Max(1u, r.IdCount);

		WriteHeader(w, r);
		w.WriteGuid(logon.Mailbox.ReplGuid);
		// The first reserved GLOBCNT goes on the wire as a 6-byte value.
		var globCnt = new byte[6];
		MapiIds.WriteGlobCnt(globCnt, start);
		w.WriteBytes(globCnt);
		Note($"reserved [{start},{end}) replid {MapiIds.MailboxReplId}");
	}

	private async Task HandleLogonAsync(RopLogonRequest r, MapiWriter w, CancellationToken ct)
	{
		// When bit 0x01 of LogonFlags is clear, the request takes the public logon path.
		if ((r.LogonFlags & 0x01) == 0)
		{
			await PublicLogonAsync(r, w, ct).ConfigureAwait(false);
			return;
		}
		Principal signedIn = await _mail.GetPrincipalByIdAsync(_session.Principal.Id, ct).ConfigureAwait(false)
			?? throw new RopException(1003, null);
		// The target mailbox comes from the ESSDN, falling back to the mailbox named in the request URL.
		Guid? targetId = MapiIds.PrincipalIdFromDn(r.Essdn);
		// If the ESSDN does not resolve or names the signed-in user, the URL mailbox is used only
		// when it is someone else. Otherwise targetId stays null and the user's own store opens.
		if (targetId is null || targetId == signedIn.Id)
			targetId = _session.UrlMailboxId is Guid url && url != signedIn.Id ? url : null;
		Principal? principal;
		Principal? storeOwnerUser = null;
		var access = MapiAccess.Full;
		if (targetId is Guid id)
		{
			principal = await _mail.GetPrincipalByIdAsync(id, ct).ConfigureAwait(false);
			if (principal is not null && principal.Type == PrincipalType.SharedMailbox)
			{
				// A deleted shared mailbox, or no share service, fails with the same code as
				// missing Read permission.
				if (principal.DeletedAtUtc is not null || _services.ShareAccess is null) throw new RopException(0x80040111, null);
				SharePermissions perms = await _services.ShareAccess.GetEffectivePermissionsAsync(
					signedIn, principal.Id, ShareResourceKind.Mailbox, "*", ct).ConfigureAwait(false);
				if (!perms.HasFlag(SharePermissions.Read)) throw new RopException(0x80040111, null);
				// A shared mailbox is opened as its own store; the signed-in user is kept as the store owner user.
				storeOwnerUser = signedIn;
			}
			else
			{
				(principal, access) = await OpenDelegateMailboxAsync(signedIn, id, r.OpenFlags, ct).ConfigureAwait(false);
			}
		}
		else principal = signedIn;
		MailDomain? domain = principal!.DomainId is Guid did ? await _mail.GetDomainByIdAsync(did, ct).ConfigureAwait(false) : null;
		var mailbox = new MapiMailbox(principal, domain, _mail, _mapi, _session.German)
		{
			StoreOwnerUser = storeOwnerUser,
			Access = access,
		};
		_session.OpenStores[principal.Id] = 0;
		IReadOnlyList<MapiFolder> folders = await mailbox.GetFoldersAsync(ct).ConfigureAwait(false);
		// Any earlier handle for this LogonId is released so that a repeated logon does not leave
		// the old logon object in place.
		if (_session.Logons.TryGetValue(r.LogonId, out uint oldHandle)) _session.Release(oldHandle);
		var logon = new LogonObject { Mailbox = mailbox, LogonId = r.LogonId, LogonFlags = r.LogonFlags };
		SetOutput(r, logon);
		// This must run after SetOutput, because it reads the handle that SetOutput just placed at
		// OutputHandleIndex.
		_session.Logons[r.LogonId] = _handles[r.OutputHandleIndex];
		await RestoreDeferredSubmissionsAsync(mailbox, ct).ConfigureAwait(false);
		await EnsureRetentionConfigAsync(mailbox, ct).ConfigureAwait(false);

		WriteHeader(w, r);
		// Only the low three bits of the request flags are echoed back.
		w.WriteByte((byte)(r.LogonFlags & 0x07));
		MapiSpecialFolder[] standard =
		[
			MapiSpecialFolder.Root, MapiSpecialFolder.DeferredAction, MapiSpecialFolder.SpoolerQueue,
			MapiSpecialFolder.IpmSubtree, MapiSpecialFolder.Inbox, MapiSpecialFolder.Outbox,
			MapiSpecialFolder.SentItems, MapiSpecialFolder.DeletedItems, MapiSpecialFolder.CommonViews,
			MapiSpecialFolder.Schedule, MapiSpecialFolder.Finder, MapiSpecialFolder.Views, MapiSpecialFolder.Shortcuts
		];
		// Thirteen folder ids are written in this fixed order, one UInt64 each.
		foreach (MapiSpecialFolder sf in standard) w.WriteUInt64(await mailbox.SpecialFidAsync(sf, ct).ConfigureAwait(false));
		Note($"flags 0x{r.LogonFlags:X2} open 0x{r.OpenFlags:X8} folders {folders.Count}{(access.IsOwner ? "" : " delegate")}");
		w.WriteByte(LogonResponseFlags(principal, access));
		w.WriteGuid(mailbox.MailboxGuid);
		w.WriteUInt16(1);
		w.WriteGuid(mailbox.ReplGuid);
		DateTime now = DateTime.UtcNow; // [second][minute][hour][day of week][day][month][year], UTC
		w.WriteByte((byte)now.Second); w.WriteByte((byte)now.Minute); w.WriteByte((byte)now.Hour);
		w.WriteByte((byte)now.DayOfWeek); w.WriteByte((byte)now.Day); w.WriteByte((byte)now.Month);
		// The year is written as two bytes, after the six single-byte time fields.
		w.WriteUInt16((ushort)now.Year);
		w.WriteUInt64(0);
		w.WriteUInt32(0);
	}
}
