using System;
using System.Text.Json.Serialization;

namespace Evribex.Core.Licensing;

/// <remarks>
/// Wire format. Field order and JSON property names are FROZEN — they are SIGNED by the
/// licensing backend; changing serialization here breaks signature verification.
/// ExchangeAccounts (exa) is OMITTED from the JSON when it is 0.
/// Optional fields (tier, msp, cid, amb) are OMITTED from the JSON when null — this keeps
/// existing signatures verifying byte-for-byte while allowing the backend to sign tier-bearing
/// payloads with the same frozen serialization.
/// </remarks>
public sealed record SignedLicensePayload(
    [property:JsonPropertyName("id")]  Guid LicenseId,
    [property:JsonPropertyName("em")]  string AccountEmail,
    [property:JsonPropertyName("mb")]  int LicensedMailboxes,
    [property:JsonPropertyName("pl")]  string PlanName,
    [property:JsonPropertyName("iat")] DateTimeOffset IssuedAtUtc,
    [property:JsonPropertyName("exp")] DateTimeOffset ExpiresAtUtc,
    [property:JsonPropertyName("ver")] int Version = 1,
    [property:JsonPropertyName("exa"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] int ExchangeAccounts = 0,
    [property:JsonPropertyName("tier"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Tier = null,
    [property:JsonPropertyName("msp"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] bool? MsProtocols = null,
    [property:JsonPropertyName("cid"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ClusterId = null,
    [property:JsonPropertyName("amb"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? ArchivedMailboxes = null);
