using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Evribex.Storage;

namespace Evribex.Server.Services;

/// <summary>Immutable security / admin action audit (JSONL) for compliance reviews — APT V/VII.</summary>
/// <param name="Id">UUIDv7-style unique id.</param>
/// <param name="PrevChainHash">
///     Chain-hash of the previous entry (the all-zero genesis value for the first entry) —
///     forms an offline-verifiable hash chain (APT V).
/// </param>
/// <param name="ChainHash">
///     SHA-256 hex of this entry's sealed content folded with <paramref name="PrevChainHash" />.
///     Modifying, removing or reordering a historical entry breaks every hash that follows.
/// </param>
public sealed record SecurityAuditEntry(
    string Id,
    DateTimeOffset TimestampUtc,
    string Actor,
    string Action,
    string Target,
    string RemoteIp,
    string? Detail,
    Guid? TenantId = null,
    string? PrevChainHash = null,
    string? ChainHash = null);

/// <summary>Result of verifying the on-disk audit chain (APT V).</summary>
public sealed record SecurityAuditChainVerification(
    bool Valid,
    int CheckedEntries,
    string? BrokenAtId,
    string LastChainHash);

public sealed class SecurityAuditLogService
{
    private const int RetentionDays = 90;
    private const int MaxInMemoryRecent = 500;

    /// <summary>The chain-hash the very first entry is folded against (a fixed genesis value).</summary>
    private const string GenesisHash = "0000000000000000000000000000000000000000000000000000000000000000";

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    private readonly string _filePath;
    private readonly ILogger<SecurityAuditLogService> _logger;
    private readonly Lock _writeLock = new();
    private readonly LinkedList<SecurityAuditEntry> _recent = new();
    /// <summary>Chain-hash of the most recently written entry — the anchor for the next entry.</summary>
    private string _lastChainHash = GenesisHash;
    private DateTimeOffset _lastPruneUtc = DateTimeOffset.MinValue;

    public SecurityAuditLogService(IOptions<StorageOptions> storageOptions, ILogger<SecurityAuditLogService> logger)
    {
        _logger = logger;
        var dir = Path.Combine(storageOptions.Value.DataDirectory, "logs");
        Directory.CreateDirectory(dir);
        _filePath = Path.Combine(dir, "security-audit.jsonl");
        LoadTailAndPrune();
    }

    public void Record(string actor, string action, string target, System.Net.IPAddress? remoteIp = null, string? detail = null, Guid? tenantId = null)
        => Record(actor, action, target, remoteIp?.ToString() ?? "-", detail, tenantId);

    public void Record(string actor, string action, string target, string? remoteIp, string? detail = null, Guid? tenantId = null)
    {
        var ts = DateTimeOffset.UtcNow;
        var safeActor = Sanitize(actor, 128);
        var safeAction = Sanitize(action, 96);
        var safeTarget = Sanitize(target, 180);
        var safeIp = Sanitize(remoteIp ?? "-", 64);
        var safeDetail = Sanitize(detail ?? string.Empty, 400);
        // The id is the first 16 hex chars of a version-7 GUID, i.e. its 48-bit millisecond
        // timestamp plus 16 more bits, so ids sort by creation time but two entries in the same
        // millisecond share only 16 random bits.
        var id = Guid.CreateVersion7().ToString("N")[..16];
        lock (_writeLock)
        {
            // Pruning runs inside the write lock at most once every 12 hours, so no append can
            // interleave with the file rewrite.
            if (ts - _lastPruneUtc > TimeSpan.FromHours(12))
                PruneUnderLock(ts);
            var prevChainHash = _lastChainHash;
            // The hash is computed from the sanitized values, the same strings that get written,
            // so VerifyChain can recompute it from the stored line alone.
            var chainHash = ComputeHash(prevChainHash, id, ts, safeActor, safeAction, safeTarget, safeIp, safeDetail, tenantId);
            var e = new SecurityAuditEntry(
                id,
                ts,
                safeActor,
                safeAction,
                safeTarget,
                safeIp,
                safeDetail,
                tenantId,
                prevChainHash,
                chainHash);
            try
            {
                var line = JsonSerializer.Serialize(e, JsonOpts) + "\n";
                File.AppendAllText(_filePath, line, Encoding.UTF8);
                // The chain anchor, like the in-memory list, advances only after the append
                // succeeds; if the write throws, the next entry links to the last entry actually
                // on disk.
                _lastChainHash = chainHash;
                _recent.AddFirst(e);
                while (_recent.Count > MaxInMemoryRecent)
                    _recent.RemoveLast();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not append security audit entry {Action}.", safeAction);
            }
        }
    }

    public IReadOnlyList<SecurityAuditEntry> ListRecent(int limit = 200, Guid? tenantId = null)
    {
        // The limit is clamped to 1..500 because older entries are kept only on disk; a limit of 0
        // still returns one entry.
        var n = Math.Clamp(limit, 1, MaxInMemoryRecent);
        lock (_writeLock)
        {
            IEnumerable<SecurityAuditEntry> source = _recent;
            if (tenantId is not null)
                source = source.Where(x => x.TenantId == tenantId);
            return source.Take(n).ToArray();
        }
    }

    /// <summary>
    ///     Verifies the whole on-disk audit chain (APT V): recomputes every chain-hash from its
    ///     stored predecessor and checks each line's <c>prevChainHash</c> link. Any tampered, removed or
    ///     reordered historical entry surfaces as <c>Valid = false</c> with the offending entry id.
    /// </summary>
    public SecurityAuditChainVerification VerifyChain()
    {
        lock (_writeLock)
        {
            if (!File.Exists(_filePath))
                return new SecurityAuditChainVerification(true, 0, null, GenesisHash);

            // Null means no entry has been seen yet, so the first entry's link is accepted as
            // stored, which fits a chain re-rooted at genesis after a prune.
            string? expectedPrev = null;
            var v2Seen = false;
            var checked_ = 0;
            var lastHash = GenesisHash;
            foreach (var raw in File.ReadLines(_filePath, Encoding.UTF8))
            {
                if (string.IsNullOrWhiteSpace(raw))
                    continue;
                SecurityAuditEntry? parsed;
                try
                {
                    parsed = JsonSerializer.Deserialize<SecurityAuditEntry>(raw, JsonOpts);
                }
                catch
                {
                    // Checking stops at the first corrupt line; CheckedEntries counts only lines
                    // before it.
                    return new SecurityAuditChainVerification(false, checked_, "corrupt-json", lastHash);
                }

                if (parsed is null)
                    continue;

                // The link must point at the previous entry's hash (not checked for the first entry).
                if (expectedPrev is not null &&
                    !string.Equals(parsed.PrevChainHash, expectedPrev, StringComparison.Ordinal))
                    return new SecurityAuditChainVerification(false, checked_, parsed.Id, lastHash);

                // The stored content must fold to the stored hash.
                var recomputed = ComputeHash(
                    parsed.PrevChainHash ?? string.Empty,
                    parsed.Id,
                    parsed.TimestampUtc,
                    parsed.Actor,
                    parsed.Action,
                    parsed.Target,
                    parsed.RemoteIp,
                    parsed.Detail,
                    parsed.TenantId);
                // Lines written before the tenant id was hashed carry a v1 hash without it; they can
                // only come before the first v2 line.
                if (!v2Seen && !string.Equals(recomputed, parsed.ChainHash, StringComparison.Ordinal))
                    recomputed = ComputeHash(parsed.PrevChainHash ?? string.Empty, parsed.Id, parsed.TimestampUtc,
                        parsed.Actor, parsed.Action, parsed.Target, parsed.RemoteIp, parsed.Detail, v1: true);
                else
                    v2Seen = true;
                if (!string.Equals(recomputed, parsed.ChainHash, StringComparison.Ordinal))
                    return new SecurityAuditChainVerification(false, checked_, parsed.Id, lastHash);

                expectedPrev = parsed.ChainHash;
                // ChainHash is null only when a line lacks it; the recompute check above has
                // already failed such a line, since a computed hash is never null.
                lastHash = parsed.ChainHash ?? lastHash;
                checked_++;
            }

            return new SecurityAuditChainVerification(true, checked_, null, lastHash);
        }
    }

    private void LoadTailAndPrune()
    {
        lock (_writeLock)
        {
            PruneUnderLock(DateTimeOffset.UtcNow);
        }
    }

    private void PruneUnderLock(DateTimeOffset now)
    {
        // The timestamp is set before any file work, so a failed prune is not retried until 12
        // hours later.
        _lastPruneUtc = now;
        if (!File.Exists(_filePath))
            return;

        try
        {
            var cutoff = now.AddDays(-RetentionDays);
            var keep = new List<SecurityAuditEntry>();
            var pruned = false;
            foreach (var raw in File.ReadLines(_filePath, Encoding.UTF8))
            {
                if (string.IsNullOrWhiteSpace(raw))
                    continue;
                // A single unparseable line throws here, and the catch below skips the whole prune
                // and leaves _recent and _lastChainHash as they were.
                var parsed = JsonSerializer.Deserialize<SecurityAuditEntry>(raw, JsonOpts);
                if (parsed is null)
                    continue;
                if (parsed.TimestampUtc < cutoff)
                {
                    pruned = true;
                    continue;
                }

                keep.Add(parsed);
            }

            if (pruned)
            {
                // Re-emit the retained window with a freshly-folded hash chain so verification
                // (VerifyChain) still walks cleanly from the new head — APT V.
                var reChained = new List<SecurityAuditEntry>(keep.Count);
                // Pruning restarts the chain at GenesisHash from the oldest retained entry, so
                // after a prune the chain proves only the order of the retained window, not the
                // link to removed entries.
                var prevHash = GenesisHash;
                var sb = new StringBuilder(keep.Count * 220);
                foreach (var k in keep)
                {
                    var newHash = ComputeHash(prevHash, k.Id, k.TimestampUtc, k.Actor, k.Action, k.Target, k.RemoteIp, k.Detail, k.TenantId);
                    var rewritten = k with { PrevChainHash = prevHash, ChainHash = newHash };
                    reChained.Add(rewritten);
                    sb.Append(JsonSerializer.Serialize(rewritten, JsonOpts)).Append('\n');
                    prevHash = newHash;
                }

                // Writing to a temp file and then moving it over the log keeps a crash mid-write
                // from leaving a half-written log behind.
                var tmp = _filePath + ".tmp";
                File.WriteAllText(tmp, sb.ToString(), Encoding.UTF8);
                File.Move(tmp, _filePath, overwrite: true);
                keep = reChained;
            }

            _recent.Clear();
            // TakeLast keeps the newest entries; adding each one to the front leaves _recent
            // ordered newest first, matching Record.
            foreach (var e in keep.TakeLast(MaxInMemoryRecent))
                _recent.AddFirst(e);

            // Anchor the chain at the tail so the next Record continues the folded chain.
            _lastChainHash = keep.Count > 0 ? keep[^1].ChainHash! : GenesisHash;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Security audit log warmup/prune skipped.");
        }
    }

    /// <summary>Folds an entry's content into its chain hash (SHA-256 hex, lowercase).</summary>
    public static string ComputeHash(
        string prevChainHash,
        string id,
        DateTimeOffset ts,
        string actor,
        string action,
        string target,
        string remoteIp,
        string? detail,
        Guid? tenantId = null,
        bool v1 = false)
    {
        // Field order, the "v1"/"v2" prefix and millisecond precision are part of the hash; changing
        // any of them makes every stored ChainHash fail verification. Timestamps keep only whole
        // milliseconds, so sub-millisecond precision is not covered. v2 also covers the tenant id.
        var material = v1
            ? $"v1|{prevChainHash}|{id}|{ts.ToUnixTimeMilliseconds()}|{actor}|{action}|{target}|{remoteIp}|{detail}"
            : $"v2|{prevChainHash}|{id}|{ts.ToUnixTimeMilliseconds()}|{actor}|{action}|{target}|{remoteIp}|{detail}|{tenantId}";
        Span<byte> hash = stackalloc byte[32];
        // SHA-256 yields 32 bytes, giving a 64-char lowercase hex string, the same length as
        // GenesisHash.
        SHA256.HashData(Encoding.UTF8.GetBytes(material), hash);
        return Convert.ToHexStringLower(hash);
    }

    private static string Sanitize(string s, int maxLen)
    {
        if (string.IsNullOrWhiteSpace(s))
            return string.Empty;
        var sb = new StringBuilder(Math.Min(s.Length, maxLen));
        foreach (var ch in s.Trim())
        {
            // Line breaks and NUL turn into spaces so one entry cannot break into several JSONL
            // lines; other control characters are dropped.
            if (ch is '\0' or '\n' or '\r')
                sb.Append(' ');
            else if (!char.IsControl(ch))
                sb.Append(ch);
            // The length check runs after each appended character, so output never exceeds maxLen;
            // whitespace-only input returns empty.
            if (sb.Length >= maxLen)
                break;
        }

        return sb.ToString();
    }
}
