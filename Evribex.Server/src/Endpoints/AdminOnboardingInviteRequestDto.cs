/*
 * Immutable positional record of invite options; omitted arguments default to 24 hours and null
 * email.
 */
namespace Evribex.Server.Endpoints;

public sealed record AdminOnboardingInviteRequestDto(
    string DeviceLabel = "iPhone / Smartphone",
    int ValidHours = 24,
    string? SendInviteToEmail = null,
    string? MailHostOverride = null);
