using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;

namespace Evribex.Security.Tls;

/// <summary>
/// Data-driven SNI selector backed by X509 records in <see cref="IMailStore"/>.
/// Supports exact SAN matches plus wildcard coverage declared in SAN entries such as
/// <c>*.example.com</c>. If a hostname does not match any loaded certificate, the selector
/// falls back to a loaded certificate or, when none is loaded, to a self-signed localhost
/// certificate so local/dev TLS still succeeds.
/// </summary>
public sealed class DynamicSniCertificateSelector : IDisposable
{
    private readonly string _defaultHostName;
    private readonly Lazy<X509Certificate2> _selfSignedBootstrapCert;
    private volatile X509Certificate2? _fallbackCertificate;

    // Frozen lookup dictionaries — readers take a volatile snapshot of the reference and iterate
    // without locking on the TLS handshake hot path. Writes swap the reference under _lifecycleLock.
    private volatile FrozenDictionary<string, X509Certificate2> _exactCerts = FrozenDictionary<string, X509Certificate2>.Empty;
    private volatile FrozenDictionary<string, X509Certificate2> _wildcardCerts = FrozenDictionary<string, X509Certificate2>.Empty;

    // Thumbprint-keyed chain list (leaf first). Used to populate SslServerAuthenticationOptions.ServerCertificateContext.IntermediateCertificates.
    private volatile FrozenDictionary<string, IReadOnlyList<X509Certificate2>> _chainsByThumbprint
        = FrozenDictionary<string, IReadOnlyList<X509Certificate2>>.Empty;

    private volatile bool _disposed;
    private readonly ConcurrentDictionary<string, X509Certificate2> _alpnChallengeCerts = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _lifecycleLock = new();
    private HashSet<X509Certificate2> _activeCertificates = new(ReferenceEqualityComparer.Instance);
    private readonly ConcurrentDictionary<X509Certificate2, byte> _pendingDisposal = new(ReferenceEqualityComparer.Instance);

    public TimeSpan DeferredDisposalGracePeriod { get; set; } = TimeSpan.FromSeconds(60);

    public DynamicSniCertificateSelector(string defaultHostName = "localhost")
    {
        // A null or blank host name falls back to "localhost". Other values are trimmed.
        _defaultHostName = string.IsNullOrWhiteSpace(defaultHostName) ? "localhost" : defaultHostName.Trim();
        // ExecutionAndPublication ensures concurrent first handshakes create only one bootstrap
        // certificate.
        _selfSignedBootstrapCert = new Lazy<X509Certificate2>(
            () => CreateSelfSignedFallback(_defaultHostName),
            LazyThreadSafetyMode.ExecutionAndPublication);
    }

    /// <summary>
    /// Returns <c>true</c> once the self-signed bootstrap certificate has been created.
    /// The value is cached for the lifetime of the selector so repeated handshakes don't mint
    /// fresh throwaway certs. Certificates loaded through <see cref="LoadFromStoreAsync"/> or
    /// <see cref="HotReloadCertificate"/> take precedence over it.
    ///
    /// SECURITY: if <see cref="LoadFromStoreAsync"/> is *never* called, every handshake falls
    /// through to this self-signed localhost cert. Always load persisted certs in production.
    /// </summary>
    public bool IsBootstrapCertificateCreated => _selfSignedBootstrapCert.IsValueCreated;

    /// <summary>
    /// Before any load, or after Dispose(), _fallbackCertificate is null. Reading this property
    /// then creates the bootstrap certificate.
    /// </summary>
    public X509Certificate2 FallbackCertificate => _fallbackCertificate ?? _selfSignedBootstrapCert.Value;

    /// <summary>
    /// Loads all persisted X509 material into the selector. Intended to be called once at host startup
    /// and again (via <see cref="HotReloadCertificate"/>) every time a certificate is issued or renewed.
    /// </summary>
    /// <remarks>
    /// Certificates are imported from PEM and converted back to a PKCS#12 blob so that private key
    /// export remains permitted (PEM-imported keys default to non-exportable in .NET). If multiple
    /// certificates exist in the chain PEM, the leaf certificate is selected for the handshake and the
    /// intermediates are cached alongside it.
    /// </remarks>
    public async Task LoadFromStoreAsync(IMailStore mailStore, CancellationToken cancellationToken = default)
    {
        var records = await mailStore.ListTlsCertificatesAsync(cancellationToken).ConfigureAwait(false);

        var newExact = new Dictionary<string, X509Certificate2>(StringComparer.OrdinalIgnoreCase);
        var newWild = new Dictionary<string, X509Certificate2>(StringComparer.OrdinalIgnoreCase);
        var newChains = new Dictionary<string, IReadOnlyList<X509Certificate2>>(StringComparer.OrdinalIgnoreCase);
        var newActiveCertificates = new HashSet<X509Certificate2>(ReferenceEqualityComparer.Instance);

        foreach (var record in records)
        {
            // An import failure propagates out of the method before any swap, so the selector
            // keeps serving its previous state.
            var (leafCert, chainList) = ImportExportablePemCertificateWithChain(record.CertPemChain, record.PrivateKeyPem);
            foreach (var cert in chainList) newActiveCertificates.Add(cert);
            // If two records share a leaf thumbprint, the chain from the later record wins.
            newChains[leafCert.Thumbprint] = chainList;
            IndexCertificate(leafCert, record.DomainName, record.SubjectAlternativeNames, newExact, newWild);
        }

        // Prefer a certificate that is not self-signed (issuer != subject), exact entries first.
        // Otherwise fall back to any exact entry, then any wildcard entry.
        var newFallback = newExact.Values.FirstOrDefault(c => !string.Equals(c.Subject, c.Issuer, StringComparison.OrdinalIgnoreCase))
            ?? newWild.Values.FirstOrDefault(c => !string.Equals(c.Subject, c.Issuer, StringComparison.OrdinalIgnoreCase))
            ?? newExact.Values.FirstOrDefault()
            ?? newWild.Values.FirstOrDefault();

        List<X509Certificate2> retired;
        lock (_lifecycleLock)
        {
            // Dispose() may have run while the store was being read. Nothing would own the freshly
            // imported certificates, so they are disposed here instead of being published.
            if (_disposed)
            {
                DisposeCertificates(newActiveCertificates);
                return;
            }

            _exactCerts = newExact.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);
            _wildcardCerts = newWild.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);
            _chainsByThumbprint = newChains.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);
            _fallbackCertificate = newFallback;

            retired = new List<X509Certificate2>();
            // Any certificate that was active before but is absent from the new set is retired. A
            // full load therefore drops every certificate whose record no longer exists.
            foreach (var old in _activeCertificates)
            {
                if (!newActiveCertificates.Contains(old))
                    retired.Add(old);
            }

            _activeCertificates = newActiveCertificates;
        }

        // Disposal is scheduled outside the lock so the delay task is never started while the lock
        // is held.
        ScheduleDeferredDisposal(retired);
    }

    /// <summary>
    /// Hot-reloads a single certificate without restarting the host. Builds a fresh frozen
    /// snapshot and atomic-swaps the references; retired certificates are disposed only after
    /// <see cref="DeferredDisposalGracePeriod"/>. Subsequent SNI lookups see the new state.
    /// </summary>
    public void HotReloadCertificate(TlsCertificateRecord record)
    {
        var (newLeaf, newChain) = ImportExportablePemCertificateWithChain(record.CertPemChain, record.PrivateKeyPem);
        List<X509Certificate2> retired;
        lock (_lifecycleLock)
        {
            if (_disposed)
            {
                DisposeCertificates(newChain);
                return;
            }

            // The new state is built from copies of the current snapshots. Handshakes holding the
            // old frozen dictionaries keep reading a consistent view until the references are
            // swapped below.
            var newExact = new Dictionary<string, X509Certificate2>(_exactCerts, StringComparer.OrdinalIgnoreCase);
            var newWild = new Dictionary<string, X509Certificate2>(_wildcardCerts, StringComparer.OrdinalIgnoreCase);
            var newChains = new Dictionary<string, IReadOnlyList<X509Certificate2>>(_chainsByThumbprint, StringComparer.OrdinalIgnoreCase);

            IndexCertificate(newLeaf, record.DomainName, record.SubjectAlternativeNames, newExact, newWild);
            newChains[newLeaf.Thumbprint] = newChain;

            // The new leaf becomes the fallback when there is none yet, when the new leaf is not
            // self-signed, or when the current fallback is self-signed.
            var newFallback = _fallbackCertificate;
            // The fallback is replaced when there is none yet, when the new leaf is CA-issued
            // (issuer differs from subject), or when the current fallback is self-signed. A
            // CA-issued fallback is therefore only displaced by a later CA-issued leaf.
            if (newFallback is null || !string.Equals(newLeaf.Subject, newLeaf.Issuer, StringComparison.OrdinalIgnoreCase)
                || string.Equals(newFallback.Subject, newFallback.Issuer, StringComparison.OrdinalIgnoreCase))
            {
                newFallback = newLeaf;
            }

            // A chain entry is kept only if its leaf is still reachable through an exact name, a
            // wildcard name or the fallback. Once a reload takes over every name a leaf served,
            // that leaf and its intermediates drop out and are retired.
            var reachableThumbprints = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var c in newExact.Values) reachableThumbprints.Add(c.Thumbprint);
            foreach (var c in newWild.Values) reachableThumbprints.Add(c.Thumbprint);
            if (newFallback is not null)
                reachableThumbprints.Add(newFallback.Thumbprint);

            var pruned = new Dictionary<string, IReadOnlyList<X509Certificate2>>(StringComparer.OrdinalIgnoreCase);
            var nextActive = new HashSet<X509Certificate2>(ReferenceEqualityComparer.Instance);
            foreach (var kvp in newChains)
            {
                if (reachableThumbprints.Contains(kvp.Key))
                {
                    pruned[kvp.Key] = kvp.Value;
                    foreach (var cert in kvp.Value)
                        nextActive.Add(cert);
                }
            }

            // Reachable leaves are added even when they have no chain entry, so they are never
            // treated as retired.
            foreach (var cert in newExact.Values) nextActive.Add(cert);
            foreach (var cert in newWild.Values) nextActive.Add(cert);
            if (newFallback is not null) nextActive.Add(newFallback);

            _exactCerts = newExact.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);
            _wildcardCerts = newWild.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);
            _chainsByThumbprint = pruned.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);
            _fallbackCertificate = newFallback;

            retired = new List<X509Certificate2>();
            foreach (var old in _activeCertificates)
            {
                // Retirement is decided by reference, not by thumbprint. If the same certificate
                // is reloaded as a new object, the old instance is still retired and disposed
                // after the grace period.
                if (!nextActive.Contains(old))
                    retired.Add(old);
            }

            _activeCertificates = nextActive;
        }

        ScheduleDeferredDisposal(retired);
    }

    /// <summary>
    /// Installs a temporary exact-host certificate used only for the ACME <c>tls-alpn-01</c> challenge.
    /// The certificate exposes the RFC-defined acmeIdentifier extension whose extension value contains
    /// the SHA-256 authorization digest assigned to this challenge.
    /// </summary>
    public void RegisterTlsAlpn01Challenge(string domainName, ReadOnlySpan<byte> keyAuthorizationSha256)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest($"CN={domainName}", key, HashAlgorithmName.SHA256);
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName(domainName);
        request.CertificateExtensions.Add(san.Build(critical: false));

        // RFC 8737 extension value: DER OCTET STRING containing the SHA-256 acmeIdentifier.
        var acmeIdentifier = new byte[34];
        // The 34 bytes are a 2-byte DER header (tag 0x04, length 0x20 = 32) followed by the
        // 32-byte digest.
        acmeIdentifier[0] = 0x04; // OCTET STRING
        acmeIdentifier[1] = 0x20; // 32 bytes
        // Slicing to 32 bytes throws if the caller passes fewer than 32 bytes. Any bytes past 32
        // are ignored.
        keyAuthorizationSha256[..32].CopyTo(acmeIdentifier.AsSpan(2));
        request.CertificateExtensions.Add(new X509Extension("1.3.6.1.5.5.7.1.31", acmeIdentifier, critical: true));

        // The start time is backdated five minutes so a peer whose clock runs slightly behind
        // still sees the certificate as valid. The certificate expires one hour after creation.
        using var challengeCert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddHours(1));
        var exportable = ExportPkcs12Reload(challengeCert);
        X509Certificate2? displaced = null;
        lock (_lifecycleLock)
        {
            if (_disposed)
            {
                TryDisposeCert(exportable);
                return;
            }

            // A repeat registration for the same domain replaces the earlier certificate. The
            // earlier one is retired with the usual grace period, not disposed immediately.
            if (_alpnChallengeCerts.TryGetValue(domainName, out var old))
                displaced = old;
            _alpnChallengeCerts[domainName] = exportable;
        }

        if (displaced is not null && !ReferenceEquals(displaced, exportable))
            ScheduleDeferredDisposal([displaced]);
    }

    public void ClearTlsAlpn01Challenge(string domainName)
    {
        if (_alpnChallengeCerts.TryRemove(domainName, out var cert))
            ScheduleDeferredDisposal([cert]);
    }

    public bool TryGetTlsAlpn01Certificate(string? serverName, out X509Certificate2 cert)
    {
        // A trailing dot is trimmed before lookup, and keys compare case-insensitively, so
        // "Example.com." finds "example.com".
        if (!string.IsNullOrWhiteSpace(serverName) && _alpnChallengeCerts.TryGetValue(serverName.TrimEnd('.'), out cert!))
            return true;

        cert = null!;
        return false;
    }

    /// <summary>
    /// True when <paramref name="hostName"/> matches a loaded exact or wildcard certificate.
    /// </summary>
    public bool HasExplicitCertificateForHost(string? hostName)
    {
        if (string.IsNullOrWhiteSpace(hostName))
            return false;

        var normalized = hostName.Trim().TrimEnd('.');
        if (_exactCerts.ContainsKey(normalized))
            return true;

        // The wildcard fallback strips exactly one leading label. For "a.b.example.com" it looks
        // up "b.example.com", so "*.example.com" covers "mail.example.com" but not deeper names. A
        // name with a leading dot (dot == 0) skips the wildcard step.
        var dot = normalized.IndexOf('.');
        if (dot > 0 && dot + 1 < normalized.Length)
        {
            var suffix = normalized[(dot + 1)..];
            if (_wildcardCerts.ContainsKey(suffix))
                return true;
        }

        return false;
    }

    public bool IsSelfSignedBootstrapCertificate(X509Certificate2 certificate)
    {
        if (!_selfSignedBootstrapCert.IsValueCreated)
            return false;

        var bootstrap = _selfSignedBootstrapCert.Value;
        // The thumbprint comparison also recognizes a separate instance of the bootstrap
        // certificate.
        return ReferenceEquals(certificate, bootstrap)
            || certificate.Thumbprint.Equals(bootstrap.Thumbprint, StringComparison.OrdinalIgnoreCase);
    }

    public X509Certificate2 SelectCertificate(string? serverName)
    {
        // A missing or blank SNI value means the client sent no host name, so the fallback is
        // served.
        if (string.IsNullOrWhiteSpace(serverName))
            return FallbackCertificate;

        var normalized = serverName.Trim().TrimEnd('.');

        if (_exactCerts.TryGetValue(normalized, out var exact))
            return exact;

        // The same one-label wildcard rule applies as in HasExplicitCertificateForHost. An exact
        // entry always wins over a wildcard entry.
        var dot = normalized.IndexOf('.');
        if (dot > 0 && dot + 1 < normalized.Length)
        {
            var suffix = normalized[(dot + 1)..];
            if (_wildcardCerts.TryGetValue(suffix, out var wild))
                return wild;
        }

        return FallbackCertificate;
    }

    /// <summary>
    /// Returns the leaf certificate plus the in-PEM intermediates (leaf first) that match
    /// <paramref name="serverName"/>. Callers should pass the chain to
    /// <c>SslServerAuthenticationOptions.ServerCertificateContext = SslStreamCertificateContext.Create(cert, intermediates)</c>
    /// so partner verifiers that can't reach an issuer still succeed.
    /// </summary>
    public (X509Certificate2 Leaf, IReadOnlyList<X509Certificate2> Chain) SelectCertificateWithChain(string? serverName)
    {
        var leaf = SelectCertificate(serverName);
        // A leaf with no stored chain, such as the bootstrap certificate, is returned as a
        // one-element chain.
        if (_chainsByThumbprint.TryGetValue(leaf.Thumbprint, out var chain) && chain.Count > 0)
            return (leaf, chain);

        return (leaf, [leaf]);
    }

    /// <summary>
    /// Reconstructs an exportable X509 certificate from persisted PEM. The PKCS#12 round-trip
    /// forces a full import that preserves private key material for use with <c>SslStream</c>.
    /// </summary>
    public static X509Certificate2 ImportExportablePemCertificate(string certPemChain, string privateKeyPem)
    {
        var (leaf, intermediates) = ImportExportablePemCertificateWithChain(certPemChain, privateKeyPem);
        // The loop starts at 1 so the leaf at index 0 survives. Only the intermediates are
        // released.
        for (var i = 1; i < intermediates.Count; i++)
            intermediates[i].Dispose();
        return leaf;
    }

    /// <summary>
    /// Like <see cref="ImportExportablePemCertificate"/> but returns the leaf plus the full chain
    /// (leaf first, then intermediates) found in the PEM bundle, ready for use with
    /// <c>SslStreamCertificateContext.Create(leaf, intermediates)</c>.
    /// Only the leaf carries the private key; intermediates are loaded from their public bytes.
    /// </summary>
    public static (X509Certificate2 Leaf, IReadOnlyList<X509Certificate2> Chain) ImportExportablePemCertificateWithChain(
        string certPemChain, string privateKeyPem)
    {
        using var importable = X509Certificate2.CreateFromPem(certPemChain, privateKeyPem);
        var leaf = ExportPkcs12Reload(importable);
        var chain = new List<X509Certificate2> { leaf };
        // Seeding the set with the leaf thumbprint keeps the leaf from appearing twice when the
        // PEM is re-scanned. It also drops duplicate intermediates.
        var seenThumbprints = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { leaf.Thumbprint };

        try
        {
            var pemCollection = new X509Certificate2Collection();
            pemCollection.ImportFromPem(certPemChain);
            foreach (var pemCert in pemCollection)
            {
                if (seenThumbprints.Add(pemCert.Thumbprint))
                {
                    // Intermediates must never retain private keys — strip them to the
                    // public raw bytes.
                    chain.Add(X509CertificateLoader.LoadCertificate(pemCert.RawData));
                }

                // Each parsed PEM certificate is disposed whether or not it was kept, because the
                // kept copy is a fresh load from its raw bytes.
                pemCert.Dispose();
            }

            // Best-effort: mirror the intermediates into the CA stores so chain building
            // can find them.
            if (chain.Count > 1)
            {
                TryWarmIntermediateCaStore(StoreLocation.CurrentUser, chain);
                TryWarmIntermediateCaStore(StoreLocation.LocalMachine, chain);
            }
        }
        catch
        {
            // Intermediates are optional — the leaf alone still serves traffic.
        }

        return (leaf, chain);
    }

    private static void TryWarmIntermediateCaStore(StoreLocation location, IReadOnlyList<X509Certificate2> chainList)
    {
        try
        {
            using var store = new X509Store(StoreName.CertificateAuthority, location);
            store.Open(OpenFlags.ReadWrite);
            // Index 0 is the leaf, so only intermediates are written to the CA store.
            for (var i = 1; i < chainList.Count; i++)
                store.Add(chainList[i]);
        }
        catch
        {
            // Best-effort: the store may not be writable for this process.
        }
    }

    private static void IndexCertificate(
        X509Certificate2 cert,
        string primaryDomain,
        IEnumerable<string> sans,
        Dictionary<string, X509Certificate2> exact,
        Dictionary<string, X509Certificate2> wild)
    {
        // The primary domain is indexed first and SANs after it. A later assignment of the same
        // name, within this record or from a later record, overwrites the earlier one.
        foreach (var name in sans.Prepend(primaryDomain))
        {
            if (string.IsNullOrWhiteSpace(name))
                continue;

            // Names are stored lowercased without a trailing dot. Lookups still rely on the
            // case-insensitive comparer but trim the dot themselves.
            var normalized = name.Trim().TrimEnd('.').ToLowerInvariant();

            // A bare "*." (length 2) is not treated as a wildcard and falls through to the exact
            // map.
            if (normalized.StartsWith("*.", StringComparison.Ordinal) && normalized.Length > 2)
            {
                wild[normalized[2..]] = cert;
            }
            else
            {
                exact[normalized] = cert;
            }
        }
    }

    private static X509Certificate2 CreateSelfSignedFallback(string hostName)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var certRequest = new CertificateRequest(
            $"CN={hostName}",
            key,
            HashAlgorithmName.SHA256);

        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName(hostName);
        // The certificate also covers "localhost" and the IPv4 loopback address, whatever the
        // configured host name is.
        san.AddDnsName("localhost");
        san.AddIpAddress(IPAddress.Loopback);
        certRequest.CertificateExtensions.Add(san.Build(critical: false));
        // Basic constraints mark the certificate as an end-entity, not a CA.
        certRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));

        using var issued = certRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddYears(5));

        // Round-trip through PKCS#12 so the returned certificate owns an exportable private key.
        return ExportPkcs12Reload(issued);
    }

    private static X509Certificate2 ExportPkcs12Reload(X509Certificate2 cert)
    {
        // The PFX is exported without a password and reloaded with Exportable, so the returned
        // certificate owns its key independently of the source, which callers dispose.
        var pkcs12Bytes = cert.Export(X509ContentType.Pfx);
        return X509CertificateLoader.LoadPkcs12(pkcs12Bytes, null, X509KeyStorageFlags.Exportable);
    }

    /// <summary>
    /// Schedules disposal of retired certificates after a grace period.
    /// This avoids the classic hot-reload use-after-dispose race where an in-flight
    /// TLS handshake briefly holds a volatile snapshot of the old selector state.
    /// </summary>
    private void ScheduleDeferredDisposal(IReadOnlyCollection<X509Certificate2> retired)
    {
        // The handshake hot path reads the lookup maps without holding _lifecycleLock, so
        // disposing a just-retired cert immediately could be a use-after-dispose.
        if (retired.Count == 0)
            return;

        if (_disposed)
        {
            DisposeCertificates(retired);
            return;
        }

        var toDispose = new List<X509Certificate2>(retired.Count);
        foreach (var cert in retired)
        {
            // The bootstrap certificate is never given a deferred disposal. It lives until
            // Dispose(), which disposes it separately.
            if (_selfSignedBootstrapCert.IsValueCreated
                && ReferenceEquals(cert, _selfSignedBootstrapCert.Value))
                continue;

            // TryAdd deduplicates by reference. A certificate that is retired again while it is
            // still waiting is not given a second timer.
            if (_pendingDisposal.TryAdd(cert, 0))
                toDispose.Add(cert);
        }

        if (toDispose.Count == 0)
            return;

        // The grace period is read once, when disposal is scheduled. Changing
        // DeferredDisposalGracePeriod later does not affect batches that are already queued.
        var gracePeriod = DeferredDisposalGracePeriod;
        _ = Task.Run(async () =>
        {
            try
            {
                if (gracePeriod > TimeSpan.Zero)
                    await Task.Delay(gracePeriod).ConfigureAwait(false);
            }
            catch
            {
                // Delay should never throw here — if it does, still dispose.
            }
            finally
            {
                foreach (var cert in toDispose)
                {
                    // Only the side whose TryRemove succeeds disposes the certificate. Dispose()
                    // also drains _pendingDisposal, and whichever of the two removes the entry
                    // first owns it, so a certificate is never disposed twice by this path.
                    if (_pendingDisposal.TryRemove(cert, out var _))
                        TryDisposeCert(cert);
                }
            }
        });
    }

    private static void DisposeCertificates(IEnumerable<X509Certificate2> certs)
    {
        foreach (var cert in certs)
            TryDisposeCert(cert);
    }

    private static void TryDisposeCert(X509Certificate2 cert)
    {
        try
        {
            cert.Dispose();
        }
        catch
        {
            // Best-effort disposal
        }
    }

    public void Dispose()
    {
        // _disposed is set before taking the lock. Load and register paths check it under the
        // lock, so once they see it set they dispose their own new material rather than publish
        // it.
        if (_disposed)
            return;

        _disposed = true;

        var retired = new List<X509Certificate2>();

        lock (_lifecycleLock)
        {
            retired.AddRange(_activeCertificates);
            // Clearing the active set means a load that had already captured retired certificates
            // cannot hand them to this method twice.
            _activeCertificates.Clear();

            _exactCerts = FrozenDictionary<string, X509Certificate2>.Empty;
            _wildcardCerts = FrozenDictionary<string, X509Certificate2>.Empty;
            _chainsByThumbprint = FrozenDictionary<string, IReadOnlyList<X509Certificate2>>.Empty;
            _fallbackCertificate = null;

            // Challenge certificates are held outside _activeCertificates, so they are collected
            // separately.
            foreach (var key in _alpnChallengeCerts.Keys.ToArray())
            {
                if (_alpnChallengeCerts.TryRemove(key, out var cert))
                    retired.Add(cert);
            }
        }

        // Also flush any queued grace-period disposals so shutdown is deterministic.
        foreach (var cert in _pendingDisposal.Keys.ToArray())
        {
            if (_pendingDisposal.TryRemove(cert, out var _))
                retired.Add(cert);
        }

        DisposeCertificates(retired);

        // The bootstrap certificate is never placed in the active set, so it is disposed here on
        // its own.
        if (_selfSignedBootstrapCert.IsValueCreated)
            TryDisposeCert(_selfSignedBootstrapCert.Value);
    }
}
