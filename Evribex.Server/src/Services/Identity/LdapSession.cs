/*
 * Defines directory access that does not depend on the transport. LdapEntry holds raw attribute
 * bytes keyed case-insensitively, and ILdapSession is the contract for search, root DSE reads and
 * password changes. A small exception hierarchy lets callers catch LdapDirectoryException broadly,
 * or react separately to bad credentials, an unavailable server or a coded password failure.
 */
namespace Evribex.Server.Services.Identity;

/// <summary>One attribute-complete directory entry, transport independent.</summary>
public sealed class LdapEntry
{
    public LdapEntry(string distinguishedName, IReadOnlyDictionary<string, IReadOnlyList<byte[]>> attributes)
    {
        DistinguishedName = distinguishedName;
        // The case-insensitive copy means "mail" and "Mail" reach the same attribute whatever
        // casing the server returned.
        Attributes = new Dictionary<string, IReadOnlyList<byte[]>>(attributes, StringComparer.OrdinalIgnoreCase);
    }

    public string DistinguishedName { get; }
    public IReadOnlyDictionary<string, IReadOnlyList<byte[]>> Attributes { get; }

    /// <summary>
    /// A missing attribute reads as an empty list, so GetAll yields nothing and Get/GetBytes return
    /// null instead of throwing. Get decodes only the first value as UTF-8, so binary attributes
    /// should be read with GetBytes.
    /// </summary>
    public IReadOnlyList<byte[]> GetBytesAll(string name) => Attributes.TryGetValue(name, out var v) ? v : Array.Empty<byte[]>();
    public byte[]? GetBytes(string name) => GetBytesAll(name) is { Count: > 0 } a ? a[0] : null;
    public IReadOnlyList<string> GetAll(string name) => GetBytesAll(name).Select(b => System.Text.Encoding.UTF8.GetString(b)).ToArray();
    public string? Get(string name) => GetBytes(name) is { } b ? System.Text.Encoding.UTF8.GetString(b) : null;

    /// <summary>
    /// UTF-8 encodes each text value. Keys that differ only in case make ToDictionary throw.
    /// </summary>
    public static LdapEntry FromStrings(string dn, IReadOnlyDictionary<string, string[]> values) =>
        new(dn, values.ToDictionary(kv => kv.Key, kv => (IReadOnlyList<byte[]>)kv.Value.Select(v => System.Text.Encoding.UTF8.GetBytes(v)).ToArray(), StringComparer.OrdinalIgnoreCase));
}

public class LdapDirectoryException : Exception
{
    public LdapDirectoryException(string message, Exception? inner = null) : base(message, inner) { }
}
public sealed class LdapInvalidCredentialsException : LdapDirectoryException { public LdapInvalidCredentialsException(string message, Exception? inner = null) : base(message, inner) { } }
public sealed class LdapUnavailableException : LdapDirectoryException { public LdapUnavailableException(string message, Exception? inner = null) : base(message, inner) { } }

/// <summary>
/// A bound directory session.
/// </summary>
public interface ILdapSession : IDisposable
{
    string Server { get; }
    IReadOnlyList<LdapEntry> Search(string baseDn, string filter, IReadOnlyList<string> attributes, int sizeLimit = 0);
    LdapEntry ReadRootDse();
    /// <summary>
    /// The default body throws with code Failed, so a session that does not override it reports
    /// password changes as unsupported.
    /// </summary>
    void ChangePassword(string userDn, string oldPassword, string newPassword, bool activeDirectory,
        bool mustChangeAtNextLogon = false) =>
        throw new LdapPasswordChangeException(LdapPasswordChangeException.Failed, "Password changes are not supported by this directory connector.");
}

public sealed class LdapPasswordChangeException : LdapDirectoryException
{
    public const string OldPasswordWrong = "OLD_PASSWORD_WRONG";
    public const string PasswordPolicy = "PASSWORD_POLICY";
    public const string AccessDenied = "ACCESS_DENIED";
    public const string SecureConnectionRequired = "SECURE_CONNECTION_REQUIRED";
    public const string Failed = "FAILED";

    /// <summary>
    /// Code holds one of the constants above, chosen by LdapPasswordOps.Map or by the default
    /// ChangePassword.
    /// </summary>
    public LdapPasswordChangeException(string code, string message, Exception? inner = null) : base(message, inner) => Code = code;
    public string Code { get; }
}
