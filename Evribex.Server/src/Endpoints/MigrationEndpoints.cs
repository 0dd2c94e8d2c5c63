/*
 * Maps the admin migration API under /api/admin/migrate: hMailServer import, live IMAP import, and
 * an Exchange subgroup that parses mailbox lists, previews folders and runs background jobs. Every
 * handler except export-command first resolves the signed-in principal through HttpAuthHelper and
 * checks its role, then hands the request to MailMigrationService or ExchangeMigrationService.
 * Exchange job state lives in ExchangeMigrationService; the handlers only start, list, read and
 * cancel jobs by id, projecting them with JobDto. IsLoopbackOrPrivateHostAsync resolves the IMAP
 * host so a TenantAdmin cannot point the migrator at loopback or private addresses.
 */
using System.Threading;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Protocols.Migration;
using Evribex.Security.Auth;
using Evribex.Server.Auth;
using Evribex.Server.Services;

namespace Evribex.Server.Endpoints;

/// <summary>
/// Identity and mailbox migration endpoints. Everything here is tenant administration:
/// the signed-in TenantAdmin gets the wizard; the global super-admin alone may read a
/// hMailServer data directory directly from the host running Evribex.
/// </summary>
public static class MigrationEndpoints
{
    public static void MapMigrationEndpoints(this IEndpointRouteBuilder app)
    {
        var g = app.MapGroup("/api/admin/migrate");

        g.MapPost("/hmailserver", async (HMailServerMigrationRequestDto req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, MailMigrationService migrator, CancellationToken ct) =>
        {
            var (authPrincipal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            var p = authPrincipal;
            // The caller must be able to act on the tenant named in the request body.
            if (!IsTenantOrServerAdmin(p, req.TenantId)) return Results.StatusCode(403);
            // A legacy data directory path is a second, stricter gate: it compares the role with
            // ServerAdmin exactly, so a TenantAdmin allowed by the tenant check still gets 403
            // once the path is non-blank.
            if (!string.IsNullOrWhiteSpace(req.LegacyDataDirectoryPath) && p!.Role != AdminRole.ServerAdmin)
                return Results.StatusCode(403);
            // Any principal that is not a server admin runs the import with tenantScoped set to
            // true.
            var summary = await migrator.ImportHMailServerAsync(req, tenantScoped: !AdminRoles.IsServerAdmin(p!.Role), ct);
            return Results.Ok(summary);
        });

        g.MapPost("/imap", async (ImapLiveMigrationRequestDto req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, MailMigrationService migrator, CancellationToken ct) =>
        {
            var (admin, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);

            // Any other role, or no signed-in principal, gets 403.
            if (admin is null || (admin.Role != AdminRole.ServerAdmin && admin.Role != AdminRole.TenantAdmin))
                return Results.StatusCode(403);

            // The target is looked up for every admin, so an unknown TargetPrincipalId returns 404
            // for a ServerAdmin as well.
            var target = await store.GetPrincipalByIdAsync(req.TargetPrincipalId, ct);
            if (target is null)
                return Results.NotFound();

            // Only a TenantAdmin is held to the same-tenant and host checks; a ServerAdmin goes
            // straight to the migration.
            if (admin.Role == AdminRole.TenantAdmin)
            {
                if (target.TenantId != admin.TenantId)
                    return Results.StatusCode(403);

                var isInternal = await IsLoopbackOrPrivateHostAsync(req.RemoteHost, ct);
                if (isInternal)
                    return Results.BadRequest(new { Code = "SSRF_BLOCKED", Message = "TenantAdmin cannot connect IMAP migrator to loopback or private internal IP addresses." });
            }

            var summary = await migrator.MigrateFromRemoteImapAsync(req, ct);
            return Results.Ok(summary);
        });

        // -------------------------- Exchange / Microsoft 365 --------------------------

        var ex = g.MapGroup("/exchange");

        // Returns a fixed PowerShell pipeline without resolving the principal. Its CSV holds
        // DisplayName, PrimarySmtpAddress, the smtp: addresses joined by semicolons with the
        // five-character prefix stripped, and RecipientTypeDetails.
        ex.MapGet("/export-command", () => Results.Ok(new
        {
            command = "Get-Mailbox -ResultSize Unlimited | Select-Object DisplayName,PrimarySmtpAddress,@{n='Addresses';e={($_.EmailAddresses | Where-Object {$_ -like 'smtp:*'} | ForEach-Object {\"$_\".Substring(5)}) -join ';'}},RecipientTypeDetails | ConvertTo-Csv -NoTypeInformation"
        }));

        ex.MapPost("/parse-mailboxes", async (ExchangeMailboxListRequestDto req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, CancellationToken ct) =>
        {
            var admin = await IsServerAdminAsync(http, auth, store, ct);
            if (!admin) return Results.StatusCode(403);
            // A null Text is parsed as an empty string.
            var entries = ExchangeMailboxListParser.Parse(req.Text ?? string.Empty);
            var result = new List<object>();
            foreach (var e in entries)
            {
                // One store lookup per parsed entry sets AlreadyExists, so the response shows
                // which primary addresses already have a principal.
                var existing = await store.GetPrincipalByAddressAsync(e.PrimaryAddress, ct);
                result.Add(new { e.PrimaryAddress, e.DisplayName, e.Addresses, e.RecipientType, e.Domain, e.Domains, AlreadyExists = existing is not null });
            }

            // Domains are de-duplicated case-insensitively, so Contoso.com and contoso.com count
            // once, then sorted.
            return Results.Ok(new
            {
                entries = result,
                domains = entries.Select(e => e.Domain).Distinct(StringComparer.OrdinalIgnoreCase).Order(),
            });
        });

        ex.MapPost("/preview", async (ExchangePreviewRequestDto req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, ExchangeMigrationService migrator, CancellationToken ct) =>
        {
            var admin = await IsServerAdminAsync(http, auth, store, ct);
            if (!admin) return Results.StatusCode(403);
            try
            {
                // The linked source cancels when the client aborts or after 60 seconds, whichever
                // comes first.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeout.CancelAfter(TimeSpan.FromSeconds(60));
                var folders = await migrator.PreviewAsync(req.Connection, req.Mailbox ?? string.Empty, timeout.Token);
                return Results.Ok(new { ok = true, folders });
            }
            catch (EwsException e)
            {
                // Exchange Web Services errors keep their code and get a readable message from
                // FriendlyEwsError.
                return Results.BadRequest(new { ok = false, code = e.Code, error = ExchangeMigrationService.FriendlyEwsError(e) });
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException or ArgumentException or UriFormatException)
            {
                // Connection, timeout and bad URI or argument failures all come back as a 400 with
                // code Connect and the raw exception message.
                return Results.BadRequest(new { ok = false, code = "Connect", error = e.Message });
            }
        });

        ex.MapPost("/start", async (ExchangeMigrationRequestDto req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, ExchangeMigrationService migrator, CancellationToken ct) =>
        {
            var (authPrincipal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            var p = authPrincipal;
            // The principal is kept here rather than using IsServerAdminAsync because Start needs
            // it as the job's starter.
            if (p is null || !AdminRoles.IsServerAdmin(p.Role)) return Results.StatusCode(403);
            // Start returns a job synchronously. Validation failures surface as ArgumentException
            // or UriFormatException and are turned into 400 responses.
            try { return Results.Ok(JobDto(migrator.Start(req, p))); }
            catch (Exception e) when (e is ArgumentException or UriFormatException) { return Results.BadRequest(new { error = e.Message }); }
        });

        ex.MapGet("/jobs", async (HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, ExchangeMigrationService migrator, CancellationToken ct) =>
        {
            var admin = await IsServerAdminAsync(http, auth, store, ct);
            if (!admin) return Results.StatusCode(403);
            return Results.Ok(migrator.Jobs.Select(JobDto));
        });

        ex.MapGet("/jobs/{id:guid}", async (Guid id, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, ExchangeMigrationService migrator, CancellationToken ct) =>
        {
            var admin = await IsServerAdminAsync(http, auth, store, ct);
            if (!admin) return Results.StatusCode(403);
            var job = migrator.GetJob(id);
            // An id that is not a known job returns 404.
            return job is null ? Results.NotFound() : Results.Ok(JobDto(job));
        });

        ex.MapPost("/jobs/{id:guid}/cancel", async (Guid id, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, ExchangeMigrationService migrator, CancellationToken ct) =>
        {
            var admin = await IsServerAdminAsync(http, auth, store, ct);
            if (!admin) return Results.StatusCode(403);
            // Responds 200 either way; the cancelled flag carries what migrator.Cancel reported.
            return Results.Ok(new { cancelled = migrator.Cancel(id) });
        });
    }

    /// <summary>
    /// Flattens a job and each mailbox's progress into an anonymous response object. Errors is
    /// copied with ToList at projection time.
    /// </summary>
    private static object JobDto(ExchangeMigrationJob j) => new
    {
        j.Id,
        j.Source,
        j.StartedBy,
        j.StartedUtc,
        j.FinishedUtc,
        j.State,
        j.Error,
        Mailboxes = j.Mailboxes.Select(m => new
        {
            m.Address,
            m.DisplayName,
            m.State,
            m.CurrentFolder,
            m.AccountCreated,
            m.InitialPassword,
            m.AliasesAdded,
            m.FoldersCreated,
            m.MailImported,
            m.MailSkipped,
            m.Bytes,
            m.Calendar,
            m.Contacts,
            m.Notes,
            m.Tasks,
            Errors = m.Errors.ToList(),
            m.StartedUtc,
            m.FinishedUtc,
        }),
    };

    /// <summary>Whether the signed-in principal is a server admin.</summary>
    private static async Task<bool> IsServerAdminAsync(HttpContext http, WebAuthnAndStepUpService auth, IMailStore store, CancellationToken ct)
    {
        var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
        // A missing principal yields false, so callers answer 403.
        return p is not null && AdminRoles.IsServerAdmin(p.Role);
    }

    /// <summary>
    /// Only a thin wrapper around AdminRoles.CanActOnTenant.
    /// </summary>
    private static bool IsTenantOrServerAdmin(Principal? user, Guid tenantId) =>
        AdminRoles.CanActOnTenant(user, tenantId);

    /// <summary>
    /// Whether the host resolves only to loopback or private internal network boundaries.
    /// </summary>
    private static async Task<bool> IsLoopbackOrPrivateHostAsync(string host, CancellationToken ct)
    {
        // A blank host counts as internal, so a TenantAdmin request without a host is rejected.
        if (string.IsNullOrWhiteSpace(host)) return true;
        var hostTrimmed = host.Trim();

        // localhost is matched by name before any DNS lookup.
        if (hostTrimmed.Equals("localhost", StringComparison.OrdinalIgnoreCase))
            return true;

        System.Net.IPAddress[] addresses;
        // Literal IPs are checked as given; names are resolved, and every returned address is
        // examined.
        if (System.Net.IPAddress.TryParse(hostTrimmed, out var ip))
        {
            addresses = new[] { ip };
        }
        else
        {
            addresses = await System.Net.Dns.GetHostAddressesAsync(hostTrimmed, ct);
        }

        // One internal address is enough to return true, so a name that resolves to both a public
        // and a private address is blocked.
        foreach (var addr in addresses)
        {
            var addrToCheck = addr.IsIPv4MappedToIPv6 ? addr.MapToIPv4() : addr;

            if (System.Net.IPAddress.IsLoopback(addrToCheck) || addrToCheck.Equals(System.Net.IPAddress.Any) || addrToCheck.Equals(System.Net.IPAddress.IPv6Any))
            {
                return true;
            }

            if (addrToCheck.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
            {
                var octets = addrToCheck.GetAddressBytes();
                if (octets[0] == 10 || octets[0] == 127 || (octets[0] == 172 && octets[1] >= 16 && octets[1] <= 31) || (octets[0] == 192 && octets[1] == 168) || (octets[0] == 169 && octets[1] == 254))
                {
                    return true;
                }
            }
            else if (addrToCheck.IsIPv6LinkLocal || addrToCheck.IsIPv6SiteLocal || addrToCheck.IsIPv6UniqueLocal)
            {
                return true;
            }
        }

        // Reached only when no address matched, including when resolution returned no addresses.
        return false;
    }
}
