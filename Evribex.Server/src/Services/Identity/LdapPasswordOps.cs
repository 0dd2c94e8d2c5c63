/*
 * Builds LDAP password-change requests and translates directory failures into
 * LdapPasswordChangeException codes, without any I/O. Active Directory changes are modify requests
 * on unicodePwd, and other directories use the extended operation that PasswordModify builds. Map
 * turns a result code and server message into one of the exception's stable codes.
 */
using System.DirectoryServices.Protocols;
using System.Text;

namespace Evribex.Server.Services.Identity;

/// <summary>Pure wire construction + error mapping for LDAP password changes (RFC 3062 / AD unicodePwd).</summary>
public static class LdapPasswordOps
{
    public const string PasswordModifyOid = "1.3.6.1.4.1.4203.1.11.1";

    /// <summary>
    /// Wraps the password in double quotes and encodes it as UTF-16LE. "ab" becomes four quoted
    /// characters, which is 8 bytes.
    /// </summary>
    public static byte[] EncodeUnicodePwd(string password) => Encoding.Unicode.GetBytes("\"" + password + "\"");

    /// <summary>
    /// A single modify request deletes the old encoded value and adds the new one, in that order,
    /// so both parts are applied in the same operation.
    /// </summary>
    public static ModifyRequest AdChange(string userDn, string oldPassword, string newPassword) => new(userDn,
        new DirectoryAttributeModification { Name = "unicodePwd", Operation = DirectoryAttributeOperation.Delete }
            .Apply(m => m.Add(EncodeUnicodePwd(oldPassword))),
        new DirectoryAttributeModification { Name = "unicodePwd", Operation = DirectoryAttributeOperation.Add }
            .Apply(m => m.Add(EncodeUnicodePwd(newPassword))));

    public static ModifyRequest AdReset(string userDn, string newPassword, bool mustChangeAtNextLogon)
    {
        var request = new ModifyRequest(userDn, new DirectoryAttributeModification { Name = "unicodePwd", Operation = DirectoryAttributeOperation.Replace }
            .Apply(m => m.Add(EncodeUnicodePwd(newPassword))));
        // pwdLastSet set to "0" travels in the same request as the replace, and only when a forced
        // change is asked for.
        if (mustChangeAtNextLogon)
            request.Modifications.Add(new DirectoryAttributeModification { Name = "pwdLastSet", Operation = DirectoryAttributeOperation.Replace }.Apply(m => m.Add("0")));
        return request;
    }

    /// <summary>RFC 3062 extended operation. Old password optional (admin reset without old proof).</summary>
    public static ExtendedRequest PasswordModify(string userDn, string? oldPassword, string newPassword)
    {
        // Builds a BER sequence of context-tagged octet strings: tag 0 holds the user DN, tag 1
        // the old password and tag 2 the new one. Tag 1 is left out entirely when oldPassword is
        // null.
        byte[] value = oldPassword is null
            ? BerConverter.Encode("{toto}", 0x80 | 0, Encoding.UTF8.GetBytes(userDn), 0x80 | 2, Encoding.UTF8.GetBytes(newPassword))
            : BerConverter.Encode("{tototo}", 0x80 | 0, Encoding.UTF8.GetBytes(userDn), 0x80 | 1, Encoding.UTF8.GetBytes(oldPassword), 0x80 | 2, Encoding.UTF8.GetBytes(newPassword));
        return new ExtendedRequest(PasswordModifyOid, value);
    }

    /// <summary>Maps a vendor result code + message to a stable code.</summary>
    public static LdapPasswordChangeException Map(ResultCode code, string? serverMessage, Exception? inner = null)
    {
        var message = serverMessage ?? string.Empty;
        bool Has(string text) => message.Contains(text, StringComparison.OrdinalIgnoreCase);

        // Order matters. Message substrings are tested before result codes, so a constraint
        // violation whose message mentions history or quality still gets the detailed policy text.
        // Invalid credentials take precedence over every other category.
        if (Has("00000056") || Has("00000086") || (int)code == 49 /* invalidCredentials */
            || Has("verify old password") || Has("old password is incorrect"))
            return new(LdapPasswordChangeException.OldPasswordWrong, "The current password is wrong.", inner);
        if (Has("0000052D") || Has("quality") || Has("history") || Has("too young") || Has("too short"))
            return new(LdapPasswordChangeException.PasswordPolicy, "The new password does not meet the password policy (complexity, length, history or minimum age).", inner);
        if (code == ResultCode.InsufficientAccessRights || Has("00000005"))
            return new(LdapPasswordChangeException.AccessDenied, "The directory account is not allowed to change this password.", inner);
        // UnwillingToPerform is mapped here too, not only ConfidentialityRequired.
        if (code == ResultCode.UnwillingToPerform || code == ResultCode.ConfidentialityRequired)
            return new(LdapPasswordChangeException.SecureConnectionRequired, "The directory only accepts password changes over LDAPS or StartTLS.", inner);
        if (code == ResultCode.ConstraintViolation)
            return new(LdapPasswordChangeException.PasswordPolicy, "The new password does not meet the password policy.", inner);
        return new(LdapPasswordChangeException.Failed, $"The directory refused the change ({code}).", inner);
    }
}

/// <summary>
/// File-local helper that configures a modification inline and returns it, so a whole request can
/// be built as one expression.
/// </summary>
file static class DirectoryAttributeModificationExtensions
{
    public static DirectoryAttributeModification Apply(this DirectoryAttributeModification m, Action<DirectoryAttributeModification> configure)
    {
        configure(m);
        return m;
    }
}
