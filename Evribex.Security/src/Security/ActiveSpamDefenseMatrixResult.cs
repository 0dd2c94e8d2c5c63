using Evribex.Server.Services;

namespace Evribex.Security.Security;

/// <summary>Who stands behind an address in the active-defense view: its pseudonymous resident id and the label logs show for it.</summary>
public sealed class ActiveSpamDefenseMatrixResult
{
    public string? EffectiveResidentId { get; init; }
    public string? MaskedResidentId { get; init; }
}

/// <summary>Log labels for addresses that show no full address.</summary>
public static class KeyringCredentialMaskHelper
{
    /// <summary>
    /// "a.b.c.x", the IPv4 address with its last octet masked, followed by "#" and the first 8 digits of
    /// its resident id when <paramref name="includeResidentId"/> is set; <paramref name="prefix"/>, when
    /// given, stands before it. Anything but an IPv4 address gives "masked".
    /// </summary>
    public static string BuildSanitizedResidentIdLogLabelForIpv4Address(string ipv4, ServerSecretKeyring keyring, bool includeResidentId, string? prefix)
    {
        var parts = (ipv4 ?? string.Empty).Split('.');
        var label = parts.Length == 4 && System.Net.IPAddress.TryParse(ipv4, out _) ? $"{parts[0]}.{parts[1]}.{parts[2]}.x" : "masked";
        if (includeResidentId && label != "masked") label += "#" + keyring.ComputeLinkShieldResidentIdUnsaltedUtf8(ipv4!)[..8];
        return prefix is null ? label : prefix + label;
    }
}
