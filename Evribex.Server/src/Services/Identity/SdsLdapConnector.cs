/*
 * Opens an authenticated LDAP v3 session by trying the configured directory servers in turn and
 * binding with a DN and password. Connect gets the server order from OrderedServers, builds each
 * connection with Open, and binds on it. Code 49 ends the attempt at once as bad credentials,
 * while any other LDAP or transport failure is recorded before the next server is tried. When
 * every server fails, one exception lists each failure. The returned session owns its connection
 * and offers a root DSE read, paged subtree search, password change and Dispose, which the caller
 * must call.
 */
using System.DirectoryServices.Protocols;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace Evribex.Server.Services.Identity;

/// <summary>
/// <see cref="ILdapConnector"/> over System.DirectoryServices.Protocols — the cross-platform managed LDAP v3 client.
/// Implicit TLS ("ldaps") is native on every platform; "starttls" sends the StartTls extended operation at connect.
/// </summary>
public sealed class SdsLdapConnector : ILdapConnector
{
    // result codes that mean "this server is sick" (failover to the next DC) rather than "this credential is wrong".
    // 81, 85 and 91 are the client-side server-down, timeout and connect-error codes, which ResultCode does not define.
    private static readonly int[] UnavailableCodes =
        [(int)ResultCode.Busy, (int)ResultCode.Unavailable, (int)ResultCode.Other, 81, 85, 91];
    /// <summary>
    /// This is the one LDAP result code that stops failover, because a rejected password would be
    /// rejected by every server.
    /// </summary>
    private const int ResultInvalidCredentials = 49;

    public ILdapSession Connect(LdapSourceSettings settings, string bindDn, string password, string? preferredServer = null)
    {
        // The password is checked before any server is contacted, so a rejected value surfaces as
        // invalid credentials and never as an unavailable directory.
        if (!Evribex.Core.Abstractions.CredentialGuard.IsAcceptablePassword(password))
        {
            throw new LdapInvalidCredentialsException("Empty or invalid password.");
        }

        var servers = OrderedServers(settings, preferredServer);
        if (servers.Count == 0)
        {
            throw new LdapDirectoryException("No directory server configured.");
        }

        var failures = new List<string>();
        foreach (var (host, port) in servers)
        {
            // Declared outside the try so each catch can dispose a connection that opened but
            // failed to bind.
            LdapConnection? connection = null;
            try
            {
                connection = Open(settings, host, port);
                // No network traffic happens before Bind, so unreachable hosts, TLS failures and
                // StartTls refusals all surface here and go to the catches below.
                connection.Bind(new NetworkCredential(bindDn, password));
                // The session takes ownership of the connection. Its "host:port" name has the same
                // form OrderedServers matches, so a caller can pass it back as preferredServer to
                // stay on this server.
                return new SdsLdapSession(connection, $"{host}:{port}");
            }
            catch (LdapException e) when (e.ErrorCode == ResultInvalidCredentials)
            {
                // The connection is disposed before rethrowing, so a failed bind leaves no open
                // socket.
                connection?.Dispose();
                throw new LdapInvalidCredentialsException($"Bind rejected by {host}:{port} ({e.ServerErrorMessage ?? e.Message}).", e);
            }
            catch (LdapException e) when (UnavailableCodes.Contains(e.ErrorCode))
            {
                connection?.Dispose();
                failures.Add($"{host}:{port}: {e.Message}");
            }
            catch (Exception e) when (e is LdapException or DirectoryOperationException or PlatformNotSupportedException or TimeoutException or System.ComponentModel.Win32Exception)
            {
                // Besides transport errors, this also catches an LdapException with any code other
                // than 49 that is outside the list, so those fail over too.
                connection?.Dispose();
                failures.Add($"{host}:{port}: {e.Message}");
            }
        }

        // Reached only after every server failed, for example "dc1:636: timeout; dc2:389:
        // refused".
        throw new LdapUnavailableException("No directory server reachable: " + string.Join("; ", failures));
    }

    /// <summary>The configured DCs as <c>(host, port)</c> pairs: scheme/port stripped, de-duplicated (order preserved), and a
    /// <paramref name="preferredServer"/> moved to the front (the per-source sticky failover choice). Exposed for tests.</summary>
    public static List<(string Host, int Port)> OrderedServers(LdapSourceSettings settings, string? preferredServer)
    {
        // With Port 0, "ldaps" in any case or no value gives 636 and every other value gives 389.
        var defaultPort = settings.Port > 0 ? settings.Port : (string.Equals(settings.Security ?? "ldaps", "ldaps", StringComparison.OrdinalIgnoreCase) ? 636 : 389);
        var list = new List<(string Host, int Port)>();
        foreach (var raw in settings.Servers)
        {
            var s = raw.Trim();
            if (s.Length == 0) continue;
            if (s.StartsWith("ldaps://", StringComparison.OrdinalIgnoreCase)) s = s[8..];
            else if (s.StartsWith("ldap://", StringComparison.OrdinalIgnoreCase)) s = s[7..];
            s = s.TrimEnd('/');
            var port = defaultPort;
            var colon = s.LastIndexOf(':');
            // A port is split off only when it parses into 1 to 65535. Otherwise, as in
            // "dc:70000", the whole text stays the host with the default port. The ']' test keeps
            // "[::1]" intact, while "[::1]:389" still splits.
            if (colon > 0 && !s.EndsWith(']') && int.TryParse(s[(colon + 1)..], out var p) && p > 0 && p < 65536)
            {
                port = p;
                s = s[..colon];
            }
            // Duplicates must match exactly, and the host comparison is case-sensitive, so "DC1"
            // and "dc1" are both kept. The first occurrence keeps its place.
            if (!list.Contains((s, port))) list.Add((s, port));
        }
        if (!string.IsNullOrWhiteSpace(preferredServer))
        {
            // The match ignores case. An index of -1 (not configured) or 0 (already first) leaves
            // the order unchanged.
            var idx = list.FindIndex(x => $"{x.Host}:{x.Port}".Equals(preferredServer, StringComparison.OrdinalIgnoreCase));
            if (idx > 0)
            {
                var chosen = list[idx];
                list.RemoveAt(idx);
                list.Insert(0, chosen);
            }
        }
        return list;
    }

    private static LdapConnection Open(LdapSourceSettings settings, string host, int port)
    {
        var identifier = new LdapDirectoryIdentifier(host, port, fullyQualifiedDnsHostName: false, connectionless: false);
        var connection = new LdapConnection(identifier);
        // Example: TimeoutSeconds 0 becomes 2 seconds and 300 becomes 120.
        connection.Timeout = TimeSpan.FromSeconds(Math.Clamp(settings.TimeoutSeconds, 2, 120));
        // Basic means a simple bind that sends the DN and password as given.
        connection.AuthType = AuthType.Basic;

        var options = connection.SessionOptions;
        options.ProtocolVersion = 3;
        // Referrals are not followed, so every operation stays on the server that was bound.
        options.ReferralChasing = ReferralChasingOptions.None;

        // Only "ldaps" and "starttls" turn on TLS. "none" or any other value connects in plain
        // LDAP.
        var security = (settings.Security ?? "ldaps").ToLowerInvariant();
        if (settings.AllowUntrustedCertificate && security != "none")
        {
            // Every server certificate is accepted when this is set. Where the platform refuses
            // the callback, the exception is swallowed and default validation applies.
            try { options.VerifyServerCertificate = (_, _) => true; } catch (PlatformNotSupportedException) { /* no-op on platforms that pin chain validation */ }
        }

        if (security == "ldaps")
        {
            options.SecureSocketLayer = true;
        }
        else if (security == "starttls")
        {
            // .NET sends + validates the StartTls extended operation during Connect(); a server that refuses it throws here.
            options.StartTransportLayerSecurity(null);
        }

        return connection;
    }

    private sealed class SdsLdapSession(LdapConnection connection, string server) : ILdapSession
    {
        public string Server { get; } = server;

        public LdapEntry? ReadRootDse()
        {
            try
            {
                // An empty base DN with base scope reads the root DSE entry rather than a
                // directory object.
                var request = new SearchRequest(string.Empty, "(objectClass=*)", SearchScope.Base,
                    "highestCommittedUSN", "defaultNamingContext", "dnsHostName", "supportedControl", "vendorName", "namingContexts");
                var response = (SearchResponse)connection.SendRequest(request);
                if (response.Entries.Count == 0) return null;
                var entry = response.Entries[0];
                var attributes = new Dictionary<string, IReadOnlyList<byte[]>>(StringComparer.OrdinalIgnoreCase);
                foreach (DirectoryAttribute attribute in entry.Attributes.Values)
                {
                    // Values are kept as raw bytes, so binary and text attributes share one shape.
                    // Callers decode them as needed.
                    attributes[attribute.Name!] = attribute.GetValues(typeof(byte[])).Cast<byte[]>().ToArray();
                }
                return new LdapEntry(string.Empty, attributes);
            }
            catch (DirectoryOperationException)
            {
                // Only a DirectoryOperationException becomes null. Transport LdapExceptions
                // propagate to the caller.
                return null;
            }
        }

        /// <summary>Subtree search in pages of 500; <paramref name="sizeLimit"/> 0 reads every entry.</summary>
        public IReadOnlyList<LdapEntry> Search(string baseDn, string filter, IReadOnlyList<string> attributes, int sizeLimit = 0)
        {
            var results = new List<LdapEntry>();
            // One control is reused across pages, and its cookie is updated after each response to
            // ask for the next page.
            var paging = new PageResultRequestControl(500);
            try
            {
                while (true)
                {
                    var request = new SearchRequest(baseDn, filter, SearchScope.Subtree, attributes.ToArray());
                    request.Controls.Add(paging);
                    var response = (SearchResponse)connection.SendRequest(request);
                    foreach (SearchResultEntry entry in response.Entries)
                    {
                        var values = new Dictionary<string, IReadOnlyList<byte[]>>(StringComparer.OrdinalIgnoreCase);
                        foreach (DirectoryAttribute attribute in entry.Attributes.Values)
                            values[attribute.Name!] = attribute.GetValues(typeof(byte[])).Cast<byte[]>().ToArray();
                        results.Add(new LdapEntry(entry.DistinguishedName, values));
                        // Example: with sizeLimit 750, the first page adds 500 entries and the
                        // second stops after 250 more, partway through the page.
                        if (sizeLimit > 0 && results.Count >= sizeLimit)
                            return results;
                    }
                    var cookie = response.Controls.OfType<PageResultResponseControl>().FirstOrDefault()?.Cookie;
                    // A missing or empty cookie marks the last page.
                    if (cookie is not { Length: > 0 })
                        return results;
                    paging.Cookie = cookie;
                }
            }
            catch (LdapException e) when (UnavailableCodes.Contains(e.ErrorCode))
            {
                // Only unavailable-class codes are wrapped. Any other LdapException reaches the
                // caller unchanged.
                throw new LdapUnavailableException($"{Server}: {e.Message}", e);
            }
        }

        public void ChangePassword(string userDn, string? oldPassword, string newPassword, bool activeDirectory, bool mustChangeAtNextLogon = false)
        {
            // Outside AD this uses the password-modify operation with the old password. In AD, an
            // old password selects a user change, and a null one selects an administrative reset
            // that can force a change at next logon.
            DirectoryRequest request = !activeDirectory
                ? LdapPasswordOps.PasswordModify(userDn, oldPassword!, newPassword)
                : oldPassword is not null
                    ? LdapPasswordOps.AdChange(userDn, oldPassword, newPassword)
                    : LdapPasswordOps.AdReset(userDn, newPassword, mustChangeAtNextLogon);
            try
            {
                connection.SendRequest(request);
            }
            catch (DirectoryOperationException e)
            {
                // The server's result code is mapped. When there is no response, Other is used,
                // and here it is mapped like any other code rather than treated as unavailable.
                throw LdapPasswordOps.Map((ResultCode?)e.Response?.ResultCode ?? ResultCode.Other, e.Response?.ErrorMessage ?? e.Message, e);
            }
            catch (LdapException e) when (UnavailableCodes.Contains(e.ErrorCode))
            {
                throw new LdapUnavailableException($"{Server}: {e.Message}", e);
            }
            catch (LdapException e)
            {
                // Remaining client-side codes are mapped as result codes too.
                throw LdapPasswordOps.Map((ResultCode)e.ErrorCode, e.ServerErrorMessage ?? e.Message, e);
            }
        }

        /// <summary>
        /// Closing the session closes its connection.
        /// </summary>
        public void Dispose() => connection.Dispose();
    }
}
