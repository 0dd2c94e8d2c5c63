namespace Evribex.Security.Spam;

/// <summary>
/// Multi-channel alerting (webhook / syslog) for detections. Carried in the AntiSpam
/// configuration section; no setting of it is read yet.
/// </summary>
public sealed class AlertingOptions
{
}
