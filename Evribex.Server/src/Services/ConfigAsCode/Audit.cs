/*
 * Each configuration change is published as a live event and then appended as one JSON line to a
 * file in the storage data directory. Reads return the newest matching entries from that file. One
 * semaphore serializes appending, trimming and reading, so a read never sees a half-rewritten
 * file. Errors from the file write are logged, not thrown.
 */
using System.Text.Json;
using Microsoft.Extensions.Options;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Storage;

namespace Evribex.Server.Services.ConfigAsCode;

public sealed record ConfigAuditEntry(
    DateTimeOffset AtUtc,
    string Actor,
    string Action,
    string Target,
    string Detail,
    bool Ok,
    Guid? TenantId = null);

/// <summary>
/// Records configuration changes to an append-only file and onto the live event bus.
/// </summary>
public sealed class ConfigAuditWriter
{
    private readonly IMailEventBus _bus;
    private readonly ILogger<ConfigAuditWriter> _logger;
    private readonly string _path;
    private readonly SemaphoreSlim _lock = new(1, 1);
    /// <summary>
    /// Once the file passes 4 MiB (4,194,304 bytes), it is rewritten with only the newest 5,000
    /// lines.
    /// </summary>
    private const int MaxLines = 5_000;

    public ConfigAuditWriter(IOptions<StorageOptions> storage, IMailEventBus bus, ILogger<ConfigAuditWriter> logger)
    {
        _bus = bus;
        _logger = logger;
        _path = Path.Combine(storage.Value.DataDirectory, "config-audit.jsonl");
    }

    public async Task WriteAsync(
        Principal actor, string action, string target, string detail, bool ok, CancellationToken ct, Guid? tenantScope = null)
    {
        var entry = new ConfigAuditEntry(DateTimeOffset.UtcNow, actor.Name, action, target, detail, ok, tenantScope);
        // Publishing comes before the file write, so subscribers get the event even if the write
        // fails. It carries the actor's tenant, not tenantScope.
        _bus.Publish(new MailServerEvent(entry.AtUtc, "Config", $"{action} {target}: {detail} (by {actor.Name})", actor.TenantId));
        await _lock.WaitAsync(ct);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            await File.AppendAllTextAsync(_path, JsonSerializer.Serialize(entry, Json) + '\n', ct);
            var info = new FileInfo(_path);
            if (info.Length > 4 * 1024 * 1024)
            {
                var all = await File.ReadAllLinesAsync(_path, ct);
                // With 7,200 lines, Skip(2,200) keeps the last 5,000. With fewer lines, Math.Max
                // gives 0 and every line is kept.
                await File.WriteAllLinesAsync(_path, all.Skip(Math.Max(0, all.Length - MaxLines)), ct);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Writing the configuration audit log failed");
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// The recent on-disk audit lines, newest first.
    /// </summary>
    public async Task<IReadOnlyList<ConfigAuditEntry>> RecentAsync(
        int limit, bool applyOnly, CancellationToken ct, Guid? tenantScope = null)
    {
        // A missing file returns empty without taking the lock.
        if (!File.Exists(_path))
        {
            return [];
        }
        await _lock.WaitAsync(ct);
        string[] lines;
        try
        {
            lines = await File.ReadAllLinesAsync(_path, ct);
        }
        finally
        {
            _lock.Release();
        }
        var result = new List<ConfigAuditEntry>();
        // Walking from the end yields newest first and stops at limit, so a limit of zero or less
        // gives an empty list.
        for (var i = lines.Length - 1; i >= 0 && result.Count < limit; i--)
        {
            try
            {
                var entry = JsonSerializer.Deserialize<ConfigAuditEntry>(lines[i], Json);
                // A null tenantScope matches entries of every tenant. Lines that fail to parse are
                // skipped by the empty catch.
                if (entry is not null && (!applyOnly || entry.Action == "config.apply")
                    && (tenantScope is null || entry.TenantId == tenantScope))
                {
                    result.Add(entry);
                }
            }
            catch (JsonException)
            {
            }
        }
        return result;
    }

    /// <summary>
    /// Web defaults (camelCase names, case-insensitive reading) serve both writing and reading, so
    /// the two formats agree.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}
