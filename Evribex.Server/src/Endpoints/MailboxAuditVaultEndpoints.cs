/*
 * Request records for an admin mailbox sweep and an attachment sandbox test.
 */
namespace Evribex.Server.Endpoints;

public sealed record AdminMailboxSweepRequestDto(string? PrincipalOrEmail);

/// <summary>
/// Every field is optional, defaulting to null, or to false for the password flag.
/// </summary>
public sealed record AdminAttachmentSandboxTestRequestDto(
    string? Preset = null,
    string? FileName = null,
    string? ContentType = null,
    string? ContentBase64 = null,
    bool BodyMentionsPassword = false);
