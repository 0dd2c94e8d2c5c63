using System;
using Evribex.Core.Domain;

namespace Evribex.Core.Abstractions;

/// <summary>Protocol scope names — what a grant covers.</summary>
public static class AuthProtocols
{
    public const string Imap = "imap";
    public const string Smtp = "smtp";
    public const string Pop3 = "pop3";
    public const string Sieve = "sieve";
    public const string ActiveSync = "eas";
    public const string Ews = "ews";
    public const string Mapi = "mapi";
    public const string Dav = "dav";
    public const string Jmap = "jmap";
    public const string CalDav = "caldav";
    public const string CardDav = "carddav";
    /// <summary>
    /// A discovery request (.well-known/caldav|carddav): grantable as caldav/carddav via
    /// <see cref="DavFamily"/>, but kept distinct so a redirect can route a discovery through
    /// the TARGET's home-set folder instead of the PROPFIND handler.
    /// </summary>
    public const string DavDiscovery = "dav-discovery";

    /// <summary>The Mailbox DAV scope family a request scope grants against: caldav/carddav single out, everything else is "dav" (Contacts-read is a feature of the DAV grant, not a protocol scope).</summary>
    public static string DavFamily(string scope)
    {
        var s = (scope ?? string.Empty).Trim().ToLowerInvariant();
        // Trims and lowercases first, so " CalDAV " gives "caldav"; null, empty and unknown scopes
        // all fall back to "dav".
        return s is CalDav or CardDav or DavDiscovery ? s : Dav;
    }
    public static string? Normalize(string? scope)
    {
        if (string.IsNullOrWhiteSpace(scope)) { return null; }
        // Unrecognised names give null, just as blank input does.
        return scope.Trim().ToLowerInvariant() switch
        {
            Imap or "imaps" => Imap,
            Smtp or "submission" => Smtp,
            Pop3 or "pop" => Pop3,
            Sieve or "managesieve" => Sieve,
            ActiveSync or "activesync" => ActiveSync,
            Ews or "autodiscover" => Ews,
            Mapi => Mapi,
            Dav or "webdav" or CalDav or CardDav or DavDiscovery => Dav,
            Jmap => Jmap,
            _ => null,
        };
    }

    /// <summary>
    /// Holds exactly the canonical names Normalize can return, so caldav, carddav and dav-discovery
    /// are left out.
    /// </summary>
    public static readonly string[] All =
        [Imap, Smtp, Pop3, Sieve, ActiveSync, Ews, Mapi, Dav, Jmap];
}
