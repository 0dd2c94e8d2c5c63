/*
 * Holds signature preview inputs; every parameter is optional, and an omitted IsExternal counts as
 * true.
 */
using Evribex.Server.Services;

namespace Evribex.Server.Endpoints;

public sealed record SignaturePreviewRequestDto(
    string? RuleId = null,
    string? SampleSenderEmail = null,
    bool IsReply = false,
    bool IsExternal = true,
    SignatureRuleUpsertDto? DraftRule = null);
