namespace Evribex.Server.Services;

/// <summary>What licence a request path needs, for <see cref="LicenseFeatureGate.UseLicenseGates"/>.</summary>
public enum LicenseGateKind
{
    /// <summary>Not licence-gated.</summary>
    None,
    /// <summary>A Microsoft protocol endpoint (ActiveSync, EWS, MAPI over HTTP, Autodiscover).</summary>
    MicrosoftProtocol,
    /// <summary>An admin API of a Microsoft-compatibility feature.</summary>
    EnterpriseAdmin,
    /// <summary>An API of a Business module.</summary>
    BusinessAdmin,
}

/// <summary>Classifies request paths (case-insensitive prefixes) into licence gates.</summary>
public static class LicenseFeatureRoutes
{
    private static readonly string[] MicrosoftProtocolPrefixes =
        ["/Microsoft-Server-ActiveSync", "/EWS/", "/mapi/", "/autodiscover/"];

    private static readonly string[] EnterpriseAdminPrefixes =
        ["/api/admin/microsoft-cloud", "/api/admin/coexistence", "/api/admin/migrate/exchange"];

    private static readonly string[] BusinessPrefixes =
        ["/api/admin/esp", "/api/v1/audiences", "/api/v1/campaigns", "/api/v1/topics",
         "/api/admin/transactional-send"];

    /// <summary>The gate for <paramref name="path"/>; the method is not needed by the current rules.</summary>
    public static LicenseGateKind Classify(string? path, string? method)
    {
        _ = method;
        if (string.IsNullOrEmpty(path)) return LicenseGateKind.None;
        if (Matches(path, MicrosoftProtocolPrefixes)) return LicenseGateKind.MicrosoftProtocol;
        if (Matches(path, EnterpriseAdminPrefixes)) return LicenseGateKind.EnterpriseAdmin;
        if (Matches(path, BusinessPrefixes)) return LicenseGateKind.BusinessAdmin;
        return LicenseGateKind.None;
    }

    private static bool Matches(string path, string[] prefixes)
    {
        foreach (var prefix in prefixes)
        {
            var bare = prefix.TrimEnd('/');
            if (path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                || path.Equals(bare, StringComparison.OrdinalIgnoreCase)
                || (path.StartsWith(bare, StringComparison.OrdinalIgnoreCase) && path.Length > bare.Length && path[bare.Length] is '/' or '.'))
                return true;
        }
        return false;
    }
}
