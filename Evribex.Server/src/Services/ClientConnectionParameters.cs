namespace Evribex.Server.Services;

/// <summary>
/// Transport connection parameters for the email server.
/// </summary>
public sealed record ClientConnectionParameters(
    string Email,
    string Username,
    string DisplayName,
    string MailHost,
    string BaseUrl,
    ImapConnectionParams Imap,
    SmtpConnectionParams Smtp,
    JmapConnectionParams Jmap,
    EwsConnectionParams Ews,
    DavConnectionParams CalDav,
    DavConnectionParams CardDav,
    OAuthConnectionParams OAuth);

/// <summary>IMAP transport connection parameters.</summary>
public sealed record ImapConnectionParams(
    string Host,
    int SslPort,
    int StartTlsPort,
    string Security);

/// <summary>SMTP transport connection parameters.</summary>
public sealed record SmtpConnectionParams(
    string Host,
    int SslPort,
    int SubmissionPort,
    string Security);

/// <summary>JMAP transport connection parameters.</summary>
public sealed record JmapConnectionParams(
    string SessionUrl,
    string ApiUrl);

/// <summary>EWS transport connection parameters.</summary>
public sealed record EwsConnectionParams(
    bool Enabled,
    string Url,
    string AutodiscoverUrl);

/// <summary>CalDAV / CardDAV transport connection parameters.</summary>
public sealed record DavConnectionParams(
    string Url);
