/*
 * Opens an LDAP session from source settings, bind DN and password.
 */
namespace Evribex.Server.Services.Identity;

public interface ILdapConnector
{
    ILdapSession Connect(
        LdapSourceSettings settings,
        string bindDn,
        string password,
        string? preferredServer = null);
}
