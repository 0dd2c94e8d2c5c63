/*
 * Result types for the webmail AI features: a structured mail search plan of keywords, sender,
 * subject, date range, attachment and folder hints, a generated draft, and a provider connection
 * test outcome, each with a provider label, a local flag and a latency in milliseconds.
 */
using System.Text.Json;
using Evribex.Security.Spam;

namespace Evribex.Server.Services;

public sealed record AiSearchPlan(
    IReadOnlyList<string> Keywords,
    string? FromHint,
    string? SubjectHint,
    DateTimeOffset? DateFromUtc,
    DateTimeOffset? DateToUtc,
    bool? HasAttachment,
    string? FolderHint,
    string? Explanation,
    bool UsedHeuristicFallback = false,
    string ProviderLabel = "",
    bool IsLocal = true,
    long LatencyMs = 0);

public sealed record AiDraftResult(
    string? Subject,
    string BodyText,
    string Mode,
    string Tone,
    string TargetLanguage,
    string ProviderLabel,
    bool IsLocal,
    long LatencyMs = 0);

public sealed record WebmailAiConnectionTestResult(
    bool Success,
    string Message,
    string ProviderLabel,
    bool IsLocal,
    long LatencyMs,
    string? SampleResponse = null);
