using System;
using System.Collections.Generic;
using System.Linq;

namespace Evribex.Server.Endpoints;

/// <summary>
/// Bulk variant of the by-href contact endpoints: one request carrying many
/// resources, addressed by their href names, each with an optional
/// <c>If-Match</c> precondition.
/// </summary>
public sealed record WebmailContactBulkDto(
    IReadOnlyList<string> HrefNames,
    IReadOnlyDictionary<string, string>? IfMatch = null)
{
    /// <summary>
    /// Per-command item cap (pagination splits bigger selections).
    /// </summary>
    public const int MaxItems = 5000;

    /// <summary>Shared structural validation (count coherence).</summary>
    internal static Microsoft.AspNetCore.Http.IResult? Validate(WebmailContactBulkDto req)
    {
        // Only non-blank href names count, so a null list, an empty list, or one holding only
        // blank or whitespace entries all give zero. Duplicates are counted each time.
        var n = req.HrefNames?.Count(h => !string.IsNullOrWhiteSpace(h)) ?? 0;
        if (n == 0)
            return Microsoft.AspNetCore.Http.Results.BadRequest(
                new { code = "NO_CONTACTS", reason = "No contacts given." });
        // The cap applies to the non-blank count, so a list padded with blanks past 5000 still
        // passes.
        if (n > MaxItems)
            return Microsoft.AspNetCore.Http.Results.BadRequest(
                new { code = "TOO_MANY_CONTACTS", reason = $"At most {MaxItems} contacts per call." });
        // Null means the request passed. Any non-null result is the 400 response to return.
        return null;
    }
}

/// <summary>See <see cref="WebmailContactBulkDto"/> — the tasks delete analogue.</summary>
public sealed record WebmailTaskDeleteManyDto(
    IReadOnlyList<string> HrefNames,
    IReadOnlyDictionary<string, string>? IfMatch = null)
{
    /// <summary>Per-command item cap.</summary>
    public const int MaxItems = 1000;
}
