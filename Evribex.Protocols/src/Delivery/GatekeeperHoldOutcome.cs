/*
 * Carries an SMTP reply, an acceptance flag, an optional hold token and two bypass flags that
 * default to false.
 */
namespace Evribex.Protocols.Delivery;

public sealed record GatekeeperHoldOutcome(
    bool AcceptedInSmtp,
    int SmtpCode,
    string SmtpEnhancedCode,
    string SmtpMessage,
    string? HoldToken,
    bool BypassHoldAndDeliverNormally = false,
    bool ForceJunkOnBypass = false);
