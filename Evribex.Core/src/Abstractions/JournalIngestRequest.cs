/*
 * Holds one journal message's connection details, envelope addresses and raw bytes, plus the SMTP
 * reply code, enhanced code and text that answer it.
 */
using System.Net;

namespace Evribex.Core.Abstractions;

public sealed record JournalIngestRequest(
    Guid SourceId,
    IPAddress? RemoteIp,
    string? HeloHost,
    bool IsTls,
    string EnvelopeFrom,
    string JournalRecipient,
    byte[] RawMessage);

public sealed record JournalIngestResult(
    int SmtpCode,
    string EnhancedCode,
    string Message)
{
    /// <summary>
    /// Joins the three parts with single spaces, so 250, "2.0.0", "OK" yields "250 2.0.0 OK".
    /// </summary>
    public string ReplyLine => $"{SmtpCode} {EnhancedCode} {Message}";
}
