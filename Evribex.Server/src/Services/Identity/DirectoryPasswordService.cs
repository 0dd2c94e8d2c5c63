using System.Net;
using Microsoft.Extensions.Logging;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;

namespace Evribex.Server.Services.Identity;

/// <summary>Result of a web mail-UI directory password change/reset.</summary>
public sealed record DirectoryPasswordResult(
    bool Succeeded,
    string? Code = null,
    string? Message = null);

/// <summary>
/// Directory passwords in the web mail UI: self-service change via the
/// account's own LDAP source (the old password is PROVEN by binding as the
/// user, then the same connection carries the change), and admin reset via
/// the source's service account. Each operates ONLY on an LDAP source's
/// account. Sources have <c>AllowPasswordChange</c> and
/// <c>AllowAdminPasswordReset</c> switches.
/// </summary>
public sealed class DirectoryPasswordService
{
    private IdentitySourceService _identity;
    private ILdapConnector _connector;
    private IExternalCredentialVerifier _verifier;
    private OAuthAuthorizationServer _oauth;
    private IMailEventBus _eventBus;
    private ILogger<DirectoryPasswordService> _logger;

    public DirectoryPasswordService(IdentitySourceService identity, ILdapConnector connector,
        IExternalCredentialVerifier verifier, OAuthAuthorizationServer oauth,
        IMailEventBus eventBus, ILogger<DirectoryPasswordService> logger)
    {
        this._identity = identity;
        this._connector = connector;
        this._verifier = verifier;
        this._oauth = oauth;
        this._eventBus = eventBus;
        this._logger = logger;
    }

    /// <summary>
    /// Non-null only for an enabled source of kind "ldap" with LDAP settings. Every public
    /// operation is gated through this.
    /// </summary>
    private (PrincipalIdentityLink Link, IdentitySource Source)? LdapOf(Principal p)
    {
        var (link, source) = _identity.Resolve(p.Id);
        return link is null || source is null || !source.Enabled || source.Kind != "ldap" ||
               source.Ldap is null ? null : (link, source);
    }

    /// <summary>True if the account lives in an LDAP source with the
    /// source's self-service change switch on.</summary>
    public bool CanUserChange(Principal p)
    {
        return LdapOf(p) is { Source: { Ldap: { } l } } && l.AllowPasswordChange;
    }

    /// <summary>True for an LDAP account whose source has the admin-reset
    /// switch AND a service account configured.</summary>
    public bool CanAdminReset(Principal p)
    {
        // Needs all three: the reset switch, a bind DN and a stored protected bind password.
        if (LdapOf(p) is not { Source.Ldap: { } l } || !l.AllowAdminPasswordReset ||
            string.IsNullOrWhiteSpace(l.BindDn))
        {
            return false;
        }
        return !string.IsNullOrEmpty(l.BindPasswordProtected);
    }

    /// <summary>
    /// Only these two templates get the Active Directory style change, including the next-logon
    /// flag on reset.
    /// </summary>
    private static bool IsActiveDirectory(LdapSourceSettings l) =>
        l.Template is "ad" or "samba";

    /// <summary>
    /// Self-service change: the old password is PROVEN first, then a
    /// connection bound as the account's own DN carries the change.
    /// </summary>
    public async Task<DirectoryPasswordResult> ChangeOwnAsync(Principal p,
        string? oldPassword, string? newPassword, IPAddress? remoteIp, CancellationToken ct = default)
    {
        // Feature is per source of the principal's account; the old
        // password check goes through the credential verifier and its
        // lockout handling.
        if (LdapOf(p) is not { Source.Ldap.AllowPasswordChange: true } ls)
        {
            return new DirectoryPasswordResult(false, "NOT_ALLOWED",
                "Password changes are not enabled for this directory.");
        }
        if (string.IsNullOrEmpty(oldPassword) || string.IsNullOrEmpty(newPassword))
        {
            return new DirectoryPasswordResult(false, "MISSING_PASSWORD", "Current and new password are required.");
        }
        // Gives the same code and text as a wrong password, and never reaches the verifier's
        // attempt counting.
        if (!CredentialGuard.IsAcceptablePassword(oldPassword))
        {
            // Malformed old password is refused before the verifier.
            return new DirectoryPasswordResult(false, "OLD_PASSWORD_WRONG", "The current password is wrong.");
        }
        if (!CredentialGuard.IsAcceptablePassword(newPassword))
        {
            return new DirectoryPasswordResult(false, "PASSWORD_POLICY", "The new password contains invalid characters.");
        }
        // The directory's password policy decides the real complexity; a sane
        // request is bounded here before any directory round-trip happens.
        if (newPassword.Length > 256)
        {
            return new DirectoryPasswordResult(false, "PASSWORD_POLICY", "The new password is too long.");
        }
        // Ordinal comparison, checked locally so an unchanged password costs no directory
        // round-trip.
        if (oldPassword == newPassword)
        {
            return new DirectoryPasswordResult(false, "PASSWORD_POLICY",
                "The new password must differ from the current one.");
        }

        // Runs only after every local check, so a request refused above never reaches the
        // verifier.
        var proof = await _verifier.VerifyPasswordAsync(p, oldPassword, "web", remoteIp, ct).ConfigureAwait(false);
        switch (proof)
        {
            case ExternalCredentialOutcome.LockedOut:
                return new DirectoryPasswordResult(false, "TOO_MANY_ATTEMPTS",
                    "Too many failed attempts. Please wait a few minutes.");
            case ExternalCredentialOutcome.Unavailable:
                return new DirectoryPasswordResult(false, "DIRECTORY_UNAVAILABLE",
                    "The directory server is not reachable.");
            // Any other outcome is reported as a wrong old password.
            case not ExternalCredentialOutcome.Verified:
                return new DirectoryPasswordResult(false, "OLD_PASSWORD_WRONG", "The current password is wrong.");
        }

        var (link, source) = ls;
        var l = source.Ldap!;
        try
        {
            // The DN search may throw LdapPasswordChangeException with code FAILED when the object
            // cannot be found.
            var userDn = await FindUserDnAsync(link, source, ct).ConfigureAwait(false);
            // The connector calls are synchronous; the token only cancels the work before it
            // starts.
            await Task.Run(() =>
            {
                // The user's own bind as proof, then the change in the same
                // connection (both are the account's permission on itself).
                using var session = _connector.Connect(l, userDn, oldPassword, null);
                session.ChangePassword(userDn, oldPassword, newPassword, IsActiveDirectory(l),
                    mustChangeAtNextLogon: false);
            }, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is LdapDirectoryException)
        {
            // Only LdapDirectoryException is mapped to a result; any other exception propagates to
            // the caller.
            return Fail(p, source, ex, "change");
        }

        // Drop the cached trust of the old password.
        (_verifier as IdentityCredentialVerifier)?.Reset(p.Id);
        _eventBus.Publish(new MailServerEvent(DateTimeOffset.UtcNow, "IdentityPasswordChanged",
            $"{p.Name} changed the directory password ({source.Name}).", p.TenantId));
        return new DirectoryPasswordResult(true);
    }

    /// <summary>
    /// Admin reset: runs as the source's service account; for Active
    /// Directory templates the must-change-at-next-logon flag is honoured.
    /// </summary>
    public async Task<DirectoryPasswordResult> AdminResetAsync(Principal admin, Principal p,
        string? newPassword, bool mustChangeAtNextLogon, CancellationToken ct = default)
    {
        // CanAdminReset already resolves the source; the second LdapOf call is what yields the
        // link and source tuple.
        if (!CanAdminReset(p) || LdapOf(p) is not { } ld)
        {
            return new DirectoryPasswordResult(false, "NOT_ALLOWED",
                "Password resets are not enabled for this directory (switch on the source, service account needed).");
        }
        // An empty password and one over 256 characters both report MISSING_PASSWORD.
        if (string.IsNullOrEmpty(newPassword) || newPassword.Length > 256)
        {
            return new DirectoryPasswordResult(false, "MISSING_PASSWORD", "A new password is required.");
        }
        if (!CredentialGuard.IsAcceptablePassword(newPassword))
        {
            return new DirectoryPasswordResult(false, "PASSWORD_POLICY", "The new password contains invalid characters.");
        }

        var (link, source) = ld;
        var l = source.Ldap!;
        try
        {
            var userDn = await FindUserDnAsync(link, source, ct).ConfigureAwait(false);
            // Fetched separately from the one FindUserDnAsync reads, so each reset reads the bind
            // password twice.
            var bindPassword = await _identity.GetBindPasswordAsync(source, ct).ConfigureAwait(false) ?? string.Empty;
            await Task.Run(() =>
            {
                using var session = _connector.Connect(l, l.BindDn!, bindPassword, null);
                // The next-logon flag is dropped for non-AD templates rather than rejected.
                session.ChangePassword(userDn, oldPassword: null, newPassword,
                    IsActiveDirectory(l), mustChangeAtNextLogon && IsActiveDirectory(l));
            }, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is LdapDirectoryException)
        {
            return Fail(p, source, ex, "reset");
        }

        (_verifier as IdentityCredentialVerifier)?.Reset(p.Id);
        // A password reset revokes the account's OAuth grants: a client
        // holding a refresh token would otherwise outlive the reset.
        var revoked = await _oauth.RevokeAllAsync(p.Id, ct).ConfigureAwait(false);
        _eventBus.Publish(new MailServerEvent(DateTimeOffset.UtcNow, "IdentityPasswordReset",
            $"{admin.Name} reset the directory password of {p.Name} ({source.Name})" +
            $"{(revoked > 0 ? $", {revoked} OAuth grant(s) revoked" : string.Empty)}.", p.TenantId));
        return new DirectoryPasswordResult(true);
    }

    private DirectoryPasswordResult Fail(Principal p, IdentitySource source, Exception ex, string op)
    {
        // Invalid credentials mean the old password was rejected during a change, but the service
        // account was refused during a reset. The exception message is returned to the caller
        // as-is.
        var code = ex switch
        {
            LdapPasswordChangeException pw => pw.Code,
            LdapInvalidCredentialsException => op == "change" ? "OLD_PASSWORD_WRONG" : "ACCESS_DENIED",
            LdapUnavailableException => "DIRECTORY_UNAVAILABLE",
            _ => "FAILED",
        };
        _logger.LogWarning("Directory password {Op} for {User} via {Source} failed: {Code} {Error}",
            op, p.Name, source.Name, code, ex.Message);
        return new DirectoryPasswordResult(false, code, ex.Message);
    }

    /// <summary>DN of the account inside its source: searched by the
    /// template's id filter with the source's service account when one is
    /// configured, otherwise the DN stored on the identity link.</summary>
    private async Task<string> FindUserDnAsync(PrincipalIdentityLink link, IdentitySource source, CancellationToken ct)
    {
        var l = source.Ldap!;
        var bindPassword = await _identity.GetBindPasswordAsync(source, ct).ConfigureAwait(false);
        // The search path needs both a bind DN and a bind password. Otherwise the DN stored on the
        // link is the only source of truth.
        if (!string.IsNullOrWhiteSpace(l.BindDn) && !string.IsNullOrEmpty(bindPassword))
        {
            return await Task.Run<string>(() =>
            {
                var template = LdapTemplates.Get(l.Template);
                using var session = _connector.Connect(l, l.BindDn!, bindPassword!, null);
                var filter = LdapFilter.AndAll(template.UserObjectFilter, LdapTemplates.IdFilter(template, link.ExternalId));
                // Configured search bases are tried in order, with BaseDn used when none are set.
                // The first base with a hit wins.
                foreach (var searchBase in l.UserSearchBases.Count > 0 ? l.UserSearchBases : [l.BaseDn])
                {
                    var hits = session.Search(searchBase, filter,
                        new[] { "distinguishedName", template.IdAttribute }, 2).ToList();
                    if (hits.Count > 1)
                    {
                        throw new LdapPasswordChangeException("FAILED", "The directory object of this account is ambiguous.");
                    }
                    var hit = hits.FirstOrDefault();
                    if (hit is not null)
                    {
                        return hit.DistinguishedName;
                    }
                }
                // Carries code FAILED, so Fail reports it under that code.
                throw new LdapPasswordChangeException("FAILED", "The directory object of this account was not found.");
            }, ct).ConfigureAwait(false);
        }
        if (string.IsNullOrWhiteSpace(link.ExternalDn))
        {
            // Without a service account to search with, a link lacking a stored DN cannot be
            // changed.
            throw new LdapPasswordChangeException("FAILED", "The directory object of this account is unknown.");
        }
        return link.ExternalDn;
    }
}
