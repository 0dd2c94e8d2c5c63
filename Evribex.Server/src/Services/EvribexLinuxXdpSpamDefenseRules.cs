namespace Evribex.Server.Services;

/// <summary>
/// One server spam-defense rule of the catalog: its bit in the rule mask, its key (a
/// <see cref="ServerSpamDefenseRules"/> name), what it reads and what it acts on.
/// </summary>
public sealed record ServerSpamDefenseRule(int BitNumber, string Key, IReadOnlyList<string> Sources, IReadOnlyList<string> Targets);

/// <summary>
/// Catalog of the server spam-defense rules, one entry per rule key, each with its own bit.
/// The webmail reports the catalog entry of a rule together with the work it authorizes.
/// </summary>
public static class EvribexLinuxXdpSpamDefenseRules
{
    public static IReadOnlyList<ServerSpamDefenseRule> ServerRuleCatalog { get; } =
    [
        new(0, ServerSpamDefenseRules.TrackingPixelsAndOversizedRemoteImages,
            ["message-html", "remote-image-urls"], ["webmail-remote-image-loading"]),
        new(1, ServerSpamDefenseRules.AttachmentDetonation,
            ["attachment-second-look-authorization"], ["contained-detonation-backend"]),
    ];
}
