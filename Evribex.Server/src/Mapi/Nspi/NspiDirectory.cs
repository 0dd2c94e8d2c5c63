/*
 * Builds a per-viewer address-book snapshot for NSPI and the MAPI endpoint URLs that go with it.
 * BuildAsync turns the directory listing into sorted NspiEntry rows, each with MIDs, DNs and proxy
 * addresses. CreateSessionAsync wraps those rows and the URLs from MapiUrls in a new NspiSession.
 * RefreshAsync rebuilds the rows and renumbers them against the session's existing MIDs. MapiUrls
 * picks the public host from configuration first, then from the request, and swaps an autodiscover
 * host for the server's own name.
 */
using Microsoft.Extensions.DependencyInjection;
using Evribex.Core.Domain;
using Evribex.Core.Abstractions;
using Evribex.Protocols.Mapi;
using Evribex.Server.Services;

namespace Evribex.Server.Mapi.Nspi;

public sealed class NspiDirectory
{
    private readonly DirectoryService _directory;
    private readonly IMailStore _store;

    public NspiDirectory(DirectoryService directory, IMailStore store)
    {
        _directory = directory;
        _store = store;
    }

    public async Task<NspiSession> CreateSessionAsync(Principal viewer, Microsoft.AspNetCore.Http.HttpContext http, CancellationToken ct)
    {
        var entries = await BuildAsync(viewer, ct).ConfigureAwait(false);
        var (emsmdb, nspi) = await MapiUrls.ForAsync(http, viewer, _store, ct).ConfigureAwait(false);
        return new NspiSession(viewer.Id, Guid.NewGuid(), entries, emsmdb, nspi);
    }

    public async Task RefreshAsync(NspiSession session, Principal viewer, CancellationToken ct)
    {
        var entries = await BuildAsync(viewer, ct).ConfigureAwait(false);
        // A person already listed keeps the MID the client holds; a newcomer takes one above every
        // MID the session has issued, so no MID comes to name a different person.
        var held = session.Entries.ToDictionary(e => e.PrincipalId, e => e.Mid);
        // BuildAsync's fresh MIDs are discarded here. For example, a session holding 16 and 17
        // (NextMid 18) that rebuilds to A (held 17), B (new) and C (held 16) gives B 18, and
        // Replace then raises NextMid to 19.
        uint next = session.NextMid;
        session.Replace(entries.Select(e => e with { Mid = held.TryGetValue(e.PrincipalId, out var m) ? m : next++ }).ToList());
    }

    private async Task<IReadOnlyList<NspiEntry>> BuildAsync(Principal viewer, CancellationToken ct)
    {
        var all = await _directory.ListAsync(viewer, ct).ConfigureAwait(false);
        // Only entries whose email contains '@' are kept, so the domain fallback below always
        // finds a part after '@'.
        var persons = all.Where(e => e.Email.Contains('@')).ToList();
        // The viewer always gets a row, even when the listing omitted them or their entry was
        // filtered out above.
        if (!persons.Any(e => e.PrincipalId == viewer.Id))
        {
            persons.Add(new DirectoryEntry(viewer.Id, viewer.Name,
                string.IsNullOrWhiteSpace(viewer.DisplayName) ? viewer.Name : viewer.DisplayName,
                "user", null, null, null, null, viewer.DomainId, null));
        }

        // Maps domain id to domain name for the tenant; it is used to build each entry's mailbox
        // DN.
        var domains = (await _store.ListDomainsAsync(viewer.TenantId, ct).ConfigureAwait(false))
            .ToDictionary(d => d.Id, d => d.Name);

        var result = new List<NspiEntry>(persons.Count);
        // MIDs run consecutively from FirstMid in sort order, so three persons get 16, 17 and 18.
        uint mid = NspiSession.FirstMid;
        foreach (var e in persons
                     .OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase)
                     .ThenBy(x => x.Email, StringComparer.OrdinalIgnoreCase))
        {
            // The domain comes from the tenant map when DomainId resolves, otherwise from the text
            // after the first '@' of the email, so "x@y" gives "y".
            var domain = e.DomainId != null && domains.TryGetValue(e.DomainId.Value, out var d)
                ? d
                : e.Email[(e.Email.IndexOf('@') + 1)..];
            // The uppercase "SMTP:" prefix marks the primary address and lowercase "smtp:" marks
            // secondary ones, following the proxy-address convention.
            var proxies = new List<string> { "SMTP:" + e.Email };
            // Extra addresses are loaded only for the viewer's own row, which costs one store call
            // per build.
            if (e.PrincipalId == viewer.Id)
            {
                var addresses = await _store.ListAddressesAsync(viewer.Id, ct).ConfigureAwait(false);
                foreach (var a in addresses)
                {
                    // Disabled and masked addresses are skipped, as is a case-insensitive match of
                    // the primary, so the primary is not listed twice.
                    if (a.IsEnabled && !a.IsMasked && !a.Address.Equals(e.Email, StringComparison.OrdinalIgnoreCase))
                        proxies.Add("smtp:" + a.Address);
                }
            }
            result.Add(new NspiEntry(
                mid++,
                e.PrincipalId,
                e.Email,
                string.IsNullOrWhiteSpace(e.Name) ? e.Email : e.Name,
                e.Type,
                e.Department,
                e.Phone,
                e.Title,
                e.Organization,
                MapiIds.UserDn(e.PrincipalId),
                MapiIds.MailboxDn(e.PrincipalId, domain),
                proxies));
        }
        return result;
    }
}

/// <summary>
/// Entry in Exchange's GAL shape: MID is the row key, DN is the object's EssDN, and HomeMdb is
/// the DN of the entry's mailbox.
/// </summary>
public sealed record NspiEntry(
    uint Mid,
    Guid PrincipalId,
    string Email,
    string DisplayName,
    string Type,
    string? Department,
    string? Phone,
    string? Title,
    string? Company,
    string Dn,
    string HomeMdb,
    IReadOnlyList<string> ProxyAddresses);

public static class MapiUrls
{
    /// <summary>
    /// Builds the EMSMDB and NSPI endpoint URLs for the principal's mailbox on the public host.
    /// </summary>
    public static async Task<(string EmsmdbUrl, string NspiUrl)> ForAsync(
        Microsoft.AspNetCore.Http.HttpContext http, Principal principal, IMailStore store, CancellationToken ct)
    {
        var host = PublicHost(http);
        var domain = principal.DomainId == null
            ? null
            : await store.GetDomainByIdAsync(principal.DomainId.Value, ct).ConfigureAwait(false);
        // With no domain, the text after the first '@' of the principal name is used; if there is
        // no '@', IndexOf gives -1, so the whole name is taken.
        var name = domain?.Name ?? principal.Name[(principal.Name.IndexOf('@') + 1)..];
        // The GUID is written in "D" format (hyphenated), followed by '@' and the domain name.
        var mailboxId = $"{principal.Id:D}@{name}";
        return ($"https://{host}/mapi/emsmdb/?MailboxId={mailboxId}",
                $"https://{host}/mapi/nspi/?MailboxId={mailboxId}");
    }

    public static string PublicHost(Microsoft.AspNetCore.Http.HttpContext http)
    {
        var cfg = http.RequestServices.GetRequiredService<Microsoft.Extensions.Configuration.IConfiguration>();
        var configured = cfg["Mapi:PublicHost"];
        // A configured host wins and is trimmed, stripped of trailing slashes and lowercased.
        if (!string.IsNullOrWhiteSpace(configured)) return configured.Trim().TrimEnd('/').ToLowerInvariant();
        var host = http.Request.Host.Value ?? "localhost";
        // Clients may legitimately connect to the FQDN after starting from the
        // documented autodiscover.<domain> hint. Never send MAPI back through
        // that hint: doing so strands them in the disconnected fast-retry loop.
        if (host.StartsWith("autodiscover.", StringComparison.OrdinalIgnoreCase))
        {
            // GetService returns null when the service is not registered, and the code then falls
            // through to the request host.
            var diagnostics = http.RequestServices.GetService<ServerNetworkDiagnosticsService>();
            var actual = diagnostics?.CurrentServerHostName;
            // A trailing DNS root dot is trimmed, so "mail.host." becomes "mail.host".
            if (!string.IsNullOrWhiteSpace(actual)) return actual.Trim().TrimEnd('.').ToLowerInvariant();
        }
        return host.ToLowerInvariant();
    }
}
