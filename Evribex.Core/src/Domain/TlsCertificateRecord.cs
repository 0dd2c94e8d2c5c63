using System;

namespace Evribex.Core.Domain
{
    /// <summary>
    /// A stored TLS certificate for a hosted domain, together with its
    /// private key and validity window.
    /// </summary>
    public sealed record TlsCertificateRecord
    {
        /// <summary>The primary domain this certificate covers.</summary>
        public required string DomainName { get; init; }

        /// <summary>Subject alternative names covered by the certificate.</summary>
        public string[] SubjectAlternativeNames { get; init; } = Array.Empty<string>();

        /// <summary>PEM-encoded certificate chain (leaf plus intermediates).</summary>
        public required string CertPemChain { get; init; }

        /// <summary>PEM-encoded private key matching the leaf certificate.</summary>
        public required string PrivateKeyPem { get; init; }

        public string Issuer { get; init; } = string.Empty;

        public DateTimeOffset NotBeforeUtc { get; init; }

        public DateTimeOffset NotAfterUtc { get; init; }

        /// <summary>
        /// Defaults to true, so a record built without setting this counts as auto-managed.
        /// </summary>
        public bool IsAutoManagedAcme { get; init; } = true;

        /// <summary>
        /// Set when the record is constructed, not when it is saved. A `with` copy keeps the old
        /// value unless it is assigned again.
        /// </summary>
        public DateTimeOffset UpdatedAtUtc { get; init; } = DateTimeOffset.UtcNow;
    }
}
