namespace Evribex.Core.Diagnostics;

/// <summary>One exception kept by an <see cref="IExceptionRecorder"/>.</summary>
public sealed record ExceptionRecord(
    DateTimeOffset TimestampUtc,
    ExceptionSeverity Severity,
    string Source,
    string Operation,
    string ExceptionType,
    string Message,
    string? RemoteIp,
    string? PrincipalHint);
