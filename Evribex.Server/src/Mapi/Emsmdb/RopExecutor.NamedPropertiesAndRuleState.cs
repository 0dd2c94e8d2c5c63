using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Protocols.Mapi;
using Evribex.Protocols.Mapi.Rops;
using Evribex.Protocols.Mapi.Wire;
using Evribex.Server.Mapi.Store;
using Evribex.Sieve.Models;

namespace Evribex.Server.Mapi.Emsmdb;

/// <summary>
/// Dispatches ROP requests against the shared mailbox stores via
/// <see cref="MapiMailbox"/>; the per-connection <see cref="ObjectHandleTable"/> carries the
/// MAPI object hierarchy (session → logon → folder/message) so handles stay valid across
/// EMSMDB POSTs on one client connection.
/// </summary>
public sealed partial class RopExecutor
{
    private static async Task<string> PointerTraceAsync(MapiMailbox mailbox, IEnumerable<PropValue> values, CancellationToken ct)
    {
        // Only the first value with this tag is traced; when it is absent or does not hold an
        // array of binary entry ids, the trace is empty.
        var v = values.FirstOrDefault(v => v.Tag == 0x36D8_1102);
        if (v.Value is not byte[][] entries)
        {
            return string.Empty;
        }

        try
        {
            var folders = await mailbox.GetFoldersAsync(ct).ConfigureAwait(false);
            var ids = entries.Select(eid =>
            {
                if (eid.Length == 0)
                {
                    return "-";
                }

                var (kind, _, globCnt, _) = MapiIds.ParseEntryId(eid);
                if (kind != MapiIds.EntryIdKind.Folder)
                {
                    // Non-folder entry ids show as "?" plus their byte length, so a 46-byte
                    // message id prints "?46".
                    return "?" + eid.Length;
                }

                // The folder id is rebuilt with replica 1, and "!missing" is appended when no
                // folder in the mailbox has that GlobCnt.
                var fid = MapiIds.MakeId(globCnt, 1);
                return $"0x{fid:X16}" + (folders.Any(x => x.GlobCnt == globCnt) ? "" : "!missing");
            });
            return " 36D8 [" + string.Join(" ", ids) + "]";
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A failed trace reports the entry count and exception type instead of throwing;
            // cancellation still propagates.
            return $" 36D8 [{entries.Length} ids, trace failed: {ex.GetType().Name}]";
        }
    }

    /// <summary>True for property ids in the 0x7DF0–0x7DFF range.</summary>
    private static bool IsInternalTag(uint tag)
    {
        // The property id sits in the upper 16 bits, so tag 0x7DF0_0003 has id 0x7DF0 and counts
        // as internal.
        var id = tag >> 16;
        return id >= 0x7DF0 && id <= 0x7DFF;
    }

    /// <summary>
    /// Maps property names to ids: PS_MAPI names with a LID below 0x8000 map to themselves,
    /// all others are looked up (and created when requested) in the mailbox's named-property
    /// registry. An empty name list returns every registered id.
    /// </summary>
    private async Task GetPropertyIdsFromNamesAsync(RopGetPropertyIdsFromNamesRequest r, MapiWriter w, CancellationToken ct)
    {
        var mailbox = LogonOf(Input(r)).Mailbox;
        var owner = mailbox.Owner.Id;
        // Flag bit 0x02 asks for unknown names to be registered instead of reported as missing.
        var create = (r.Flags & 0x02) != 0;
        var ids = new ushort[r.Names.Count];
        var anyMissing = false;
        if (r.Names.Count == 0)
        {
            var all = await _mapi.ListNamedPropertiesAsync(owner, ct).ConfigureAwait(false);
            WriteHeader(w, r);
            // The wire count is 16 bits, so at most 65535 ids are written and any beyond that are
            // dropped.
            w.WriteUInt16((ushort)Math.Min(all.Count, ushort.MaxValue));
            foreach (var named in all.Take(ushort.MaxValue))
            {
                w.WriteUInt16(named.PropId);
            }
            return;
        }

        for (var i = 0; i < r.Names.Count; i++)
        {
            var n = r.Names[i];
            ushort? id = null;
            // Well-known MAPI ids: echo them back unchanged.
            if (n.Kind == 0x00 && n.Guid == PsMapi && n.Lid < 0x8000)
            {
                id = (ushort)n.Lid;
            }
            else if (n.Kind == 0x00)
            {
                id = await _mapi.GetNamedPropertyIdAsync(owner, n.Guid, n.Lid, null, create, ct).ConfigureAwait(false);
            }
            else if (n.Kind == 0x01 && !string.IsNullOrEmpty(n.Name))
            {
                id = await _mapi.GetNamedPropertyIdAsync(owner, n.Guid, null, n.Name, create, ct).ConfigureAwait(false);
            }
            // Unresolved names, including string names that are empty and unknown kinds, come back
            // as id 0, and the result value then becomes nonzero.
            ids[i] = id ?? 0;
            anyMissing |= id is null;
        }

        // The header is written field by field so the result value can reflect whether any name
        // went unresolved.
        w.WriteByte(r.RopId);
        w.WriteByte(r.ResponseIndex);
        w.WriteUInt32(anyMissing ? 0x0004_0380u : 0);
        w.WriteUInt16((ushort)ids.Length);
        foreach (var id in ids)
        {
            w.WriteUInt16(id);
        }
    }

    /// <summary>PropertyName wire encoding: kind byte, GUID, then LID or length-prefixed string.</summary>
    private static void WritePropertyName(MapiWriter w, byte kind, Guid guid, uint lid, string? name)
    {
        w.WriteByte(kind);
        w.WriteGuid(guid);
        if (kind == 0x00)
        {
            w.WriteUInt32(lid);
        }
        else if (kind == 0x01)
        {
            // Names are UTF-16 with a terminator, so a 10-character name takes 22 bytes; the
            // length byte caps at 0xFE, so names of 127 or more characters are cut to 254 bytes.
            var bytes = System.Text.Encoding.Unicode.GetBytes((name ?? string.Empty) + "\0");
            w.WriteByte((byte)Math.Min(bytes.Length, 0xFE));
            w.WriteBytes(bytes.AsSpan(0, Math.Min(bytes.Length, 0xFE)));
        }
    }

    private async Task GetNamesFromPropertyIdsAsync(RopGetNamesFromPropertyIdsRequest r, MapiWriter w, CancellationToken ct)
    {
        var mailbox = LogonOf(Input(r)).Mailbox;
        var named = (await _mapi.ListNamedPropertiesAsync(mailbox.Owner.Id, ct).ConfigureAwait(false)).ToDictionary(n => n.PropId);
        WriteHeader(w, r);
        w.WriteUInt16((ushort)r.Ids.Length);
        foreach (var id in r.Ids)
        {
            if (id < 0x8000)
            {
                // Well-known MAPI properties resolve directly to their PS_MAPI LID.
                WritePropertyName(w, 0x00, PsMapi, id, null);
                continue;
            }
            if (named.TryGetValue(id, out var n))
            {
                WritePropertyName(w, n.Lid is null ? (byte)0x01 : (byte)0x00, n.PropertySet, n.Lid ?? 0, n.Name);
            }
            else
            {
                // Ids at or above 0x8000 that are not registered get kind 0xFF with an empty GUID.
                WritePropertyName(w, 0xFF, Guid.Empty, 0, null); // unknown id marker
            }
        }
    }

    /// <summary>Enumerates the server's named-property registry, optionally filtered by
    /// property set (GUID) and/or query flags. Returns the ids, then the wire-encoded
    /// PropertyName entries, in the same order.</summary>
    private async Task QueryNamedPropertiesAsync(RopQueryNamedPropertiesRequest r, MapiWriter w, CancellationToken ct)
    {
        var mailbox = LogonOf(Input(r)).Mailbox;
        var all = await _mapi.ListNamedPropertiesAsync(mailbox.Owner.Id, ct).ConfigureAwait(false);
        // Query flag 0x01 drops string names and 0x02 drops numeric names, so both together return
        // nothing; the list stops at 4096 entries.
        var list = all
            .Where(n => (r.Guid is null || n.PropertySet == r.Guid)
                        && !((r.QueryFlags & 0x01) != 0 && n.Name is not null)
                        && !((r.QueryFlags & 0x02) != 0 && n.Lid is not null))
            .Take(4096)
            .ToList();
        WriteHeader(w, r);
        w.WriteUInt16((ushort)list.Count);
        foreach (var n in list)
        {
            w.WriteUInt16(n.PropId);
        }
        foreach (var n in list)
        {
            WritePropertyName(w, n.Lid is null ? (byte)0x01 : (byte)0x00, n.PropertySet, n.Lid ?? 0, n.Name);
        }
    }

    // --- Retention policy list -------------------------------------------

    private const string RetentionConfigKeyPrefix = "mm:"; // deterministic per mailbox owner

    internal static string RetentionConfigKey(Guid ownerId)
    {
        // Hashing the owner id gives the same key for the same owner on every run; the first 16
        // hash bytes form a GUID, so the key is "mm:" plus 32 hex digits.
        var hash = System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes("evribex:mrm:" + ownerId.ToString("N")));
        return RetentionConfigKeyPrefix + new Guid(hash.AsSpan(0, 16)).ToString("N");
    }

    /// <summary>Keeps the per-mailbox policy list (the well-known persisted configuration
    /// message under Inbox) in sync with the user's managed retention policies, so Outlook's
    /// Retention Policies dialog shows and updates them. Written only for owner sessions
    /// with actual policies (or one previously written), and skipped when the XML is
    /// unchanged.</summary>
    private async Task EnsureRetentionConfigAsync(MapiMailbox mailbox, CancellationToken ct)
    {
        try
        {
            var owner = mailbox.Owner;
            if (owner.Type != PrincipalType.User || !mailbox.Access.IsOwner)
            {
                return; // delegate sessions must not write owner configuration
            }
            var inbox = await mailbox.GetSpecialAsync(MapiSpecialFolder.Inbox, ct).ConfigureAwait(false);
            // German is used when no language service is configured or the user's language is
            // "de".
            var german = _services.Languages is not { } languages || languages.ForUser(owner.Id) == "de";
            var tags = MapiRetentionTags.TagsOf(_services.Archive?.GetConfig(owner), german, true);
            var tenant = await _mail.GetTenantByIdAsync(owner.TenantId, ct).ConfigureAwait(false);
            var gobd = MapiRetentionTags.GoBdRetentionDays(mailbox.Domain, tenant);
            var xml = System.Text.Encoding.UTF8.GetBytes(MapiRetentionTags.BuildXml(tags, gobd, german));
            var key = RetentionConfigKey(owner.Id);
            var existing = await _mapi.GetObjectAsync(owner.Id, key, ct).ConfigureAwait(false);
            // An existing record counts only while it is undeleted and still under the current
            // Inbox; otherwise it is rewritten there.
            if (existing is not null && existing.DeletedAtUtc is null
                && existing.ParentKey == inbox.Key)
            {
                var current = await _mapi.GetPropertiesAsync(owner.Id, key, ct).ConfigureAwait(false);
                var old = current.FirstOrDefault(p => p.Tag == 0x7C08_0102);
                // An identical XML body means nothing changed, so no new change number is
                // allocated.
                if (old is not null &&
                    PropertyBag.Decode(old)?.Value is byte[] oldXml &&
                    oldXml.AsSpan().SequenceEqual(xml))
                {
                    return;
                }
            }
            else if (tags.Count == 0 && gobd == 0 && existing is null)
            {
                return; // nothing managed, nothing previously persisted
            }

            // Each write takes a fresh change number so clients see the configuration as changed.
            var glob = await _mapi.AllocateGlobCntAsync(owner.Id, 1, ct).ConfigureAwait(false);
            var now = DateTimeOffset.UtcNow;
            await _mapi.UpsertObjectAsync(new MapiObjectRecord
            {
                PrincipalId = owner.Id,
                ObjectKey = key,
                ParentKey = inbox.Key,
                Kind = MapiObjectKind.PersistedConfiguration,
                ChangeNumber = (long)glob,
                CreatedAtUtc = existing?.CreatedAtUtc ?? now,
                UpdatedAtUtc = now
            }, ct).ConfigureAwait(false);
            await _mapi.SetPropertiesAsync(owner.Id, key,
                [
                    PropertyBag.Encode(new PropValue(0x001A_001F, "IPM.Configuration.MRM")), // PidTagMessageClass
                    PropertyBag.Encode(new PropValue(0x0037_001F, "IPM.Configuration.MRM")), // PidTagSubject
                    PropertyBag.Encode(new PropValue(0x0E07_0003, 1)), // PidTagMessageFlags: read
                    PropertyBag.Encode(new PropValue(0x7C08_0102, xml))
                ], ct).ConfigureAwait(false);
            mailbox.Invalidate();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The list is best effort, so failures are only logged; cancellation still propagates.
            _log.LogDebug(ex, "MAPI retention tags list for {User} not written", mailbox.Owner.Name);
        }
    }

    // --- Folder archive-tag assignment -----------------------------------

    /// <summary>Applies a retention-tag assignment on a folder to the owner's archive record:
    /// the never-archive flag or the per-folder archive age it implies; no tag (or the policy
    /// tag) removes the folder override. Owner sessions only; skipped when unchanged.</summary>
    private async Task ApplyFolderArchiveTagAsync(FolderObject f, Guid? archiveTag, CancellationToken ct)
    {
        var mailbox = f.Logon.Mailbox;
        var archive = _services.Archive;
        if (!mailbox.Access.IsOwner || f.Folder.Mailbox is null || archive is null)
        {
            return;
        }
        var folder = f.Folder.Mailbox;
        var never = archiveTag == MapiRetentionTags.NeverArchiveTag;
        // No tag and the never-archive tag both leave the age null, so only an archive tag yields
        // a folder age.
        int? age = archiveTag is { } t && !never ? MapiRetentionTags.ArchiveAgeOf(t) : null;
        // The policy tag carries the per-user default age; persisting its age as the folder
        // override would go stale when the admin changes the default.
        if (age is { } a && a == MapiRetentionTags.PolicyAgeOf(archive.GetConfig(mailbox.Owner)))
        {
            // A matching policy age clears the override, so the folder follows the user default.
            age = null;
        }
        // Current effective state from the service record.
        var current = archive.RecordOf(mailbox.Owner.Id);
        // A missing archive record reads as neither never-archive nor any folder age.
        var currentNever = current?.NeverArchiveFolderIds.Contains(folder.Id) == true;
        int? currentAge = current?.FolderArchiveDays is { } m && m.TryGetValue(folder.Id, out var d)
            ? d : null;
        // Skipping unchanged state avoids rewriting the archive record on every property save.
        if (never == currentNever && age == currentAge)
        {
            return;
        }
        await archive.UpdateUserAsync(mailbox.Owner.Id, u =>
        {
            // Both settings are cleared before reapplying, so the folder ends with at most one of
            // them, or none.
            u.NeverArchiveFolderIds.Remove(folder.Id);
            // Stored records may hold no per-folder map yet.
            u.FolderArchiveDays ??= new Dictionary<Guid, int>();
            u.FolderArchiveDays.Remove(folder.Id);
            if (never)
            {
                u.NeverArchiveFolderIds.Add(folder.Id);
            }
            if (age is { } days)
            {
                u.FolderArchiveDays[folder.Id] = days;
            }
        }, ct).ConfigureAwait(false);
    }

    // --- Item retention blob ---------------------------------------------

    /// <summary>Archive tag from a decoded item retention blob (16-byte GUID), or null
    /// for anything else.</summary>
    internal static Guid? ArchiveTagOf(object? value) => value is byte[] b && b.Length == 16 ? new Guid(b) : null;

    // --- Rules -------------------------------------------------------------

    private async Task<MapiRuleState> LoadRuleStateAsync(Guid owner, CancellationToken ct)
    {
        var props = await _mapi.GetPropertiesAsync(owner, RulesStateKey, ct).ConfigureAwait(false);
        var raw = props.FirstOrDefault(p => p.Tag == RulesStateTag);
        if (raw is not null)
        {
            try
            {
                // A JSON null deserializes to null and is replaced by default state, as corrupt
                // JSON is.
                return JsonSerializer.Deserialize<MapiRuleState>(raw.Value, RulesJson) ?? new();
            }
            catch (JsonException)
            {
                // corrupt state: fall through to defaults
            }
        }
        return new MapiRuleState();
    }

    private Task SaveRuleStateAsync(Guid owner, MapiRuleState state, CancellationToken ct) =>
        _mapi.SetPropertiesAsync(owner, RulesStateKey,
            [new MapiStoredProperty(RulesStateTag, JsonSerializer.SerializeToUtf8Bytes(state, RulesJson))], ct);

    private async Task<MapiRuleContext> RuleContextAsync(MapiMailbox mailbox, CancellationToken ct)
    {
        var named = await mailbox.NamedAsync(ct).ConfigureAwait(false);
        return new MapiRuleContext
        {
            OwnerAddress = mailbox.Owner.Name.ToLowerInvariant(),
            FolderByFid = fid => mailbox.GetFolderAsync(fid, ct),
            FolderByMailboxName = async name =>
            {
                var folders = await mailbox.GetFoldersAsync(ct).ConfigureAwait(false);
                return folders.FirstOrDefault(f => f.Mailbox?.Name.Equals(name, StringComparison.OrdinalIgnoreCase) == true);
            },
            Fid = mailbox.Fid,
            SmtpOfDn = async dn =>
            {
                if (MapiIds.PrincipalIdFromDn(dn) is not { } id)
                {
                    return null;
                }
                var p = await _mail.GetPrincipalByIdAsync(id, ct).ConfigureAwait(false);
                // Principals from another tenant resolve to null, as unparseable DNs do.
                return p is not null && p.TenantId == mailbox.Owner.TenantId ? p.Name.ToLowerInvariant() : null;
            },
            // The Keywords named property, resolved through the mailbox's name-to-id mapping.
            KeywordsTag = named.Tag(NamedProps.Keywords)
        };
    }

    private async Task<(Evribex.Core.Domain.UserSieveScript? Account, List<VisualRule> Rules)> LoadVisualRulesAsync(
        Guid owner, CancellationToken ct)
    {
        var script = await _mail.GetActiveSieveScriptAsync(owner, ct).ConfigureAwait(false);
        var rules = new List<VisualRule>();
        if (script is not null && !string.IsNullOrWhiteSpace(script.VisualRulesJson))
        {
            try
            {
                // A JSON null array yields no rules; the script is still returned so callers keep
                // the account record.
                rules.AddRange(JsonSerializer.Deserialize<VisualRule[]>(script.VisualRulesJson) ?? Array.Empty<VisualRule>());
            }
            catch (JsonException)
            {
                // a corrupt blob is treated as empty
            }
        }
        return (script, rules);
    }

    /// <summary>
    /// A script counts as custom when it has source but no visual rules, and its source, ignoring
    /// leading whitespace and case, does not start with CompilerMarker.
    /// </summary>
    private static bool IsCustomSieve(Evribex.Core.Domain.UserSieveScript? script) =>
        script is not null
        && string.IsNullOrWhiteSpace(script.VisualRulesJson)
        && !string.IsNullOrWhiteSpace(script.SieveSource)
        && !script.SieveSource.TrimStart().StartsWith(CompilerMarker, StringComparison.OrdinalIgnoreCase);
}
