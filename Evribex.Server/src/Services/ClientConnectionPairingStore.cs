/*
 * Declares plain data shapes for a pairing flow: a store document listing sessions, each with
 * code, scopes, status and optional approval and redemption fields, plus result records for
 * starting and redeeming a pairing. A newly constructed session starts with status "pending",
 * client id "custom" and empty lists rather than nulls.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Evribex.Security;
using Evribex.Storage;

namespace Evribex.Server.Services;


public sealed record OAuthConnectionParams(
    bool Enabled,
    string Issuer,
    string DiscoveryUrl,
    string ProtectedResourceUrl);

public sealed class ClientPairingStoreDocument
{
    public List<ClientPairingSession> Sessions { get; set; } = new();
}

public sealed class ClientPairingSession
{
    public string Id { get; set; } = string.Empty;
    public string PairingTokenHashHex { get; set; } = string.Empty;
    public string UserCode { get; set; } = string.Empty;
    public string ClientId { get; set; } = "custom";
    public string ClientName { get; set; } = "Desktop Mail Client";
    public string DeviceName { get; set; } = string.Empty;
    public List<string> Scopes { get; set; } = new();
    /// <summary>
    /// Free-form string; these types do not restrict it to any set of values.
    /// </summary>
    public string Status { get; set; } = "pending";
    public DateTimeOffset CreatedAtUtc { get; set; }
    public DateTimeOffset ExpiresAtUtc { get; set; }
    /// <summary>
    /// Each Approved field stays null or empty until set.
    /// </summary>
    public Guid? ApprovedPrincipalId { get; set; }
    public string? ApprovedLabel { get; set; }
    public int? ApprovedExpiresInDays { get; set; }
    public List<string> ApprovedAllowedCidrs { get; set; } = new();
    public DateTimeOffset? ApprovedAtUtc { get; set; }
    public DateTimeOffset? RedeemedAtUtc { get; set; }
}

public sealed record StartPairingResult(
    string PairingToken,
    string UserCode,
    string VerificationUri,
    DateTimeOffset ExpiresAtUtc,
    int PollIntervalSeconds);

/// <summary>
/// Only Status and Error are required, so an outcome without credentials needs just two arguments.
/// </summary>
public sealed record PairingRedeemResult(
    string Status,
    string? Error,
    Guid? AppPasswordId = null,
    string? Label = null,
    string? AppPassword = null,
    string? Email = null,
    DateTimeOffset? ExpiresAtUtc = null,
    ClientConnectionParameters? Connection = null);
