using System.Text;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Storage.Caching;

namespace Evribex.Server.Services;

/// <summary>
/// How far the webmail trusts a message's sender: "failed" when DKIM, SPF or DMARC failed,
/// "internal" when it authenticated and comes from a mailbox of an active local domain,
/// "authenticated" when DMARC passed (or DKIM and SPF both passed), else "unauthenticated". The
/// classification is signed for the reader so the client can hand it back unaltered.
/// </summary>
public sealed record MailTrustClassificationResponse(
    string Classification,
    string SenderDomain,
    bool LocalSender,
    bool? DkimPass,
    bool? SpfPass,
    bool? DmarcPass,
    double SpamScore,
    string Signature)
{
    private const string SignaturePurpose = "mail-trust-classification";

    public static async Task<MailTrustClassificationResponse> FromMessageAsync(
        Guid principalId,
        MailMessageMeta meta,
        IMailStore store,
        HotPathCache? hotCache,
        ServerSecretKeyring secretKeyring,
        CancellationToken ct)
    {
        var senderDomain = SenderTrustView.Domain(meta.FromAddress);
        var failed = meta.DkimPass == false || meta.SpfPass == false || meta.DmarcPass == false;
        var authenticated = !failed && (meta.DmarcPass == true || (meta.DkimPass == true && meta.SpfPass == true));

        var localSender = false;
        if (senderDomain.Length > 0 && hotCache?.GetDomain(senderDomain) is not null)
            localSender = await store.GetPrincipalByAddressAsync(meta.FromAddress.Trim(), ct).ConfigureAwait(false) is not null;

        var classification = failed ? "failed"
            : authenticated && localSender ? "internal"
            : authenticated ? "authenticated"
            : "unauthenticated";
        var signature = await secretKeyring.SignAsync(SignaturePurpose,
            Encoding.UTF8.GetBytes($"{principalId:N}:{meta.Id:N}:{classification}"), ct).ConfigureAwait(false);
        return new MailTrustClassificationResponse(classification, senderDomain, localSender,
            meta.DkimPass, meta.SpfPass, meta.DmarcPass, meta.SpamScore, signature);
    }
}
