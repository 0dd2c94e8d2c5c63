using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Evribex.Storage;

namespace Evribex.Server.Services;

/// <summary>
/// Per-user allowlist of senders whose HTML mail is rendered with its remote images loaded
/// (for people who want it always, not just for one message). Stored server-side in one
/// file. Values are normalized: a lower-cased address ("bob@x.com") or a lower-cased
/// "@domain" entry (trusts the domain and its subdomains).
/// </summary>
public sealed class TrustedImageSendersService
{
    /// <summary>
    /// Adds beyond this limit are dropped silently, and AddAsync still returns true.
    /// </summary>
    private const int MaxPerUser = 500;

    private readonly string _path;
    private readonly ILogger<TrustedImageSendersService> _logger;
    private readonly SemaphoreSlim _mutex = new(1, 1);
    /// <summary>
    /// The lists are mutated only under _mutex. The map is replaced only during construction.
    /// </summary>
    private ConcurrentDictionary<Guid, List<string>> _byUser = new();

    public TrustedImageSendersService(
        IOptions<StorageOptions> storageOptions,
        ILogger<TrustedImageSendersService> logger)
    {
        this._logger = logger;
        this._path = Path.Combine(storageOptions.Value.DataDirectory, "webmail-trusted-image-senders.json");
        try
        {
            if (File.Exists(this._path))
            {
                var dict = JsonSerializer.Deserialize<Dictionary<Guid, List<string>>>(
                    File.ReadAllText(this._path)) ?? new Dictionary<Guid, List<string>>();
                this._byUser = new ConcurrentDictionary<Guid, List<string>>(dict);
            }
        }
        catch (Exception ex)
        {
            this._logger.LogWarning(ex, "Could not load webmail-trusted-image-senders.json.");
        }
    }

    /// <summary>
    /// Returns a sorted copy, so callers never hold the live list.
    /// </summary>
    public IReadOnlyList<string> List(Guid principalId) =>
        this._byUser.TryGetValue(principalId, out var l) ? l.OrderBy(x => x, StringComparer.Ordinal).ToArray() : [];

    /// <summary>Normalizes user input ("Bob &lt;bob@x.com&gt;", "x.com", "bob@x.com") to the
    /// stored form: "bob@x.com" or "@x.com" (everything after the last @). Returns null if
    /// the input has no plausible domain — someone typing a bare address without a dot in
    /// its domain shouldn't be able to allowlist a whole top-level domain like "@com" by accident.</summary>
    public static string? Normalize(string? raw)
    {
        var v = (raw ?? string.Empty).Trim().ToLowerInvariant();
        var lt = v.LastIndexOf('<');
        var gt = v.LastIndexOf('>');
        // Only the last <...> pair is used, so the display name is discarded.
        if (lt >= 0 && gt > lt) v = v[(lt + 1)..gt];
        if (v.Length == 0 || v.Length > 254 || v.Contains(' ')) return null;
        if (!v.Contains('@')) v = "@" + v;
        var at = v.LastIndexOf('@');
        var domain = v[(at + 1)..];
        // "bob@localhost" and "com" yield null; "x.com" yields "@x.com".
        if (!domain.Contains('.') || domain.StartsWith('.') || domain.EndsWith('.')) return null;
        return v;
    }

    /// <summary>True when <paramref name="fromAddress"/> should have its remote images
    /// loaded: its normalized form matches a user's stored address entry exactly, or a
    /// user's "@domain" entry — both its own domain and any parent of it (subdomains).</summary>
    public bool IsTrusted(Guid principalId, string? fromAddress)
    {
        if (!this._byUser.TryGetValue(principalId, out var list) || list.Count == 0) return false;
        var from = Normalize(fromAddress);
        // A bare domain is not a sender, so only full addresses can match.
        if (from is null || from.StartsWith('@')) return false;
        var domain = from[(from.LastIndexOf('@') + 1)..];
        return list.Any(e =>
            e == from ||
            (e.StartsWith('@') && (domain == e[1..] || domain.EndsWith("." + e[1..], StringComparison.Ordinal))));
    }

    public async Task<bool> AddAsync(Guid principalId, string? entry, CancellationToken ct)
    {
        var normalized = Normalize(entry);
        if (normalized is null) return false;
        await this.MutateAsync(principalId, l =>
        {
            // Duplicates are ignored, so repeated adds keep one entry.
            if (!l.Contains(normalized) && l.Count < MaxPerUser) l.Add(normalized);
        }, ct);
        return true;
    }

    public Task RemoveAsync(Guid principalId, string? entry, CancellationToken ct)
    {
        var normalized = Normalize(entry);
        // If the entry doesn't normalize, the raw text is tried as-is.
        return this.MutateAsync(principalId, l => l.Remove(normalized ?? entry!), ct);
    }

    private async Task MutateAsync(Guid principalId, Action<List<string>> change, CancellationToken ct)
    {
        await this._mutex.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // This creates an empty list even for a remove, and the empty list is persisted.
            var list = this._byUser.GetOrAdd(principalId, _ => new List<string>());
            change(list);
            // The whole map is written to a temp file and then moved over the original, so a
            // failed write leaves the previous file intact.
            var tmp = this._path + ".tmp";
            await File.WriteAllTextAsync(tmp, JsonSerializer.Serialize(
                this._byUser.ToDictionary(k => k.Key, k => k.Value)), ct).ConfigureAwait(false);
            File.Move(tmp, this._path, overwrite: true);
        }
        finally
        {
            this._mutex.Release();
        }
    }
}
