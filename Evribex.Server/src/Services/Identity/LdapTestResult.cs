namespace Evribex.Server.Services.Identity;

/// <summary>Outcome of an LDAP connection / bind / root-DSE test. No secrets.</summary>
public sealed record LdapTestResult(
    bool Succeeded,
    string Server,
    string Error,
    string Vendor,
    string NamingContext,
    int? SampleUsers,
    IReadOnlyList<string> Warnings);
