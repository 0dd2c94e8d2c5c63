/*
 * Rebuilds the full-text search index by walking every principal, mailbox and message in the mail
 * store, re-extracting each message's text from blob storage and passing it to the search engine.
 * A request is saved as a JSON marker file in the data directory. At host start the rebuild is
 * launched if that marker exists, and a pass that reaches its end deletes it. Start keeps one
 * background task under a lock, so overlapping requests share a run. StopAsync cancels it through
 * the shared token source and waits for it to end or for the host's stop token.
 */
using System.IO;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Evribex.Core.Abstractions;
using Evribex.Storage;

namespace Evribex.Server.Services;

/// <summary>
/// Rebuilds the search index for every message in the store when the operator requests
/// search-on-existing-data (for instance after moving the data directory or drive).
///
/// The request is persisted in a marker file, so an interrupted
/// rebuild resumes at the next start.
/// </summary>
public sealed class SearchReindexService : IHostedService
{
    /// <summary>
    /// Marker file name in the data directory.
    /// </summary>
    public const string MarkerFileName = "search-reindex.json";

    private readonly IServiceProvider services;
    private readonly IOptions<StorageOptions> storage;
    private readonly ILogger<SearchReindexService> logger;
    /// <summary>
    /// Guards _running and _stop together, so Start and StopAsync always see a matching task and
    /// token source.
    /// </summary>
    private readonly object _gate = new();
    private Task? _running;
    private CancellationTokenSource? _stop;

    public SearchReindexService(
        IServiceProvider services,
        IOptions<StorageOptions> storage,
        ILogger<SearchReindexService> logger)
    {
        this.services = services;
        this.storage = storage;
        this.logger = logger;
    }

    /// <summary>
    /// Resolved on each access, so a relative DataDirectory is taken against the working directory
    /// at the time of the call.
    /// </summary>
    private string MarkerPath => Path.Combine(Path.GetFullPath(storage.Value.DataDirectory), MarkerFileName);

    /// <summary>True while a persisted reindex request awaits completion.</summary>
    public bool Pending => File.Exists(MarkerPath);

    /// <summary>Background task running now, or null.</summary>
    public Task? Running { get { lock (_gate) { return _running; } } }

    /// <summary>Persists a reindex request — it survives a restart until done — and starts one.</summary>
    public Task RequestAsync(string reason)
    {
        try
        {
            // The directory is created first because the data directory may not exist yet.
            // WriteAllText overwrites any earlier marker, so a repeated request replaces its
            // reason and time.
            Directory.CreateDirectory(Path.GetDirectoryName(MarkerPath)!);
            File.WriteAllText(MarkerPath, JsonSerializer.Serialize(new { Reason = reason, RequestedUtc = DateTimeOffset.UtcNow }));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The reindex still runs now; only the resume-after-restart guarantee is lost.
            logger.LogWarning(ex, "Search reindex marker could not be written; the reindex runs now but is not resumed after a restart.");
        }

        // If a rebuild is already running, Start returns that task instead of starting a second
        // pass.
        return Start();
    }

    /// <summary>Starts the pending reindex once the host has started.</summary>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        if (Pending)
        {
            var lifetime = services.GetService<IHostApplicationLifetime>();
            // With no lifetime service the rebuild starts at once. Otherwise it waits until the
            // host raises ApplicationStarted, and StartAsync returns without waiting in both
            // cases.
            if (lifetime is null) Start();
            else lifetime.ApplicationStarted.Register(() => Start());
        }

        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        Task? running;
        lock (_gate)
        {
            // Cancelling and reading the task under the lock keeps Start from swapping in a new
            // task in between.
            _stop?.Cancel();
            running = _running;
        }

        // WhenAny with an infinite delay tied to the host's token waits until the rebuild ends or
        // shutdown time runs out, whichever comes first. It does not throw when that token fires.
        if (running is not null)
            await Task.WhenAny(running, Task.Delay(Timeout.Infinite, cancellationToken)).ConfigureAwait(false);
    }

    private Task Start()
    {
        lock (_gate)
        {
            // An unfinished task is handed back as is. A completed one is replaced by a fresh run.
            if (_running is { IsCompleted: false } current)
                return current;

            _stop ??= new CancellationTokenSource();
            var token = _stop.Token;
            // With CancellationToken.None the task always starts and observes cancellation only
            // inside RunAsync. A cancelled run is swallowed quietly and leaves the marker in
            // place.
            _running = Task.Run(async () =>
            {
                try
                {
                    var result = await RunAsync(token).ConfigureAwait(false);
                    logger.LogWarning("Search index rebuilt: {Indexed} of {Messages} message(s) indexed, {Failed} failed.",
                        result.Indexed, result.Messages, result.Failed);
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    // RunAsync threw before reaching its end, so the marker remains and Pending is
                    // true at the next start.
                    logger.LogError(ex, "Search reindex failed; it is tried again at the next start.");
                }
            }, CancellationToken.None);
            return _running;
        }
    }

    /// <summary>
    /// Re-extracts and re-indexes every message currently in the store, then clears the marker.
    /// Per-message failures are counted and skipped rather than failing the whole rebuild.
    /// </summary>
    public async Task<ReindexResult> RunAsync(CancellationToken ct)
    {
        var store = services.GetRequiredService<IMailStore>();
        var blobs = services.GetRequiredService<IBlobStore>();
        var search = services.GetRequiredService<ISearchEngine>();
        var extractor = services.GetRequiredService<IDocumentExtractor>();

        var messages = 0;
        var indexed = 0;
        var failed = 0;

        var principals = await store.ListPrincipalsAsync(cancellationToken: ct).ConfigureAwait(false);
        foreach (var principal in principals)
        {
            var mailboxes = await store.ListMailboxesAsync(principal.Id, ct).ConfigureAwait(false);
            foreach (var box in mailboxes)
            {
                // Soft-deleted messages are listed and indexed too.
                var metas = await store.ListMessagesInMailboxAsync(box.Id, includeSoftDeleted: true, ct).ConfigureAwait(false);
                foreach (var meta in metas)
                {
                    // OperationCanceledException is excluded from the catch below, so cancellation
                    // leaves the loop instead of counting as a failed message.
                    ct.ThrowIfCancellationRequested();
                    messages++;
                    try
                    {
                        // If the blob is missing, these empty strings remain, and the message is
                        // still indexed with metadata only and counted as indexed.
                        var body = string.Empty;
                        var attNames = string.Empty;
                        var attText = string.Empty;

                        await using (var body2 = await blobs.OpenReadAsync(meta.BlobSha256Hex, ct).ConfigureAwait(false))
                        {
                            if (body2 is not null)
                            {
                                var content = await extractor.ExtractStage1Async(body2, ct).ConfigureAwait(false);
                                body = content.BodyText;
                                attNames = string.Join(' ', content.Attachments.Select(a => a.FileName));
                                // For attachments a.pdf with text "x" and b.png with none, names
                                // become "a.pdf b.png" and text becomes "x", because blank texts
                                // are dropped before joining.
                                attText = string.Join('\n', content.Attachments.Select(a => a.ExtractedText).Where(t => !string.IsNullOrWhiteSpace(t)));
                            }
                        }

                        await search.IndexMessageAsync(new IndexedDocument(
                            meta.Id, principal.Id, box.Id, meta.Uid, meta.InternalDateUtc, meta.SizeBytes,
                            meta.FromAddress, meta.ToAddresses, meta.CcAddresses, meta.Subject,
                            body, attNames, attText), ct).ConfigureAwait(false);
                        indexed++;
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        failed++;
                        logger.LogDebug(ex, "Search reindex of message {Message} failed.", meta.Id);
                    }
                }
            }
        }

        try
        {
            // Reached only after the whole walk, so the marker is removed even when some messages
            // failed, and those failures are not retried.
            File.Delete(MarkerPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }

        // Messages always equals Indexed plus Failed, because each counted message ends in exactly
        // one of the two.
        return new ReindexResult(messages, indexed, failed);
    }

    public sealed record ReindexResult(int Messages, int Indexed, int Failed);
}
