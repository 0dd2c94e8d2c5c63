namespace Evribex.Server.Services;

/// <summary>Ergebnis einer Lesebestätigung: Status, ggf. Empfänger der Bestätigung und Grund</summary>
public sealed record ReadReceiptResult(
    string Status,
    string? ReceiptTo = null, string? Reason = null);
