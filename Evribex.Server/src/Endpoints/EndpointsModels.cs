namespace Evribex.Server.Endpoints;

using Evribex.Security.Spam;

/// <summary>Body for the multi-engine antivirus test.</summary>
/// <param name="ClamHost">TCP host of the ClamAV daemon.</param>
/// <param name="ClamPort">Daemon TCP port (3310 in ClamAV's standard deployment).</param>
/// <param name="Antivirus">Engine list to test.</param>
public sealed record MultiEngineAvTestRequestDto(
    string? ClamHost = null,
    int? ClamPort = null,
    MultiEngineAntivirusOptions? Antivirus = null);

/// <summary>Request model for block / unblock spam-list operations.</summary>
public sealed record BlockSpamEntryRequestDto(string? Entry);

/// <summary>A quarantine-center action request.</summary>
public sealed record QuarantineCenterActionDto(
    string? Source,
    string? Id,
    string? Action
);
