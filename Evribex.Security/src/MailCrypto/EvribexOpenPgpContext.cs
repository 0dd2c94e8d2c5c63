/*
 * Supplies MimeKit's OpenPGP operations with keys held in two in-memory lists instead of a keyring
 * store. Key-ID lookups search the public rings, then the secret rings, then an optional callback;
 * secret keys come only from the secret rings. Mailbox-based key selection, export and the
 * CanSign/CanEncrypt checks are refused, so callers must hand recipient and signer keys to the
 * operations directly. The Import methods append to the same lists the lookups read, so a ring
 * imported later is found by later lookups.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Org.BouncyCastle.Bcpg.OpenPgp;
using MimeKit;
using MimeKit.Cryptography;

namespace Evribex.Security.MailCrypto;

public sealed class EvribexOpenPgpContext : OpenPgpContext
{
    private readonly List<PgpPublicKeyRing> _public = new();
    private readonly List<PgpSecretKeyRing> _secret = new();
    /// <summary>
    /// Last-resort resolver for key IDs found in neither list; it may return null, which
    /// GetPublicKeyRing passes on.
    /// </summary>
    private readonly Func<long, PgpPublicKeyRing?>? _lookup;

    public EvribexOpenPgpContext(
        IEnumerable<PgpPublicKeyRing>? publicRings = null,
        IEnumerable<PgpSecretKeyRing>? secretRings = null,
        Func<long, PgpPublicKeyRing?>? lookup = null)
    {
        // Null sequences become empty, so the lists are never null and lookups simply find
        // nothing.
        _public.AddRange(publicRings ?? Array.Empty<PgpPublicKeyRing>());
        _secret.AddRange(secretRings ?? Array.Empty<PgpSecretKeyRing>());
        _lookup = lookup;
    }

    protected override string GetPasswordForKey(PgpSecretKey key) => string.Empty;

    protected override PgpPublicKeyRing? GetPublicKeyRing(long keyId, CancellationToken cancellationToken)
    {
        // The first match in list order wins, so with duplicate rings the one added earliest is
        // returned.
        foreach (var ring in _public)
            if (ring.GetPublicKey(keyId) != null) return ring;
        foreach (var ring in _secret)
            if (ring.GetPublicKey(keyId) != null) return PgpEngine.ToPublic(ring);
        // Yields null when no ring matched and no lookup was supplied.
        return _lookup?.Invoke(keyId);
    }

    protected override PgpSecretKey GetSecretKey(long keyId, CancellationToken cancellationToken)
    {
        foreach (var ring in _secret)
        {
            var key = ring.GetSecretKey(keyId);
            if (key != null) return key;
        }
        // Unlike the public lookup there is no callback fallback, so a missing secret key always
        // ends here.
        throw new PrivateKeyNotFoundException(keyId, "No secret key for this message.");
    }

    public override IList<PgpPublicKey> GetPublicKeys(IEnumerable<MailboxAddress> mailboxes, CancellationToken cancellationToken = default)
        => throw new PublicKeyNotFoundException(mailboxes.FirstOrDefault() ?? new MailboxAddress("", "unknown@invalid"), "Recipients are passed explicitly.");

    public override PgpSecretKey GetSigningKey(MailboxAddress mailbox, CancellationToken cancellationToken = default)
        => throw new PrivateKeyNotFoundException(mailbox, "Signers are passed explicitly.");

    /// <summary>
    /// Appends without a duplicate check; see the first-match rule in GetPublicKeyRing.
    /// </summary>
    public override void Import(PgpPublicKeyRing keyring, CancellationToken cancellationToken = default) => _public.Add(keyring);

    public override void Import(PgpPublicKeyRingBundle bundle, CancellationToken cancellationToken = default)
    {
        foreach (PgpPublicKeyRing ring in bundle.GetKeyRings()) _public.Add(ring);
    }

    public override void Import(PgpSecretKeyRing keyring, CancellationToken cancellationToken = default) => _secret.Add(keyring);

    public override void Import(PgpSecretKeyRingBundle bundle, CancellationToken cancellationToken = default)
    {
        foreach (PgpSecretKeyRing ring in bundle.GetKeyRings()) _secret.Add(ring);
    }

    public override void Export(IEnumerable<MailboxAddress> mailboxes, Stream stream, bool armor, CancellationToken cancellationToken = default)
        => throw new NotSupportedException();

    public override Task ExportAsync(IEnumerable<MailboxAddress> mailboxes, Stream stream, bool armor, CancellationToken cancellationToken = default)
        => throw new NotSupportedException();

    public override MimePart Export(IEnumerable<MailboxAddress> mailboxes, CancellationToken cancellationToken = default)
        => throw new NotSupportedException();

    public override Task<MimePart> ExportAsync(IEnumerable<MailboxAddress> mailboxes, CancellationToken cancellationToken = default)
        => throw new NotSupportedException();

    protected override Task<PgpPublicKeyRing?> GetPublicKeyRingAsync(long keyId, CancellationToken cancellationToken)
        => Task.FromResult(GetPublicKeyRing(keyId, cancellationToken));

    public override bool CanSign(MailboxAddress signer, CancellationToken cancellationToken = default) => false;

    public override bool CanEncrypt(MailboxAddress mailbox, CancellationToken cancellationToken = default) => false;
}
