/*
 * Holds a recipient resolution result: local principals, external addresses, an optional SMTP
 * rejection line and two flags.
 */
using System.Collections.Generic;
using Evribex.Core.Domain;

namespace Evribex.Protocols.Delivery;

/// <summary>
/// Only the two lists are required; the other values default to null and false.
/// </summary>
public sealed record ResolvedRecipientSet(
    IReadOnlyList<Principal> LocalUsers,
    IReadOnlyList<string> ExternalAddresses,
    string? RejectionSmtpLine = null,
    bool RestrictedListTraversed = false,
    bool ReportOnly = false);
