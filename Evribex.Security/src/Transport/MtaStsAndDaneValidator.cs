using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Evribex.Security.EmailAuth;

namespace Evribex.Security.Transport;

/// <summary>MTA-STS (RFC 8461) and DANE-TLSA (RFC 7672) helpers for the outbound MTA.</summary>
public static partial class MtaStsAndDaneValidator
{
    public const int DefaultMtaStsMaxAgeSeconds = 604800; // 7 days
    public const int MaxMtaStsMaxAgeSeconds = 31557600;   // 1 year (RFC 8461 recommended ceiling)

    /// <summary>Build an MTA-STS (RFC 8461) policy body. Records are separated by CRLF.</summary>
    public static string BuildMtaStsPolicyText(string mode, IEnumerable<string> mxHosts, int maxAgeSeconds = DefaultMtaStsMaxAgeSeconds)
    {
        var sb = new StringBuilder();
        sb.Append("version: STSv1\r\n");
        sb.Append($"mode: {mode}\r\n");
        foreach (var mx in mxHosts)
        {
            // Blank hosts are skipped. mode and maxAgeSeconds are written as given, without
            // normalisation.
            var trimmed = mx.Trim().TrimEnd('.');
            if (!string.IsNullOrEmpty(trimmed))
                sb.Append($"mx: {trimmed}\r\n");
        }
        sb.Append($"max_age: {maxAgeSeconds}\r\n");
        return sb.ToString();
    }

    /// <summary>Normalise an MTA-STS mode string to one of the three RFC 8461 values. Defaults to "enforce" for unknown values.</summary>
    public static string NormalizeMtaStsMode(string? mode) => (mode ?? string.Empty).Trim().ToLowerInvariant() switch
    {
        "testing" => "testing",
        "none" => "none",
        _ => "enforce",
    };

    /// <summary>Normalise a raw max_age value, clamping to the recommended [1 day, 1 year] range. Returns the default if not set.</summary>
    public static int NormalizeMtaStsMaxAge(int maxAgeSeconds) =>
        maxAgeSeconds <= 0 ? DefaultMtaStsMaxAgeSeconds : Math.Clamp(maxAgeSeconds, 86400, MaxMtaStsMaxAgeSeconds);

    /// <summary>Validate a single MX pattern: either a bare hostname ("mail.example.com") or a "*.example.com" wildcard.</summary>
    public static bool IsValidMtaStsMxPattern(string? pattern)
    {
        if (string.IsNullOrWhiteSpace(pattern)) return false;
        var p = pattern.Trim().TrimEnd('.').ToLowerInvariant();
        if (p.StartsWith("*.", StringComparison.Ordinal)) p = p[2..];
        // Rejects IP literals and single-label names. 253 is the maximum length of a DNS name.
        if (p.Length == 0 || p.Length > 253 || !p.Contains('.') || IPAddress.TryParse(p, out _)) return false;
        foreach (var label in p.Split('.'))
        {
            // Labels are 1 to 63 characters and may not start or end with a hyphen.
            if (label.Length == 0 || label.Length > 63 || label[0] == '-' || label[^1] == '-') return false;
            foreach (var ch in label)
                if (!char.IsAsciiLetterLower(ch) && !char.IsAsciiDigit(ch) && ch != '-') return false;
        }
        return true;
    }

    private static readonly char[] MxPatternSeparators = [',', ';', ' ', '\t', '\r', '\n'];

    /// <summary>Parse and normalise a delimited list of MTA-STS MX patterns from a raw configuration string.</summary>
    public static IReadOnlyList<string> ParseMtaStsMxPatterns(string? raw) =>
        NormalizeMtaStsMxPatterns((raw ?? string.Empty).Split(MxPatternSeparators, StringSplitOptions.RemoveEmptyEntries));

    /// <summary>Lower-case, trim trailing dots, and de-duplicate a sequence of raw MTA-STS MX pattern strings.</summary>
    public static IReadOnlyList<string> NormalizeMtaStsMxPatterns(IEnumerable<string> patterns)
    {
        var result = new List<string>();
        foreach (var pattern in patterns)
        {
            if (!IsValidMtaStsMxPattern(pattern)) continue;
            var p = pattern.Trim().TrimEnd('.').ToLowerInvariant();
            // Invalid entries are dropped silently. The first occurrence of each normalised
            // pattern keeps its position.
            if (!result.Contains(p, StringComparer.Ordinal)) result.Add(p);
        }
        return result;
    }

    /// <summary>Compute the stable 12-character policy id published in the RFC 8461 DNS TXT record.</summary>
    public static string ComputeMtaStsPolicyId(string domainName, string mode, IEnumerable<string> mxPatterns, int maxAgeSeconds)
    {
        var canonical = domainName.Trim().TrimEnd('.').ToLowerInvariant();
        // Trimming, lower-casing, de-duplicating and sorting make the id independent of case,
        // trailing dots, duplicates and order. "MX.Example.com." and "mx.example.com" hash the
        // same.
        var normalizedPatterns = mxPatterns
            .Select(m => m.Trim().TrimEnd('.').ToLowerInvariant())
            .Where(m => m.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal)
            .ToArray();
        // The mode is normalised, so an unknown mode hashes as "enforce". maxAgeSeconds is hashed
        // as passed, so callers must supply the value actually published.
        var text = $"STSv1:{canonical}:{string.Join(",", normalizedPatterns)}:{NormalizeMtaStsMode(mode)}:{maxAgeSeconds}";
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(text));
        // The id is the fixed four-character prefix plus eight hex characters from the first 4
        // hash bytes, giving 12 characters.
        return "2026" + Convert.ToHexStringLower(hash[..4]);
    }

    /// <summary>Build the "_mta-sts.&lt;domain&gt;" DNS TXT record (RFC 8461 §3.2) with a DNS-label-safe policy id.</summary>
    public static (string Name, string Txt) BuildMtaStsDnsTxtRecord(string domainName, string? mxHost = null, string? explicitId = null)
    {
        var canonical = domainName.Trim().TrimEnd('.').ToLowerInvariant();
        string id;
        if (!string.IsNullOrWhiteSpace(explicitId))
        {
            id = explicitId.Trim();
        }
        else
        {
            var hosts = string.IsNullOrWhiteSpace(mxHost)
                ? Array.Empty<string>()
                : [mxHost];
            // Without an explicit id, the hash assumes "enforce" and the default max age. It
            // matches the content-derived overload only for a policy with those values and this
            // single host.
            id = ComputeMtaStsPolicyId(canonical, "enforce", hosts, DefaultMtaStsMaxAgeSeconds);
        }
        return ($"_mta-sts.{canonical}", $"v=STSv1; id={id}");
    }

    /// <summary>Build the "_mta-sts.&lt;domain&gt;" DNS TXT record with a content-derived policy id.</summary>
    public static (string Name, string Txt) BuildMtaStsDnsTxtRecord(string domainName, string mode, IReadOnlyList<string> mxPatterns, int maxAgeSeconds)
    {
        var canonical = domainName.Trim().TrimEnd('.').ToLowerInvariant();
        var id = ComputeMtaStsPolicyId(canonical, mode, mxPatterns, maxAgeSeconds);
        return ($"_mta-sts.{canonical}", $"v=STSv1; id={id}");
    }

    /// <summary>Build the "_smtp._tls.&lt;domain&gt;" DNS TXT record (TLSRPTv1) for SMTP TLS reports.</summary>
    public static (string Name, string Txt) BuildTlsRptDnsTxtRecord(string domainName, string? reportAddress = null)
    {
        var canonical = domainName.Trim().TrimEnd('.').ToLowerInvariant();
        // A missing address, or one without '@', falls back to postmaster at the domain.
        var rua = string.IsNullOrWhiteSpace(reportAddress) || !reportAddress.Contains('@')
            ? $"postmaster@{canonical}"
            : reportAddress.Trim().ToLowerInvariant();
        return ($"_smtp._tls.{canonical}", $"v=TLSRPTv1; rua=mailto:{rua}");
    }

    /// <summary>SHA-256 of the certificate SubjectPublicKeyInfo (DER), as hex — used for both MTA-STS spki-sha256 and TLSA 3 1 1.</summary>
    public static string ComputeSpkiSha256Hex(X509Certificate2 certificate)
    {
        var spki = certificate.PublicKey.ExportSubjectPublicKeyInfo();
        // SHA-256 output is 32 bytes, so the result is 64 lower-case hex characters.
        Span<byte> hash = stackalloc byte[32];
        SHA256.HashData(spki, hash);
        return Convert.ToHexStringLower(hash);
    }

    /// <summary>Build a DANE TLSA record matching the outbound MX certificate: usage 3 (DANE-EE), selector 1 (SPKI), matching 1 (SHA-256).</summary>
    public static DaneTlsaRecord BuildDaneTlsaRecord311(X509Certificate2 certificate)
    {
        var digest = SHA256.HashData(certificate.PublicKey.ExportSubjectPublicKeyInfo());
        return new DaneTlsaRecord(3, 1, 1, digest);
    }

    /// <summary>Format the DNS owner name and wire-format TLSA record value to publish with DANE for an inbound MX listen endpoint.</summary>
    public static (string Name, string RdataText, string SpkiHex) FormatDaneTlsaDnsRecord(
        string mxHost,
        int port,
        X509Certificate2 certificate)
    {
        var canonicalHost = mxHost.Trim().TrimEnd('.').ToLowerInvariant();
        var spkiHex = ComputeSpkiSha256Hex(certificate);
        // For example, port 25 and host "MX.Example.com." give "_25._tcp.mx.example.com".
        return ($"_{port}._tcp.{canonicalHost}", $"3 1 1 {spkiHex}", spkiHex);
    }

    /// <summary>Parse a DANE TLSA record from DNS wire text ("&lt;usage&gt; &lt;selector&gt; &lt;matching&gt; &lt;hex&gt;"). Returns false if malformed.</summary>
    public static bool TryParseDaneTlsaWireText(string? rdataText, out DaneTlsaRecord? record)
    {
        record = null;
        if (string.IsNullOrWhiteSpace(rdataText)) return false;
        var parts = rdataText.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length < 4) return false;
        if (!byte.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var usage)) return false;
        if (!byte.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var selector)) return false;
        if (!byte.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var matching)) return false;
        // The association hex may be split across several whitespace-separated tokens. They are
        // joined before decoding.
        var hexBlob = string.Concat(parts.Skip(3));
        // Odd-length hex is rejected here. Non-hex characters surface as FormatException below.
        if (hexBlob.Length == 0 || hexBlob.Length % 2 != 0) return false;
        try
        {
            var association = Convert.FromHexString(hexBlob);
            record = new DaneTlsaRecord(usage, selector, matching, association);
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>Parse an RFC 8461 MTA-STS policy text record. Returns null policy if missing or unrecognised version.</summary>
    public static MtaStsPolicy? TryParseMtaStsPolicy(string policyText)
    {
        if (string.IsNullOrWhiteSpace(policyText)) return null;
        string? version = null;
        // A policy with no mode line parses as "none", unlike NormalizeMtaStsMode, which defaults
        // to "enforce".
        var mode = "none";
        var maxAge = 0;
        var mxPatterns = new List<string>();
        foreach (var line in policyText.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var colon = line.IndexOf(':');
            if (colon <= 0) continue;
            var key = line[..colon].Trim().ToLowerInvariant();
            var value = line[(colon + 1)..].Trim();
            switch (key)
            {
                case "version": version = value; break;
                case "mode": mode = value.ToLowerInvariant(); break;
                case "mx": mxPatterns.Add(value); break;
                // An unparseable max_age leaves 0. A repeated key overwrites the earlier value,
                // except mx, which accumulates.
                case "max_age": if (int.TryParse(value, out var m)) maxAge = m; break;
            }
        }
        // The version comparison is case-sensitive. Lines without a key before the colon were
        // ignored above.
        if (!string.Equals(version, "STSv1", StringComparison.Ordinal)) return null;
        return new MtaStsPolicy(version!, mode, mxPatterns, maxAge);
    }

    /// <summary>Verify the TLSA records against the leaf cert. True if any usage 1 or 3 record matches.</summary>
    public static bool VerifyDaneTlsa(X509Certificate2 leafCertificate, IReadOnlyList<DaneTlsaRecord> tlsaRecords) =>
        VerifyDaneTlsa(leafCertificate, tlsaRecords, out _);

    /// <summary>Verify TLSA records; also reports which usage succeeded (1 or 3).</summary>
    public static bool VerifyDaneTlsa(X509Certificate2 leafCertificate, IReadOnlyList<DaneTlsaRecord> tlsaRecords, out byte matchedUsage)
    {
        matchedUsage = 0;
        // An empty list counts as success, so callers must decide separately whether TLSA records
        // were required.
        if (tlsaRecords.Count == 0) return true; // no TLSA records → no DANE constraint

        foreach (var rec in tlsaRecords)
        {
            // Only DANE-EE (3) and PKIX-EE (1) are checked here; usage 0 (CA pin) and 2 (TA assertion) require chain checks.
            if (rec.CertificateUsage is not 1 and not 3) continue;

            // An unknown selector yields no data and the record is skipped.
            byte[] data = rec.Selector switch
            {
                0 => leafCertificate.RawData,
                1 => leafCertificate.PublicKey.ExportSubjectPublicKeyInfo(),
                _ => [],
            };
            if (data.Length == 0) continue;

            byte[] transformed = rec.MatchingType switch
            {
                0 => data,
                1 => SHA256.HashData(data),
                2 => SHA512.HashData(data),
                _ => [],
            };

            if (transformed.Length == rec.AssociationData.Length &&
                CryptographicOperations.FixedTimeEquals(transformed, rec.AssociationData))
            {
                matchedUsage = rec.CertificateUsage;
                return true;
            }
        }
        return false;
    }

    /// <summary>Query _PORT._tcp.mxHost for TLSA records with the RFC 3225 DO bit after MX is resolved (RFC 7672).
    /// Returns DaneAuthenticatedZone=true only when the DNS response carries the AD bit (DNSSEC authenticated); otherwise (unsigned zone, SERVFAIL, FORMERR, or no TLSA) it is false.
    /// Default port: 25.</summary>
    public static async Task<(bool DaneAuthenticatedZone, IReadOnlyList<DaneTlsaRecord> Records)> QueryAuthenticatedDaneTlsaAsync(
        string mxHost,
        int port = 25,
        CancellationToken ct = default)
    {
        var host = mxHost.Trim().TrimEnd('.').ToLowerInvariant();
        // Localhost and IP literals have no TLSA owner name, so they return unauthenticated and
        // empty without any query.
        if (string.IsNullOrEmpty(host) || host == "localhost" || IPAddress.TryParse(host, out _))
            return (false, []);

        var qname = $"_{port}._tcp.{host}";
        var resolvers = new List<IPEndPoint>(SharedDnsLookup.GetEffectiveResolvers(false));
        // Only the effective resolvers listed before any public fallback are trusted for the AD bit.
        var trustedResolverCount = resolvers.Count;
        // Public fallback resolvers are appended only when no custom resolver is configured, and
        // duplicates are skipped.
        if (!SharedDnsLookup.IsCustomConfigured)
        {
            foreach (var pub in SharedDnsLookup.GetPublicFallbackResolvers())
            {
                if (!resolvers.Any(r => r.Equals(pub))) resolvers.Add(pub);
            }
        }

        var unauthenticatedFallback = (DaneAuthenticatedZone: false, Records: (IReadOnlyList<DaneTlsaRecord>)Array.Empty<DaneTlsaRecord>());
        foreach (var resolver in resolvers)
        {
            try
            {
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // Each resolver gets at most 2 seconds, and the caller's token can still cancel
                // sooner.
                linked.CancelAfter(TimeSpan.FromSeconds(2));

                // 52 is the TLSA resource-record type.
                var packet = BuildDnssecAwareQueryPacket(qname, 52, out var txId);
                using var udp = new UdpClient(resolver.AddressFamily);
                await udp.SendAsync(packet, resolver, linked.Token).ConfigureAwait(false);
                var response = await udp.ReceiveAsync(linked.Token).ConfigureAwait(false);
                var parsed = ParseTlsaDnsPacket(response.Buffer, txId);
                // An answer from a public fallback resolver is never treated as authenticated.
                if (resolvers.IndexOf(resolver) >= trustedResolverCount)
                    parsed = (false, parsed.Records);
                // A DNSSEC-authenticated answer ends the search at once.
                if (parsed.DaneAuthenticatedZone)
                    return parsed;
                // Only the first non-empty unauthenticated answer is kept. Later ones never
                // replace it.
                if (unauthenticatedFallback.Records.Count == 0 && parsed.Records.Count > 0)
                    unauthenticatedFallback = parsed;
                // With custom resolvers, the first resolver that answers decides the result,
                // whether authenticated or not.
                if (SharedDnsLookup.IsCustomConfigured)
                    return parsed;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only caller cancellation stops the loop. A per-resolver timeout falls into the
                // general catch and moves on to the next resolver.
                break;
            }
            catch
            {
                // Try next resolver
            }
        }

        // Records can be returned here with the flag false, so callers must check
        // DaneAuthenticatedZone before trusting them.
        return unauthenticatedFallback;
    }

    /// <summary>Minimal TLSA answer parser for MTA-strict DANE; zone authentication is taken from the AD bit.</summary>
    public static (bool DaneAuthenticatedZone, IReadOnlyList<DaneTlsaRecord> Records) ParseTlsaDnsPacket(ReadOnlySpan<byte> pkt, ushort expectedTxId)
    {
        // A short packet or a transaction id that does not match our query is treated as no
        // answer.
        if (pkt.Length < 12 || BinaryPrimitives.ReadUInt16BigEndian(pkt[..2]) != expectedTxId)
            return (false, []);

        var flags = BinaryPrimitives.ReadUInt16BigEndian(pkt.Slice(2, 2));
        var rcode = flags & 0x000F;
        // 0x20 in the header flags is the DNSSEC Authenticated Data bit.
        var ad = (flags & 0x20) != 0;
        // On a non-zero RCODE the AD bit is still reported, but no records are returned.
        if (rcode != 0)
            return (ad, []);

        var qd = BinaryPrimitives.ReadUInt16BigEndian(pkt.Slice(4, 2));
        var an = BinaryPrimitives.ReadUInt16BigEndian(pkt.Slice(6, 2));
        var off = 12;
        for (var q = 0; q < qd && off < pkt.Length; q++)
        {
            SkipDnsName(pkt, ref off);
            // Skips QTYPE and QCLASS, 2 bytes each.
            off += 4;
        }

        var list = new List<DaneTlsaRecord>();
        for (var i = 0; i < an && off + 10 <= pkt.Length; i++)
        {
            SkipDnsName(pkt, ref off);
            if (off + 10 > pkt.Length) break;
            // The fixed part after the owner name is 10 bytes: type 2, class 2, TTL 4, RDLENGTH 2.
            var rrType = BinaryPrimitives.ReadUInt16BigEndian(pkt.Slice(off, 2));
            var rdLen = BinaryPrimitives.ReadUInt16BigEndian(pkt.Slice(off + 8, 2));
            off += 10;
            if (off + rdLen > pkt.Length) break;
            if (rrType == 52 && rdLen >= 4)
            {
                var usage = pkt[off];
                var selector = pkt[off + 1];
                var matching = pkt[off + 2];
                // The first 3 RDATA bytes are usage, selector and matching type. The rest is
                // association data, at least 1 byte because rdLen >= 4.
                var association = pkt.Slice(off + 3, rdLen - 3).ToArray();
                list.Add(new DaneTlsaRecord(usage, selector, matching, association));
            }
            off += rdLen;
        }
        return (ad, list);
    }

    private static void SkipDnsName(ReadOnlySpan<byte> pkt, ref int offset)
    {
        var guard = 0;
        // The guard caps the walk at 64 labels so a malformed packet cannot loop indefinitely.
        while (offset < pkt.Length && guard++ < 64)
        {
            var len = pkt[offset];
            if (len == 0) { offset++; return; }
            // A compression pointer is 2 bytes and always ends the name.
            if ((len & 0xC0) == 0xC0) { offset += 2; return; }
            offset += 1 + len;
        }
    }
}
