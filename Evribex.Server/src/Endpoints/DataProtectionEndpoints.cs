/*
 * Two request records: a legal-hold on/off flag, and a lock mode with a retain-until time.
 */
using Evribex.Core.Domain;

namespace Evribex.Server.Endpoints;

public sealed record LegalHoldUpdateDto(bool Enabled);
public sealed record ExtendRetentionRequestDto(BlobLockMode LockMode, DateTimeOffset RetainUntilUtc);
