/*
 * Classifies backup MX delivery results, from delivered through transient, rate-limited and TLS
 * failures to permanent failures. Also holds a fixed name string for the webhook HTTP client.
 */
namespace Evribex.Server.Services.BackupMx;

public enum BackupMxDeliveryOutcomeKind
{
    Delivered,
    TransientFailure,
    RateLimited421Or451,
    TlsOrCertificateFailure,
    PermanentFailure5xx,
}

public static class BackupMxHttpClients
{
    public const string Webhook = "evribex-backup-mx-webhook";
}
