/*
 * Queues OCR jobs for stored messages and works through them one at a time on a hosted background
 * loop. Producers call EnqueueAsync to push a job into a bounded channel. ExecuteAsync drains the
 * channel and hands each job to ProcessJobSafeAsync, which loads the raw message from the blob
 * store and sends its PDF and image parts to the OCR client. It reuses or fills a per-attachment
 * text cache in the mail store, pushes the combined text to the search engine and then marks the
 * message completed. Other failures mark the message failed, and only cancellation escapes.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using MimeKit;
using Evribex.Core.Abstractions;
using Evribex.Core.Diagnostics;
using Evribex.Core.Domain;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Evribex.Storage.Indexing;

/// <summary>
/// Carries the message to index, the hex SHA-256 key of its raw message in the blob store, and text
/// already gathered for it, which the OCR output is appended after.
/// </summary>
public sealed record OcrIndexingJob(
    Guid MessageId,
    string BlobSha256Hex,
    string ExistingStage1AttachmentText);

public sealed class BackgroundOcrIndexingService : BackgroundService, IOcrIndexingQueue
{
    private readonly IBlobStore _blobStore;
    private readonly IMailStore _mailStore;
    private readonly ISearchEngine _searchEngine;
    private readonly IOcrClient _ocrClient;
    private readonly ILogger<BackgroundOcrIndexingService> _logger;
    private readonly IExceptionRecorder _exceptions;

    /// <summary>
    /// Per-attachment cap of 26,214,400 bytes; larger parts are skipped entirely rather than
    /// truncated.
    /// </summary>
    private const int MaxOcrAttachmentBytes = 25 * 1024 * 1024;

    /// <summary>
    /// Holds at most 2048 pending jobs; with Wait mode a full queue makes EnqueueAsync wait for
    /// room instead of dropping jobs. Only ExecuteAsync reads, so SingleReader is set, while any
    /// number of callers may write.
    /// </summary>
    private readonly System.Threading.Channels.Channel<OcrIndexingJob> _channel =
        System.Threading.Channels.Channel.CreateBounded<OcrIndexingJob>(
            new System.Threading.Channels.BoundedChannelOptions(2048)
            {
                SingleReader = true,
                SingleWriter = false,
                FullMode = System.Threading.Channels.BoundedChannelFullMode.Wait,
            });

    public BackgroundOcrIndexingService(
        IBlobStore blobStore,
        IMailStore mailStore,
        ISearchEngine searchEngine,
        IOcrClient ocrClient,
        ILogger<BackgroundOcrIndexingService> logger,
        IExceptionRecorder? exceptionRecorder = null)
    {
        _blobStore = blobStore;
        _mailStore = mailStore;
        _searchEngine = searchEngine;
        _ocrClient = ocrClient;
        _logger = logger;
        // A missing recorder falls back to NullExceptionRecorder.Instance so later Record calls
        // need no null checks.
        _exceptions = exceptionRecorder ?? NullExceptionRecorder.Instance;
    }

    /// <summary>
    /// Completes once the job is in the channel, which may mean waiting while the queue is full;
    /// the token cancels only that wait.
    /// </summary>
    public ValueTask EnqueueAsync(OcrIndexingJob job, CancellationToken cancellationToken = default) =>
        _channel.Writer.WriteAsync(job, cancellationToken);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Delay after an unexpected loop error, doubling per consecutive error up to 30 s (1, 2,
        // 4, 8, 16, 30, 30) and reset to 1 s after any job that returns normally.
        var backoff = TimeSpan.FromSeconds(1);
        try
        {
            // Jobs are processed strictly one after another; the enumeration ends when
            // stoppingToken fires.
            await foreach (var job in _channel.Reader.ReadAllAsync(stoppingToken).ConfigureAwait(false))
            {
                try
                {
                    await ProcessJobSafeAsync(job, stoppingToken).ConfigureAwait(false);
                    backoff = TimeSpan.FromSeconds(1);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is not retried here; it leaves the loop and is swallowed below
                    // only if the stopping token caused it.
                    throw;
                }
                catch (Exception ex)
                {
                    _exceptions.Record(ex, source: "OcrWorker", operation: "ExecuteLoop");
                    _logger.LogWarning(ex, "Unexpected OCR worker loop error; backing off {BackoffSec}s.", (int)backoff.TotalSeconds);
                    await Task.Delay(backoff, stoppingToken).ConfigureAwait(false);
                    backoff = TimeSpan.FromSeconds(Math.Min(30, backoff.TotalSeconds * 2));
                }
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // shutting down
        }
    }

    public async Task ProcessJobSafeAsync(OcrIndexingJob job, CancellationToken ct = default)
    {
        try
        {
            // The message is read by its hash; if the blob is absent the job ends quietly and the
            // message's OCR status is left untouched.
            await using var emlStream = await _blobStore.OpenReadAsync(job.BlobSha256Hex, ct).ConfigureAwait(false);
            if (emlStream is null)
                return;

            var mime = await MimeMessage.LoadAsync(emlStream, ct).ConfigureAwait(false);

            // Seeding the builder with the earlier text means the text sent to the search engine
            // holds that text followed by every OCR result.
            var aggregated = new System.Text.StringBuilder(job.ExistingStage1AttachmentText);
            bool anySuccess = false;

            foreach (var part in mime.BodyParts.OfType<MimePart>())
            {
                if (part.Content is null)
                    continue;

                // When neither name exists the fallback has extension .bin, so only the MIME type
                // can select the part.
                var fileName = part.FileName ?? part.ContentType.Name ?? "attachment.bin";
                var mimeType = part.ContentType.MimeType.ToLowerInvariant();
                var ext = Path.GetExtension(fileName).ToLowerInvariant();

                // A part qualifies on either its extension or its MIME type; e.g. an
                // application/octet-stream part named scan.PDF still qualifies after lower-casing.
                bool isTarget =
                    ext is ".pdf" or ".png" or ".jpg" or ".tif" or ".bmp" or ".jpeg" or ".tiff" or ".webp" ||
                    mimeType is "application/pdf" or "image/png" or "image/jpeg" or "image/tiff" or "image/webp" or "image/bmp";

                if (!isTarget)
                    continue;

                // The decoded content is copied into memory in 80 KiB chunks, checking the cap
                // before each write; e.g. with 25 MiB minus 100 bytes already buffered, the next
                // full chunk trips the limit and the whole part is skipped.
                await using var ms = new MemoryStream();
                bool exceededLimit = false;
                var decoded = part.Content.Open();
                await using (decoded.ConfigureAwait(false))
                {
                    var buf = new byte[81920];
                    int n;
                    while ((n = await decoded.ReadAsync(buf, ct).ConfigureAwait(false)) > 0)
                    {
                        if (ms.Length + n > MaxOcrAttachmentBytes)
                        {
                            exceededLimit = true;
                            break;
                        }
                        await ms.WriteAsync(buf.AsMemory(0, n), ct).ConfigureAwait(false);
                    }
                }

                if (exceededLimit)
                {
                    _logger.LogDebug("Skipping OCR for attachment '{FileName}' on message {MessageId}: exceeds 25 MiB limit.", fileName, job.MessageId);
                    continue;
                }

                // Empty parts are neither hashed nor sent for OCR.
                if (ms.Length == 0)
                    continue;

                // GetBuffer may be longer than the data, so only the first Length bytes are
                // hashed; the int cast holds because Length never exceeds the cap. The hash keys
                // the text cache, so an identical attachment seen in another message reuses its
                // cached text.
                var attSha256 = Convert.ToHexStringLower(SHA256.HashData(ms.GetBuffer().AsSpan(0, (int)ms.Length)));
                var cachedText = await _mailStore.GetCachedAttachmentTextAsync(attSha256, ct).ConfigureAwait(false);

                string? ocrText = cachedText;
                if (ocrText is null)
                {
                    // After the copy the stream sits at its end, so it is rewound before upload.
                    ms.Position = 0;
                    ocrText = await _ocrClient.ExtractTextWithOcrAsync(ms, fileName, mimeType, ct).ConfigureAwait(false);
                    
                    // Only non-blank results are cached, so a blank or failed OCR is tried again
                    // the next time the same attachment appears.
                    if (!string.IsNullOrWhiteSpace(ocrText))
                    {
                        await _mailStore.SetCachedAttachmentTextAsync(attSha256, ocrText, ct).ConfigureAwait(false);
                    }
                }

                if (!string.IsNullOrWhiteSpace(ocrText))
                {
                    // A blank line separates each new block from whatever text precedes it.
                    if (aggregated.Length > 0)
                        aggregated.AppendLine();
                    aggregated.AppendLine(ocrText.Trim());
                    anySuccess = true;
                }
            }

            // If no part produced text, neither the search engine nor the OCR status is touched.
            if (anySuccess)
            {
                await _searchEngine.UpdateAttachmentOcrTextAsync(job.MessageId, aggregated.ToString(), ct).ConfigureAwait(false);
                await _mailStore.UpdateMessageOcrStatusAsync(job.MessageId, OcrIndexStatus.Completed, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _exceptions.Record(ex, source: "OcrWorker", operation: $"ProcessJob:{job.MessageId}");
            _logger.LogWarning(ex, "Background OCR indexing failed for message {MessageId}.", job.MessageId);
            // Marking the failure is best-effort: its own errors are recorded and logged but not
            // thrown, while cancellation still propagates.
            try
            {
                await _mailStore.UpdateMessageOcrStatusAsync(job.MessageId, OcrIndexStatus.Failed, ct).ConfigureAwait(false);
            }
            catch (Exception updateEx) when (updateEx is not OperationCanceledException)
            {
                _exceptions.Record(updateEx, source: "OcrWorker", operation: $"MarkFailed:{job.MessageId}");
                _logger.LogWarning(updateEx, "Could not update OCR failure status for message {MessageId}.", job.MessageId);
            }
        }
    }
}
