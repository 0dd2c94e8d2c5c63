using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace Evribex.Security.Spam;

/// <summary>
/// Client of a Pyzor server (<see cref="PyzorOptions.Server"/>, host:port): one anonymous
/// "check" query per digest over UDP, answers cached for <see cref="PyzorOptions.CacheMinutes"/>.
/// </summary>
public sealed class PyzorClient
{
    private const string ProtocolVersion = "2.1";
    private const string AnonymousUser = "anonymous";

    private readonly TimeProvider _time;
    private readonly ConcurrentDictionary<string, (PyzorCheckResult Result, DateTimeOffset ExpiresUtc)> _cache = new(StringComparer.Ordinal);
    private long _queries;
    private long _failures;

    public PyzorClient(TimeProvider? time = null)
    {
        _time = time ?? TimeProvider.System;
    }

    public int CacheEntries => _cache.Count;
    public long Queries => Interlocked.Read(ref _queries);
    public long Failures => Interlocked.Read(ref _failures);

    /// <summary>
    /// Asks the server how often the digest was reported. Returns null when the server could not
    /// be reached or did not answer in time.
    /// </summary>
    public async Task<PyzorCheckResult?> CheckAsync(string digest, PyzorOptions options, CancellationToken ct = default)
    {
        var now = _time.GetUtcNow();
        if (options.CacheMinutes > 0 && _cache.TryGetValue(digest, out var cached))
        {
            if (cached.ExpiresUtc > now)
                return cached.Result with { FromCache = true };
            _cache.TryRemove(digest, out _);
        }

        Interlocked.Increment(ref _queries);
        try
        {
            var (host, port) = ParseServer(options.Server);
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(options.TimeoutMs);

            var addresses = await Dns.GetHostAddressesAsync(host, timeout.Token).ConfigureAwait(false);
            var target = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? addresses.First();
            using var udp = new UdpClient(target.AddressFamily);
            var thread = RandomNumberGenerator.GetInt32(1024, 65535);
            var request = BuildCheckRequest(digest, thread, now.ToUnixTimeSeconds());
            await udp.SendAsync(request, new IPEndPoint(target, port), timeout.Token).ConfigureAwait(false);

            while (true)
            {
                var reply = await udp.ReceiveAsync(timeout.Token).ConfigureAwait(false);
                var fields = ParseReply(reply.Buffer);
                // Answers to another thread (a late reply of an earlier query) are skipped.
                if (fields.TryGetValue("Thread", out var t) && t != thread.ToString(CultureInfo.InvariantCulture))
                    continue;
                var result = new PyzorCheckResult(
                    ReadInt(fields, "Code"),
                    fields.GetValueOrDefault("Diag") ?? string.Empty,
                    ReadLong(fields, "Count"),
                    ReadLong(fields, "WL-Count"));
                if (result.Code != 200)
                {
                    Interlocked.Increment(ref _failures);
                    return null;
                }
                if (options.CacheMinutes > 0)
                {
                    if (_cache.Count >= 10_000)
                        _cache.Clear();
                    _cache[digest] = (result, now.AddMinutes(options.CacheMinutes));
                }
                return result;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            Interlocked.Increment(ref _failures);
            return null;
        }
    }

    /// <summary>
    /// Turns a check result into a rule hit: whitelisted digests (WL-Count at least WhitelistMin
    /// and above Count × WhitelistFactor) lower the score, counts from HighCount / MinCount raise
    /// it. Null when the digest meets none of the thresholds.
    /// </summary>
    public static SpamRuleHit? Score(PyzorCheckResult check, PyzorOptions options)
    {
        if (check.WhitelistCount >= options.WhitelistMin && check.WhitelistCount > check.Count * options.WhitelistFactor)
            return new SpamRuleHit("PYZOR_WHITELIST", options.WhitelistScore,
                $"Pyzor: Whitelist {check.WhitelistCount}x (gemeldet {check.Count}x)");
        if (check.Count >= options.HighCount)
            return new SpamRuleHit("PYZOR_HIGH", options.HighCountScore,
                $"Pyzor: {check.Count}x als Spam gemeldet");
        if (check.Count >= options.MinCount)
            return new SpamRuleHit("PYZOR_HIT", options.HitScore,
                $"Pyzor: {check.Count}x als Spam gemeldet");
        return null;
    }

    /// <summary>
    /// The anonymous request: header lines, signed with SHA-1 over the message text, the time and
    /// the hashed (empty) account key.
    /// </summary>
    internal static byte[] BuildCheckRequest(string digest, int thread, long unixTime)
    {
        var body = $"Op: check\nOp-Digest: {digest}\nThread: {thread}\nPV: {ProtocolVersion}\n\n";
        var hashedKey = Sha1Hex(AnonymousUser + ":");
        var signature = Sha1Hex($"{Sha1Hex(body)}:{unixTime}:{hashedKey}");
        var signed = body[..^1] + $"User: {AnonymousUser}\nTime: {unixTime}\nSig: {signature}\n\n";
        return Encoding.UTF8.GetBytes(signed);
    }

    internal static Dictionary<string, string> ParseReply(byte[] buffer)
    {
        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in Encoding.UTF8.GetString(buffer).Split('\n'))
        {
            var colon = line.IndexOf(':');
            if (colon <= 0)
                continue;
            fields[line[..colon].Trim()] = line[(colon + 1)..].Trim();
        }
        return fields;
    }

    private static (string Host, int Port) ParseServer(string server)
    {
        var colon = server.LastIndexOf(':');
        if (colon > 0 && int.TryParse(server[(colon + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out var port) && port is > 0 and <= 65535)
            return (server[..colon].Trim('[', ']'), port);
        return (server.Trim('[', ']'), 24441);
    }

    private static int ReadInt(Dictionary<string, string> fields, string name)
        => int.TryParse(fields.GetValueOrDefault(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0;

    private static long ReadLong(Dictionary<string, string> fields, string name)
        => long.TryParse(fields.GetValueOrDefault(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0;

    private static string Sha1Hex(string s) => Convert.ToHexStringLower(SHA1.HashData(Encoding.UTF8.GetBytes(s)));
}
