/*
 * Two request records whose fields are all optional and default to null when omitted.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Http;
using Evribex.Security;

namespace Evribex.Server.Endpoints;

/// <summary>
/// Takes one address in Email, a list in Emails, or both, plus an optional start/end window.
/// </summary>
public sealed record SplitDomainTestFreeBusyHttpDto(
    string? Email = null,
    IReadOnlyList<string>? Emails = null,
    DateTimeOffset? StartUtc = null,
    DateTimeOffset? EndUtc = null);

/// <summary>
/// Takes addresses only as a list, with the same optional window.
/// </summary>
public sealed record MailCoexistenceFreeBusyHttpDto(
    IReadOnlyList<string>? Emails = null,
    DateTimeOffset? StartUtc = null,
    DateTimeOffset? EndUtc = null);
