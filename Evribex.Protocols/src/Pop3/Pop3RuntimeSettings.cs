using System;
using System.Collections.Generic;
using Evribex.Core.Domain;

namespace Evribex.Protocols.Pop3;

/// <summary>
/// POP3 runtime overlay populated by Evribex.Web.Pop3SettingsProvider from the management DB.
/// Overrides Pop3Options (when bound) at the next accepted connection or accepted-connection
/// rebind. Lifecycle mirrors ImapRuntimeSettings/SmtpRuntimeSettings.
/// </summary>
public sealed class Pop3RuntimeSettings
{
    /// <summary>
    /// Runtime on/off for the entire POP3 surface. null = fall through to Pop3Options.Enabled.
    /// false = no port binds regardless of the Pop3Options listener flags.
    /// </summary>
    public bool? Enabled { get; set; }

    /// <summary>null = fall through to Pop3Options.Pop3Port. 0 = disable plain POP3 port.</summary>
    public int? Pop3Port { get; set; }

    /// <summary>null = fall through to Pop3Options.Pop3sPort. 0 = disable POP3S port.</summary>
    public int? Pop3sPort { get; set; }

    /// <summary>null = fall through to Pop3Options.RequireTlsForAuth (which is true by default).</summary>
    public bool? AllowPlaintextAuth { get; set; }

    /// <summary>
    /// Server-wide maildrop default; accounts without a UserMaildrop entry fall through to this.
    /// </summary>
    public Pop3MaildropMode DefaultMaildrop { get; set; }

    /// <summary>Set of domain ids whose accounts are "switched off" for POP3. Missing = enabled.</summary>
    public HashSet<Guid> DisabledDomains { get; set; } = new();

    /// <summary>Per-account access toggle (true=allow, false=deny).</summary>
    public Dictionary<Guid, bool> UserAccess { get; set; } = new();

    /// <summary>
    /// Per-account maildrop mode override. Missing = falls through to
    /// <see cref="DefaultMaildrop"/>.
    /// </summary>
    public Dictionary<Guid, Pop3MaildropMode> UserMaildrop { get; set; } = new();

    /// <summary>
    /// Decides access per account. The account's own toggle comes first, then the domain's state.
    /// Nothing here checks Enabled, so the whole-service switch must be applied elsewhere.
    /// </summary>
    public bool IsAllowedFor(Principal principal)
    {
        // An explicit per-account entry is checked first and beats the domain switch. This lets
        // one account be allowed inside a disabled domain, or denied inside an enabled one.
        if (UserAccess.TryGetValue(principal.Id, out var allowed))
            return allowed;
        // A principal with no DomainId can never match a disabled domain, so it is allowed. A
        // domain id missing from DisabledDomains also means allowed.
        return principal.DomainId is not { } d || !DisabledDomains.Contains(d);
    }

    /// <summary>
    /// Looks up only the per-account override. When an account has no UserMaildrop entry, the
    /// server-wide DefaultMaildrop applies. That default is the enum's default value unless the
    /// provider sets it.
    /// </summary>
    public Pop3MaildropMode MaildropFor(Principal principal)
        => UserMaildrop.TryGetValue(principal.Id, out var mode) ? mode : DefaultMaildrop;
}
