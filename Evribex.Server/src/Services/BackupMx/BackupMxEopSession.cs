/*
 * Runs one SMTP client conversation with a backup MX host over a connection and TLS stream that
 * are already open, sending one message per DeliverStreamAsync call as RSET, MAIL FROM, RCPT TO,
 * DATA and the body, and turning the replies into a BackupMxDeliveryResult. Commands go out
 * through the StreamWriter, while the body is written straight to the SslStream. Replies are
 * assembled by ReadAsync from lines returned by PooledSmtpLineReader, whose buffer position
 * carries over between calls. MessagesDelivered and LastUsedAtUtc feed CanReuse, so a caller can
 * repeat deliveries while CanReuse holds, then call QuitAsync and finally DisposeAsync.
 */
using System.Buffers;
using System.Net;
using System.Net.Security;
using System.Text;
using Evribex.Core.Events;
using Evribex.Protocols.Delivery;

namespace Evribex.Server.Services.BackupMx;

public sealed class BackupMxEopSession : IAsyncDisposable
{
    private readonly System.Net.Sockets.TcpClient _tcp;
    private readonly SslStream _ssl;
    private readonly PooledSmtpLineReader _reader;
    private readonly StreamWriter _writer;
    private readonly BackupMxOptions _opts;
    private readonly IMailEventBus _eventBus;
    private bool _disposed;

    public string TargetHost { get; }
    public int TargetPort { get; }
    public IPAddress? ConnectedIp { get; }
    public string SessionId { get; }
    public string BannerText { get; }
    public string TlsProtocol { get; }
    public string CipherSuite { get; }
    public string? RemoteCertSubject { get; }
    public string? RemoteCertIssuer { get; }
    public DateTimeOffset? RemoteCertNotAfterUtc { get; }
    public bool SanVerified { get; }
    public bool ClientCertPresented { get; }
    public string? ClientCertSubject { get; }
    public DateTimeOffset LastUsedAtUtc { get; private set; } = DateTimeOffset.UtcNow;
    public int MessagesDelivered { get; private set; }

    internal BackupMxEopSession(
        System.Net.Sockets.TcpClient tcp,
        SslStream ssl,
        PooledSmtpLineReader reader,
        StreamWriter writer,
        string targetHost,
        int targetPort,
        IPAddress? connectedIp,
        string sessionId,
        string bannerText,
        string tlsProtocol,
        string cipherSuite,
        string? remoteCertSubject,
        string? remoteCertIssuer,
        DateTimeOffset? remoteCertNotAfterUtc,
        bool sanVerified,
        bool clientCertPresented,
        string? clientCertSubject,
        BackupMxOptions opts,
        IMailEventBus eventBus)
    {
        _tcp = tcp;
        _ssl = ssl;
        _reader = reader;
        _writer = writer;
        TargetHost = targetHost;
        TargetPort = targetPort;
        ConnectedIp = connectedIp;
        SessionId = sessionId;
        BannerText = bannerText;
        TlsProtocol = tlsProtocol;
        CipherSuite = cipherSuite;
        RemoteCertSubject = remoteCertSubject;
        RemoteCertIssuer = remoteCertIssuer;
        RemoteCertNotAfterUtc = remoteCertNotAfterUtc;
        SanVerified = sanVerified;
        ClientCertPresented = clientCertPresented;
        ClientCertSubject = clientCertSubject;
        _opts = opts;
        _eventBus = eventBus;
    }

    /// <summary>
    /// True only when the session is not disposed, the socket reports connected, the delivered
    /// count is under the cap, and idle time is under the timeout. A cap of 0 or less acts as 1,
    /// and a non-positive idle timeout becomes 45 s; with MaxMessagesPerConnection 0, one delivery
    /// makes MessagesDelivered 1, and 1 &lt; Max(1,0) is false.
    /// </summary>
    public bool CanReuse(DateTimeOffset nowUtc)
        => !_disposed &&
           _tcp.Connected &&
           MessagesDelivered < Math.Max(1, _opts.MaxMessagesPerConnection) &&
           (nowUtc - LastUsedAtUtc) < (_opts.SessionIdleTimeout > TimeSpan.Zero ? _opts.SessionIdleTimeout : TimeSpan.FromSeconds(45));

    public async Task<BackupMxDeliveryResult> DeliverStreamAsync(
        string envelopeFrom,
        IReadOnlyList<string> recipients,
        Stream decryptedMimeStream,
        bool isReuseAttempt,
        CancellationToken ct = default)
    {
        var tlsSummary = $"{TlsProtocol} ({CipherSuite})";

        // A reused connection may still hold a transaction from the previous message, so it is
        // reset first; any non-2xx reply ends the attempt with reuse off.
        if (isReuseAttempt || MessagesDelivered > 0)
        {
            await SendAsync("RSET", ct).ConfigureAwait(false);
            var rsetResp = await ReadAsync(_opts.CommandTimeout, ct).ConfigureAwait(false);
            if (rsetResp.Code is < 200 or >= 300)
            {
                return ClassifyNonSuccess(rsetResp.Code, rsetResp.Diagnostic, tlsSummary, Array.Empty<(string, string)>(), false);
            }
        }

        // Null, blank or "<>" senders become the null reverse-path "<>"; anything else is reduced
        // to its bare address and rewrapped in angle brackets.
        var bareFrom = string.IsNullOrWhiteSpace(envelopeFrom) || envelopeFrom == "<>"
            ? "<>"
            : "<" + MailDeliveryPipeline.ExtractBareEmail(envelopeFrom) + ">";
        await SendAsync($"MAIL FROM:{bareFrom}", ct).ConfigureAwait(false);
        var mailResp = await ReadAsync(_opts.CommandTimeout, ct).ConfigureAwait(false);

        if (mailResp.Code != 250)
        {
            // Only a 5xx other than 554 can leave the connection reusable, and only if RSET
            // completes without throwing; the RSET reply code itself is not checked. A 4xx reply
            // always leaves canKeep false.
            var canKeep = mailResp.Code >= 500 && mailResp.Code != 554;
            if (canKeep)
            {
                try
                {
                    await SendAsync("RSET", ct).ConfigureAwait(false);
                    var rset = await ReadAsync(_opts.CommandTimeout, ct).ConfigureAwait(false);
                }
                catch { canKeep = false; }
            }

            // A 5xx to MAIL FROM fails every recipient with that diagnostic, while a 4xx reports
            // no per-recipient failures.
            var perm = mailResp.Code >= 500 ? recipients.Select(r => (r, mailResp.Diagnostic)).ToArray() : Array.Empty<(string, string)>();
            return ClassifyNonSuccess(mailResp.Code, mailResp.Diagnostic, tlsSummary, perm, canKeep);
        }

        var acceptedRcpts = new List<string>(recipients.Count); // Store bare normalized strings directly
        var permFailedRcpts = new List<(string Rcpt, string Diagnostic)>();
        (int Code, string Diag)? firstTransientRcpt = null;

        // Recipients that fail the local syntax check are recorded under their raw form with a 553
        // diagnostic and never sent to the server.
        foreach (var rawRcpt in recipients)
        {
            var bareRcpt = MailDeliveryPipeline.ExtractBareEmail(rawRcpt);
            if (!MailDeliveryPipeline.IsValidEnvelopeAddress(bareRcpt))
            {
                permFailedRcpts.Add((rawRcpt, "553 5.1.3 Invalid recipient syntax"));
                continue;
            }

            await SendAsync($"RCPT TO:<{bareRcpt}>", ct).ConfigureAwait(false);
            var rcptResp = await ReadAsync(_opts.CommandTimeout, ct).ConfigureAwait(false);

            // 250 and 251 accept the bare address, 5xx records a permanent failure, and any other
            // code keeps only the first such reply; later transient replies are dropped.
            if (rcptResp.Code is 250 or 251)
            {
                acceptedRcpts.Add(bareRcpt);
            }
            else if (rcptResp.Code >= 500)
            {
                permFailedRcpts.Add((bareRcpt, rcptResp.Diagnostic));
            }
            else
            {
                firstTransientRcpt ??= (rcptResp.Code, rcptResp.Diagnostic);
            }
        }

        // With no recipient accepted, an RSET is tried; rsetMatches is true only when it returns
        // 2xx without throwing.
        if (acceptedRcpts.Count == 0)
        {
            var rsetMatches = true;
            try
            {
                await SendAsync("RSET", ct).ConfigureAwait(false);
                var rs = await ReadAsync(_opts.CommandTimeout, ct).ConfigureAwait(false);
                rsetMatches = rs.Code >= 200 && rs.Code < 300;
            }
            catch { rsetMatches = false; }

            // A transient recipient reply outranks permanent ones and is reported with an empty
            // failure list; reuse needs a code other than 421 and a good RSET.
            if (firstTransientRcpt.HasValue)
            {
                var first = firstTransientRcpt.Value;
                return ClassifyNonSuccess(first.Code, first.Diag, tlsSummary, Array.Empty<(string, string)>(), (first.Code != 421) && rsetMatches);
            }

            var code = permFailedRcpts.Count > 0 ? permFailedRcpts[0].Diagnostic : "550 5.1.1 All recipients rejected";
            // The code comes from the first three characters of the first permanent diagnostic, so
            // "553 5.1.3 Invalid recipient syntax" gives 553. With an empty recipient list there
            // are no failures, and the fallback text and code 550 are used.
            var permCode = permFailedRcpts.Count > 0 && permFailedRcpts[0].Diagnostic.Length >= 3 && int.TryParse(permFailedRcpts[0].Diagnostic.AsSpan(0, 3), out var mc) ? mc : 550;
            return ClassifyNonSuccess(permCode, code, tlsSummary, permFailedRcpts, rsetMatches);
        }

        await SendAsync("DATA", ct).ConfigureAwait(false);
        var dataGo = await ReadAsync(_opts.CommandTimeout, ct).ConfigureAwait(false);
        if (dataGo.Code != 354)
        {
            // A 5xx to DATA fails both the accepted recipients and the earlier permanent ones; any
            // non-354 reply is returned with reuse off.
            var failed = dataGo.Code >= 500 ? acceptedRcpts.Select(r => (r, dataGo.Diagnostic)).Concat(permFailedRcpts).ToArray() : Array.Empty<(string, string)>();
            return ClassifyNonSuccess(dataGo.Code, dataGo.Diagnostic, tlsSummary, failed, false);
        }

        // The body bypasses _writer and goes straight to the TLS stream, which depends on
        // SendAsync having flushed every command. The linked token stops the write after
        // DataTimeout, or 3 minutes when that is not positive, or when ct is cancelled.
        using (var dataCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            dataCts.CancelAfter(_opts.DataTimeout > TimeSpan.Zero ? _opts.DataTimeout : TimeSpan.FromMinutes(3));
            await BackupMxEopTransport.WriteDotStuffedStreamAsync(decryptedMimeStream, _ssl, dataCts.Token).ConfigureAwait(false);
        }

        // A non-positive DataTimeout here falls back to ReadAsync's 30 s, not the 3 minutes used
        // for the body write.
        var dataDone = await ReadAsync(_opts.DataTimeout, ct).ConfigureAwait(false);
        // Set only after a final reply is received, so attempts that end earlier leave the idle
        // clock unchanged for CanReuse.
        LastUsedAtUtc = DateTimeOffset.UtcNow;

        if (dataDone.Code is >= 200 and < 300)
        {
            MessagesDelivered++;
            // For example, with a cap of 5, the fifth successful message gives 5 < 5, which is
            // false, so the session reports itself as not reusable.
            var reusable = MessagesDelivered < Math.Max(1, _opts.MaxMessagesPerConnection);
            return new BackupMxDeliveryResult(
                BackupMxDeliveryOutcomeKind.Delivered,
                dataDone.Code,
                dataDone.Diagnostic,
                TargetHost,
                true,
                tlsSummary,
                permFailedRcpts,
                reusable);
        }

        var finalFailed = dataDone.Code >= 500 ? acceptedRcpts.Select(r => (r, dataDone.Diagnostic)).Concat(permFailedRcpts).ToArray() : Array.Empty<(string, string)>();
        // Reuse is offered unless the code is 421 and only while counting this attempt still
        // leaves room under the cap; with a cap of 1, 0 + 1 < 1 is false.
        return ClassifyNonSuccess(dataDone.Code, dataDone.Diagnostic, tlsSummary, finalFailed, dataDone.Code != 421 && (MessagesDelivered + 1) < Math.Max(1, _opts.MaxMessagesPerConnection));
    }

    private BackupMxDeliveryResult ClassifyNonSuccess(int code, string diagnostic, string tlsSummary, IReadOnlyList<(string, string)> permFailed, bool reusable)
    {
        // 421 and 451 map to rate-limited, other 5xx to permanent, and everything else, including
        // 4xx and a 2xx or 3xx passed in from a mismatched step, to transient.
        var kind = code switch
        {
            421 or 451 => BackupMxDeliveryOutcomeKind.RateLimited421Or451,
            >= 500 => BackupMxDeliveryOutcomeKind.PermanentFailure5xx,
            _ => BackupMxDeliveryOutcomeKind.TransientFailure
        };

        // A 421 disables reuse whatever the caller asked for.
        var safeReuse = reusable && code != 421;

        return new BackupMxDeliveryResult(kind, code, diagnostic, TargetHost, true, tlsSummary, permFailed, safeReuse);
    }

    /// <summary>
    /// Sends QUIT and waits for its reply, with both steps sharing one 3-second budget, and
    /// swallows every error. The connection stays open, so DisposeAsync is still needed.
    /// </summary>
    public async Task QuitAsync(CancellationToken ct = default)
    {
        if (_disposed) return;
        try
        {
            using var quitCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            quitCts.CancelAfter(TimeSpan.FromSeconds(3));
            await SendAsync("QUIT", quitCts.Token).ConfigureAwait(false);
            await ReadAsync(TimeSpan.FromSeconds(3), quitCts.Token).ConfigureAwait(false);
        }
        catch { }
    }

    /// <summary>
    /// Each line is traced before it is written and flushed at once, so it reaches the server
    /// before the body bytes that go straight to the TLS stream. Both directions use the same trace
    /// label and differ only by the "C:" or "S:" marker.
    /// </summary>
    private async Task SendAsync(string line, CancellationToken ct)
    {
        _eventBus.Publish(new LiveProtocolTraceEvent("BACKUP-MX-OUT", TargetHost, SessionId, "C:", line));
        await _writer.WriteLineAsync(line.AsMemory(), ct).ConfigureAwait(false);
        await _writer.FlushAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads lines until one lacks '-' at index 3, all within one timeout (30 s when not positive).
    /// The code comes from the last line whose first three characters parse, and it stays 500 if
    /// none do. For example, "250-first" and then "250 second" give the diagnostic "250 first |
    /// second". A closed stream or more than 128 lines throws to the caller.
    /// </summary>
    private async Task<(int Code, string Diagnostic, List<string> Lines)> ReadAsync(TimeSpan timeout, CancellationToken ct)
    {
        using var cmdCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cmdCts.CancelAfter(timeout > TimeSpan.Zero ? timeout : TimeSpan.FromSeconds(30));

        var lines = new List<string>(4);
        int code = 500;

        string? line;
        do
        {
            line = await _reader.ReadBoundedLineAsync(4096, cmdCts.Token).ConfigureAwait(false);
            if (line == null) throw new IOException($"Remote EOP host {TargetHost} closed TLS session unexpectedly.");

            _eventBus.Publish(new LiveProtocolTraceEvent("BACKUP-MX-OUT", TargetHost, SessionId, "S:", line));

            if (line.Length >= 3 && int.TryParse(line.AsSpan(0, 3), out var parsedCode))
            {
                code = parsedCode;
            }

            // Lines of four characters or fewer are kept whole, so a bare "250" is stored as
            // "250".
            lines.Add(line.Length > 4 ? line[4..] : line);

            if (lines.Count > 128) throw new InvalidDataException("Excessive multiline SMTP response (> 128 lines).");

        } while (line.Length >= 4 && line[3] == '-');

        return (code, $"{code} {string.Join(" | ", lines)}", lines);
    }

    /// <summary>
    /// Idempotent. The reader's buffer is returned first, errors from disposing the writer and the
    /// TLS stream are swallowed, and the socket is disposed last.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;
        _reader.Dispose();
        try { await _writer.DisposeAsync().ConfigureAwait(false); } catch { }
        try { await _ssl.DisposeAsync().ConfigureAwait(false); } catch { }
        _tcp.Dispose();
    }
}

/// <summary>
/// Splits a stream into lines at each LF byte. _pos and _len mark the unread bytes of the rented
/// buffer, so bytes after a returned line stay buffered for the next call.
/// </summary>
internal sealed class PooledSmtpLineReader : IDisposable
{
    private readonly Stream _stream;
    private const int BufferSize = 4096;
    private byte[]? _buf;
    private int _pos;
    private int _len;

    public PooledSmtpLineReader(Stream stream)
    {
        _stream = stream;
        _buf = ArrayPool<byte>.Shared.Rent(BufferSize);
    }

    /// <summary>
    /// When the whole line lies inside the current buffer, it is decoded directly. Otherwise,
    /// fragments collect in a second pooled array until an LF arrives. At end of stream the result
    /// is null if nothing was collected, or else the partial line.
    /// </summary>
    public async ValueTask<string?> ReadBoundedLineAsync(int maxChars, CancellationToken ct)
    {
        var local = _buf ?? throw new ObjectDisposedException(nameof(PooledSmtpLineReader));
        byte[]? accum = null;
        int accumLen = 0;

        try
        {
            while (true)
            {
                if (_pos >= _len)
                {
                    _pos = 0;
                    _len = await _stream.ReadAsync(local.AsMemory(0, BufferSize), ct).ConfigureAwait(false);
                    if (_len == 0) return accumLen == 0 ? null : Encoding.UTF8.GetString(accum!, 0, accumLen);
                }

                var span = local.AsSpan(_pos, _len - _pos);
                var nlIndex = span.IndexOf((byte)'\n');

                if (nlIndex >= 0)
                {
                    _pos += nlIndex + 1;
                    if (accumLen == 0)
                    {
                        var lineSpan = span[..nlIndex];
                        if (!lineSpan.IsEmpty && lineSpan[^1] == (byte)'\r') lineSpan = lineSpan[..^1];
                        var str = Encoding.UTF8.GetString(lineSpan);
                        // The limit is checked on decoded characters, not bytes.
                        if (str.Length > maxChars) throw new InvalidDataException($"Remote SMTP line exceeded {maxChars} characters.");
                        return str;
                    }
                    else
                    {
                        EnsureAccum(ref accum, accumLen, nlIndex, maxChars);
                        span[..nlIndex].CopyTo(accum!.AsSpan(accumLen));
                        accumLen += nlIndex;
                        // The CR can arrive as the last byte of an earlier fragment, so it is
                        // stripped from the accumulated bytes after copying.
                        if (accumLen > 0 && accum![accumLen - 1] == (byte)'\r') accumLen--;
                        var str = Encoding.UTF8.GetString(accum!, 0, accumLen);
                        if (str.Length > maxChars) throw new InvalidDataException($"Remote SMTP line exceeded {maxChars} characters.");
                        return str;
                    }
                }
                else
                {
                    EnsureAccum(ref accum, accumLen, span.Length, maxChars);
                    span.CopyTo(accum!.AsSpan(accumLen));
                    accumLen += span.Length;
                    // The whole remainder has been consumed, so the next pass refills the buffer.
                    _pos = _len;
                }
            }
        }
        finally
        {
            // Runs on every exit, including exceptions. Every returned string has already been
            // decoded out of the array.
            if (accum != null) ArrayPool<byte>.Shared.Return(accum);
        }
    }

    private static void EnsureAccum(ref byte[]? accum, int accumLen, int addBytes, int maxChars)
    {
        // The byte cap is four bytes per allowed character plus four; for example, 4096 characters
        // gives 16388 bytes.
        var hardCap = maxChars * 4 + 4;
        if (accumLen + addBytes > hardCap) throw new InvalidDataException($"Remote SMTP line exceeded {maxChars} characters.");
        if (accum == null)
        {
            accum = ArrayPool<byte>.Shared.Rent(Math.Max(BufferSize, accumLen + addBytes));
        }
        else if (accumLen + addBytes > accum.Length)
        {
            // Growth at least doubles the array, so long lines trigger few copies.
            var newArr = ArrayPool<byte>.Shared.Rent(Math.Max(accum.Length * 2, accumLen + addBytes));
            accum.AsSpan(0, accumLen).CopyTo(newArr);
            ArrayPool<byte>.Shared.Return(accum);
            accum = newArr;
        }
    }

    /// <summary>
    /// Returns the buffer once and nulls the field, so a later read throws ObjectDisposedException
    /// and a second Dispose does nothing.
    /// </summary>
    public void Dispose()
    {
        var local = _buf;
        if (local != null)
        {
            _buf = null;
            ArrayPool<byte>.Shared.Return(local);
        }
    }
}
