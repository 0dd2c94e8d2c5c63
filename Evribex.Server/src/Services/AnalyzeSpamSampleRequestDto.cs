/*
 * Carries a spam sample to analyze, either as a raw message or as separate fields, each null by
 * default.
 */
namespace Evribex.Server.Services;

public sealed record AnalyzeSpamSampleRequestDto(
    string? RawEml = null,
    string? From = null,
    string? Subject = null,
    string? Body = null,
    string? RemoteIp = null,
    string? Recipient = null);
