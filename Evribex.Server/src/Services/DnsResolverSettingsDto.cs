/*
 * Immutable record carrying a DNS resolver mode with its custom, system and effective server
 * lists.
 */
using System.Collections.Generic;

namespace Evribex.Server.Services
{
    /// <summary>
    /// Record equality compares these lists by reference, not by their contents.
    /// </summary>
    public sealed record DnsResolverSettingsDto(
        string Mode,
        IReadOnlyList<string> CustomServers,
        IReadOnlyList<string> SystemServers,
        IReadOnlyList<string> EffectiveServers);
}
