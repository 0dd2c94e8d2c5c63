namespace Evribex.Server.Mapi.Store;

/// <summary>
/// The Inbox rule table a MAPI client sees, kept as JSON in the mailbox's rule-state property:
/// one entry per rule, server-backed ones linked to their visual rule.
/// </summary>
public sealed class MapiRuleState
{
    /// <summary>The next PidTagRuleId to hand out; ids are never reused.</summary>
    public long NextId { get; set; } = 1;

    public List<MapiRuleEntry> Rules { get; set; } = new();
}

/// <summary>One row of the rule table (PidTagRule* properties).</summary>
public sealed class MapiRuleEntry
{
    public long Id { get; set; }
    public int Sequence { get; set; }
    public int State { get; set; }
    public int UserFlags { get; set; }
    public int Level { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Provider { get; set; } = "RuleOrganizer";
    public byte[]? ProviderData { get; set; }
    public byte[] Condition { get; set; } = Array.Empty<byte>();
    public byte[] Actions { get; set; } = Array.Empty<byte>();

    /// <summary>The visual rule this entry mirrors; null for a rule only the client knows.</summary>
    public string? VisualId { get; set; }

    /// <summary>Hash of the visual rule when the entry was built from it; null once the client changed it.</summary>
    public string? VisualHash { get; set; }

    /// <summary>A rule the server cannot run (no visual equivalent); kept for the client only.</summary>
    public bool ClientOnly { get; set; }

    /// <summary>Why the rule is client-only.</summary>
    public string? Reason { get; set; }
}

/// <summary>What the rule mapper needs from the mailbox: addresses, folders and the Keywords tag.</summary>
public sealed class MapiRuleContext
{
    public required string OwnerAddress { get; init; }
    public required Func<ulong, Task<MapiFolder?>> FolderByFid { get; init; }
    public required Func<string, Task<MapiFolder?>> FolderByMailboxName { get; init; }
    public required Func<MapiFolder, ulong> Fid { get; init; }
    public required Func<string, Task<string?>> SmtpOfDn { get; init; }
    public uint KeywordsTag { get; init; }
}
