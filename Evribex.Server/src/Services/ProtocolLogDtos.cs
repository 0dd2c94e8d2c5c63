namespace Evribex.Server.Services;

/// <summary>
/// Protocol-log settings surfaced to operators.
/// </summary>
public sealed record ProtocolLogSettingsDto(
    bool Enabled,
    Dictionary<string, bool> Categories,
    int RetentionDays);

/// <summary>
/// One protocol-log line surfaced to operators.
/// </summary>
public sealed record ProtocolLogLineDto(
    string Time,
    string Category,
    string Session,
    string Ip,
    string Direction,
    string Text);

/// <summary>
/// One entry in the protocol-log file index.
/// </summary>
public sealed record ProtocolLogFileDto(
    string Name,
    string Category,
    string Date,
    long SizeBytes);
