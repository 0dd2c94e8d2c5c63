/*
 * Carries a suppression request, with addresses given as raw text or as a list, the reason
 * defaulting to Manual and the duration to zero.
 */
using System.Security.Cryptography;
using Npgsql;

namespace Evribex.Server.Services;

public sealed record AddSuppressionsRequestDto(
    string? EmailsRaw = null,
    IReadOnlyList<string>? Emails = null,
    string Reason = "Manual",
    string? Diagnostic = null,
    int? DurationDays = 0);
