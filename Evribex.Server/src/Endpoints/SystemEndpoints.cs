/*
 * Declares two immutable request records; every parameter has a default, so both can be built with
 * no arguments.
 */
namespace Evribex.Server.Endpoints;

/// <summary>
/// Being a record, two instances with the same QueueId compare equal.
/// </summary>
public sealed record BackupMxDrainNowRequest(Guid? QueueId = null);

public sealed record BackupMxSelfTestRequest(string? RecipientAddress = null, bool ProbeTlsOnly = false);
