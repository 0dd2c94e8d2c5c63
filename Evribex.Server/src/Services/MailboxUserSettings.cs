/*
 * Holds one mailbox's mail preferences as a settable document whose lists and dictionary start
 * empty, so a newly created instance has no null collections.
 */
namespace Evribex.Server.Services;

/// <summary>
/// Per-mailbox mail-preference document (block/safe/sweep/snooze/focused).
/// </summary>
public sealed class MailboxUserSettings
{
    public List<string> Blocked { get; set; } = [];
    public List<string> Safe { get; set; } = [];
    public bool TrustOnlyContactsAndSafe { get; set; }
    public bool JunkFilterOff { get; set; }
    public bool ContactsTrusted { get; set; }
    public List<SweepRule> SweepRules { get; set; } = [];
    public List<SnoozeEntry> Snoozed { get; set; } = [];
    public bool FocusedEnabled { get; set; }
    /// <summary>
    /// Keys compare ordinally, so lookups are case-sensitive and culture-independent.
    /// </summary>
    public Dictionary<string, string> FocusedOverrides { get; set; } = new(StringComparer.Ordinal);
}
