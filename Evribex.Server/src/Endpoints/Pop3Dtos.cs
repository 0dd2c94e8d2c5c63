/*
 * Immutable records carrying POP3 settings at global, per-domain and per-account level.
 */
namespace Evribex.Server.Endpoints;

/// <summary>
/// Every member is nullable, so any of them may hold null.
/// </summary>
public sealed record Pop3GlobalSettingsDto(bool? Enabled, int? Pop3Port, int? Pop3sPort, bool? AllowPlaintextAuth, string? DefaultMaildrop);
public sealed record Pop3DomainToggleDto(bool Enabled);
public sealed record Pop3UserOverrideDto(string Account, bool? Access, string? Maildrop);
