namespace Evribex.Server.Endpoints;

/// <summary>Body for the first-run restore step: restore a recovery bundle, with an optional passphrase and prune flag.</summary>
public sealed record FirstRunRestoreDto(string? Passphrase = null, bool Prune = false);

/// <summary>Optional body for the first-run data-restore step: restore an on-disk data bundle, with optional <c>location</c>/<c>passphrase</c> overrides and an <c>allow-unsigned</c> opt-in.</summary>
public sealed record FirstRunDataRestoreDto(string? Location = null, string? Passphrase = null, bool AllowUnsigned = false);

/// <summary>Body for the first-run finish step, with an optional restart request.</summary>
public sealed record FirstRunFinishDto(bool Restart = false);
