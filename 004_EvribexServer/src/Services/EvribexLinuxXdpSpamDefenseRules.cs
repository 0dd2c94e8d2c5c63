namespace Evribex.Server.Services;

/// <summary>One server spam-defense rule of the catalog: its bit in the rule mask, key, and what it reads and acts on.</summary>
public sealed record SpamDefenseRuleDescriptor(int BitNumber, string Key, string[] Sources, string[] Targets);

/// <summary>The server spam-defense rules by bit number, keyed by <see cref="ServerSpamDefenseRules"/>.</summary>
public static class EvribexLinuxXdpSpamDefenseRules
{
    public static readonly IReadOnlyList<SpamDefenseRuleDescriptor> ServerRuleCatalog =
    [
        new(0, ServerSpamDefenseRules.TrackingPixelsAndOversizedRemoteImages, ["inbound-smtp"], ["html-body", "remote-images"]),
        new(1, ServerSpamDefenseRules.AttachmentDetonation, ["inbound-smtp"], ["attachments"]),
    ];
}
