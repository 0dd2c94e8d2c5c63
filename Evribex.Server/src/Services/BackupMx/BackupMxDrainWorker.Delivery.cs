using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using Evribex.Storage.BackupMx;

namespace Evribex.Server.Services.BackupMx;

public sealed partial class BackupMxDrainWorker
{
    /// <summary>
    /// One delivery attempt of a claimed item to EOP: an idle pooled session is reused when
    /// allowed and still fit, else a new one is opened; the spool file is decrypted and streamed.
    /// A session that may be reused goes back to the pool (when pooling is allowed), any other is
    /// closed. Connection and TLS failures come back as outcomes, not exceptions.
    /// </summary>
    private async Task<BackupMxDeliveryResult> AttemptWireDeliveryAsync(BackupMxDomain domain, DomainRuntime rt, BackupMxQueueItem item,
        bool allowPooledSession, CancellationToken ct)
    {
        Stream message;
        try
        {
            message = await _spoolCrypto.OpenDecryptedAsync(item.EncryptedBlobPath, item.PlainSha256Hex, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
        {
            // An unreadable spool file cannot be sent; it stays held for the operator and is
            // retried like any other transient failure until its hold expires.
            _logger.LogWarning("Backup-MX spool file for item {QueueId} could not be read: {Error}", item.QueueId, ex.Message);
            return new BackupMxDeliveryResult(BackupMxDeliveryOutcomeKind.TransientFailure, 0,
                "Spool file unreadable: " + ex.Message, null, false, null, [], false);
        }

        await using (message.ConfigureAwait(false))
        {
            var nowUtc = _time.GetUtcNow();
            BackupMxEopSession? session = null;
            var reused = false;
            if (allowPooledSession)
            {
                while (rt.IdleSessions.TryDequeue(out var idle))
                {
                    if (idle.CanReuse(nowUtc))
                    {
                        session = idle;
                        reused = true;
                        break;
                    }
                    await idle.DisposeAsync().ConfigureAwait(false);
                }
            }

            try
            {
                session ??= await _transport.OpenSessionAsync(domain, ct).ConfigureAwait(false);
                var outcome = await session.DeliverStreamAsync(item.EnvelopeFrom, item.Recipients, message, reused, ct).ConfigureAwait(false);
                if (allowPooledSession && outcome.SessionReusable && session.CanReuse(_time.GetUtcNow()))
                {
                    rt.IdleSessions.Enqueue(session);
                }
                else
                {
                    await CloseSessionAsync(session).ConfigureAwait(false);
                }
                return outcome;
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                if (session is not null) await session.DisposeAsync().ConfigureAwait(false);
                var diagnostic = BackupMxEopTransport.ClassifyExceptionDiagnostic(ex);
                var tls = BackupMxEopTransport.IsTlsException(ex) || ex is BackupMxSmtpHandshakeException { IsTlsFailure: true };
                var code = ex is BackupMxSmtpHandshakeException handshake ? handshake.SmtpCode : 0;
                var kind = tls ? BackupMxDeliveryOutcomeKind.TlsOrCertificateFailure
                    : code is 421 or 451 ? BackupMxDeliveryOutcomeKind.RateLimited421Or451
                    : BackupMxDeliveryOutcomeKind.TransientFailure;
                return new BackupMxDeliveryResult(kind, code, diagnostic, session?.TargetHost ?? domain.TargetHost, false, null, [], false);
            }
        }
    }

    private static async Task CloseSessionAsync(BackupMxEopSession session)
    {
        try
        {
            using var quit = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            await session.QuitAsync(quit.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException)
        {
        }
        finally
        {
            await session.DisposeAsync().ConfigureAwait(false);
        }
    }
}
