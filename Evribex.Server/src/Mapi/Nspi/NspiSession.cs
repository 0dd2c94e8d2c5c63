namespace Evribex.Server.Mapi.Nspi;

/// <summary>
/// Per-client address-book snapshot. Outlook features refer to rows by MID and later resolve
/// those MIDs back to DNs (GetMatches -> QueryColumns(DN)), so the snapshot only changes when
/// it is explicitly replaced.
/// </summary>
public sealed class NspiSession
{
    /// <summary>
    /// BuildAsync never assigns MIDs below this value.
    /// </summary>
    public const uint FirstMid = 16;

    public IReadOnlyList<NspiEntry> Entries { get; private set; } = Array.Empty<NspiEntry>();
    public Dictionary<uint, NspiEntry> ByMid { get; private set; } = new();
    /// <summary>Above every MID this session has issued, so a new row never reuses one.</summary>
    public uint NextMid { get; private set; } = FirstMid;

    public NspiSession(Guid principalId, Guid serverGuid, IReadOnlyList<NspiEntry> entries, string emsmdbUrl, string nspiUrl)
    {
        PrincipalId = principalId;
        ServerGuid = serverGuid;
        EmsmdbUrl = emsmdbUrl;
        NspiUrl = nspiUrl;
        Replace(entries);
    }

    public Guid PrincipalId { get; }
    public Guid ServerGuid { get; }
    public string EmsmdbUrl { get; }
    public string NspiUrl { get; }
    public DateTimeOffset LoadedUtc { get; private set; }

    public void Replace(IReadOnlyList<NspiEntry> entries)
    {
        Entries = entries;
        // ToDictionary throws on duplicate MIDs. BuildAsync assigns each one once.
        ByMid = entries.ToDictionary(e => e.Mid);
        NextMid = Math.Max(NextMid, entries.Count == 0 ? FirstMid : entries.Max(e => e.Mid) + 1);
        // Marks when this snapshot was built, not when the session began.
        LoadedUtc = DateTimeOffset.UtcNow;
    }
}
