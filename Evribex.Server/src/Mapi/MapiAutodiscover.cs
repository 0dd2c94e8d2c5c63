using System.Security;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Licensing;
using Evribex.Protocols.Mapi;
using Evribex.Server.Auth;
using Evribex.Server.Ews;
using Evribex.Server.Mapi.Nspi;
using Evribex.Server.Services;

namespace Evribex.Server.Mapi;

/// <summary>
/// Answers Outlook's Autodiscover requests with the MAPI/HTTP endpoints of the mail store and
/// the address book, plus EWS, archive, delegate and public-folder entries where they apply.
/// </summary>
public static class MapiAutodiscover
{
    public const string OutlookSchema = "http://schemas.microsoft.com/exchange/autodiscover/outlook/responseschema/2006a";

    /// <summary>The permissions a share must hold to be offered as a delegate mailbox.</summary>
    public const SharePermissions FullAccess = SharePermissions.FullAccess;

    /// <summary>The OWA and EWS endpoints as a <c>&lt;Protocol Type="WEB"&gt;</c> section.</summary>
    private static string WebProtocol(string owaUrl, string ewsUrl)
    {
        // The raw literal's first content line is blank, so the section begins on its own line
        // after the preceding </Protocol>. Indentation is measured from the closing quotes.
        return $"""

                          <Protocol>
                            <Type>WEB</Type>
                            <External>
                              <OWAUrl AuthenticationMethod="Basic, Fba">{owaUrl}</OWAUrl>
                              <Protocol>
                                <Type>EXPR</Type>
                                <ASUrl>{ewsUrl}</ASUrl>
                              </Protocol>
                            </External>
                            <Internal>
                              <OWAUrl AuthenticationMethod="Basic, Fba">{owaUrl}</OWAUrl>
                              <Protocol>
                                <Type>EXCH</Type>
                                <ASUrl>{ewsUrl}</ASUrl>
                              </Protocol>
                            </Internal>
                          </Protocol>
        """;
    }

    /// <summary>
    /// The SMTP address a store (an archive or the public-folder mailbox) is offered under: its
    /// id at the owner's domain.
    /// </summary>
    public static string StoreAddress(Principal store, Principal owner)
    {
        string domain = owner.Name.Contains('@')
            ? owner.Name[(owner.Name.IndexOf('@') + 1)..]
            : "localhost";
        return $"{store.Id:D}@{domain}";
    }

    /// <summary>Recovers the store id out of an address made by <see cref="StoreAddress"/>.</summary>
    public static bool TryParseStoreAddress(string email, out Guid id)
    {
        id = Guid.Empty;
        // A null address counts as empty. The local part must be non-empty and, once trimmed,
        // parse as a Guid. On failure id stays Guid.Empty.
        int at = (email ?? string.Empty).IndexOf('@');
        return at > 0 && Guid.TryParse(email[..at].Trim(), out id);
    }

    /// <summary>
    /// Whether a User-Agent is Outlook for Windows: it names Windows and Microsoft Outlook or
    /// Microsoft Office.
    /// </summary>
    public static bool IsOutlookForWindows(string userAgent)
    {
        return userAgent.Contains("Windows NT", StringComparison.OrdinalIgnoreCase)
               && (userAgent.Contains("Microsoft Outlook", StringComparison.OrdinalIgnoreCase)
                   || userAgent.Contains("Microsoft Office", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Whether a domain takes part in MAPI/HTTP at all, without identifying anyone: the feature is
    /// on, the domain is enabled, and the protocol is licensed when required.
    /// </summary>
    public static async Task<bool> DomainOffersExchangeAsync(HttpContext http, string email, CancellationToken ct)
    {
        IServiceProvider sp = http.RequestServices;
        MapiSettingsService? settings = sp.GetService<MapiSettingsService>();
        if (settings == null || !settings.GloballyEnabled || string.IsNullOrWhiteSpace(email))
        {
            return false;
        }
        // The domain is taken after the last '@'. An address that begins or ends with '@' is
        // rejected before any store lookup.
        int at = email.LastIndexOf('@');
        if (at <= 0 || at == email.Length - 1)
        {
            return false;
        }
        MailDomain? domain = await sp.GetRequiredService<IMailStore>()
            .GetDomainByNameAsync(email[(at + 1)..].Trim().ToLowerInvariant(), ct).ConfigureAwait(false);
        // EnabledForAllDomains overrides the per-domain list, and an unknown domain is always
        // refused.
        if (domain == null || (!settings.EnabledForAllDomains && !settings.EnabledDomains.Contains(domain.Id)))
        {
            return false;
        }
        // The license is checked only when RequireLicense is set, and here only for the
        // installation as a whole, since no caller is known yet.
        return !(settings.RequireLicense && !await sp.GetRequiredService<IExchangeProtocolLicense>()
            .IsEnabledAsync(ct).ConfigureAwait(false));
    }

    /// <summary>
    /// Answers an Autodiscover request from Outlook for Windows that asks for MAPI/HTTP settings.
    /// Returns null when the request is not one this bridge answers, so that another handler can.
    /// </summary>
    public static async Task<IResult?> TryRespondAsync(
        HttpContext http, string email, string? acceptableSchema, CancellationToken ct)
    {
        IServiceProvider sp = http.RequestServices;
        MapiSettingsService? settings = sp.GetService<MapiSettingsService>();
        if (settings == null || !settings.GloballyEnabled)
        {
            return null;
        }
        // A missing, non-numeric, zero or negative X-MapiHttpCapability means the client did not
        // ask for MAPI/HTTP. The request is then left to another handler by returning null.
        string? cap = http.Request.Headers["X-MapiHttpCapability"];
        if (!int.TryParse(cap, out int capability) || capability < 1)
        {
            return null;
        }
        // Only the 2006a Outlook response schema in OutlookSchema is produced, so a request
        // accepting any other schema gets null.
        if (acceptableSchema == null || !acceptableSchema.Contains("outlook/responseschema/2006a", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        string? userAgent = http.Request.Headers.UserAgent;
        if (!IsOutlookForWindows(userAgent ?? string.Empty))
        {
            return null;
        }

        IMailStore mailStore = sp.GetRequiredService<IMailStore>();
        OnlineArchiveService? archives = sp.GetService<OnlineArchiveService>();

        // The address is trimmed and lowercased before lookup. Only when no principal has it is it
        // tried as a store address, first as an archive, then as the public-folder store.
        Principal? target = await mailStore.GetPrincipalByAddressAsync(email.Trim().ToLowerInvariant(), ct)
            .ConfigureAwait(false);
        Principal? archive = null;
        Principal? publicStore = null;
        PublicFolderService? publicFolders = sp.GetService<PublicFolderService>();
        // An archive is asked for by the address StoreAddress gave it and is answered for its
        // owner, as long as the archive itself has not been deleted.
        if (target == null && archives != null && TryParseStoreAddress(email, out Guid archivedStore)
            && archives.OwnerIdOf(archivedStore) is { } archivedOwner)
        {
            archive = await mailStore.GetPrincipalByIdAsync(archivedStore, ct).ConfigureAwait(false);
            // A deleted archive leaves target null. The request then reaches the public-folder
            // check and ends in null, the same as an unknown address.
            target = archive is { DeletedAtUtc: null }
                ? await mailStore.GetPrincipalByIdAsync(archivedOwner, ct).ConfigureAwait(false)
                : null;
        }
        // The public-folder store has no sign-in of its own: it is answered for whoever signs in
        // from the same tenant.
        if (target == null && publicFolders != null && TryParseStoreAddress(email, out Guid publicStoreId)
            && publicFolders.Manages(publicStoreId))
        {
            TryParseStoreAddress(email, out Guid publicOwner);
            publicStore = await mailStore.GetPrincipalByIdAsync(publicOwner, ct).ConfigureAwait(false);
            // The public store is checked for a sign-in before the general one further down. With
            // no credentials, the client gets a 401 carrying the Basic and other challenges so it
            // can retry.
            Principal? signedIn = publicStore == null
                ? null
                : await sp.GetRequiredService<MapiAuth>().AuthenticateAsync(http, ct).ConfigureAwait(false);
            if (signedIn == null && publicStore != null)
            {
                http.Response.Headers.WWWAuthenticate = "Basic realm=\"evribex\", charset=\"UTF-8\"";
                ModernHttpAuth.AppendChallenges(http);
                return Results.StatusCode(StatusCodes.Status401Unauthorized);
            }
            // A caller from another tenant gets null, which is the same answer as an unknown
            // address.
            if (signedIn == null || publicStore == null || signedIn.TenantId != publicStore.TenantId)
            {
                return null;
            }
            // Making the caller the target lets the delegate check below pass and puts the
            // caller's own id in LegacyDN.
            target = signedIn;
        }

        if (target == null || !settings.IsEnabledFor(target))
        {
            return null;
        }
        IExchangeProtocolLicense license = sp.GetRequiredService<IExchangeProtocolLicense>();
        if (settings.RequireLicense && !await license.IsEnabledAsync(ct).ConfigureAwait(false))
        {
            return null;
        }
        // Sign-in comes after the enablement and license checks. A mailbox this bridge does not
        // serve is therefore passed on without a credential challenge.
        Principal? caller = await sp.GetRequiredService<MapiAuth>().AuthenticateAsync(http, ct).ConfigureAwait(false);
        if (caller == null)
        {
            http.Response.Headers.WWWAuthenticate = "Basic realm=\"evribex\", charset=\"UTF-8\"";
            ModernHttpAuth.AppendChallenges(http);
            return Results.StatusCode(StatusCodes.Status401Unauthorized);
        }
        // Someone else's mailbox is only named to a caller it has been delegated to.
        if (caller.Id != target.Id && !await HasDelegateAccessAsync(sp, caller, target).ConfigureAwait(false))
        {
            return Results.StatusCode(StatusCodes.Status403Forbidden);
        }
        // The per-caller license check needs the signed-in identity, so it runs after
        // authentication. When it fails, the request goes to another handler rather than getting a
        // 403.
        if (settings.RequireLicense && !await license.MayUseAsync(caller, ct).ConfigureAwait(false))
        {
            return null;
        }
        // An archive is only answered to the caller whose enabled archive it is.
        if (archive != null
            && (archives == null || archives.GetConfig(caller).ArchivePrincipalId != archive.Id || !archives.GetConfig(caller).Enabled))
        {
            return Results.StatusCode(StatusCodes.Status403Forbidden);
        }

        // The public store is reached through the caller's domain.
        Principal urlPrincipal = archive ?? (publicStore != null ? publicStore with { DomainId = caller.DomainId } : target);
        (string mapiUrl, string nspiUrl) = await MapiUrls.ForAsync(
            http, urlPrincipal, mailStore, ct).ConfigureAwait(false);
        string? ewsUrl = EwsEndpoints.IsEnabled(sp.GetRequiredService<IConfiguration>())
            ? "https://" + MapiUrls.PublicHost(http) + "/EWS/Exchange.asmx"
            : null;
        string owaUrl = $"https://{MapiUrls.PublicHost(http)}/mail/";
        string displayName = archive != null ? archive.DisplayName
            : publicStore != null ? publicStore.DisplayName
            : string.IsNullOrWhiteSpace(target.DisplayName) ? target.Name
            : target.DisplayName;
        string archiveMailbox = string.Empty;
        string publicFolderInfo = string.Empty;
        // Archive, delegate and public-folder entries belong only to an answer for the caller's
        // own mailbox.
        bool ownMailbox = caller.Id == target.Id && archive == null && publicStore == null;
        // Public-folder information is added only when the tenant has at least one folder and its
        // store principal can be loaded.
        if (ownMailbox && publicFolders != null && publicFolders.ListFolders(caller.TenantId).Count > 0
            && publicFolders.StoreIdOf(caller.TenantId) is { } publicFolderStoreId
            && await mailStore.GetPrincipalByIdAsync(publicFolderStoreId, ct).ConfigureAwait(false) is { } publicFolderStore)
        {
            publicFolderInfo = "\n                  <PublicFolderInformation>\n                    <SmtpAddress>"
                               + SecurityElement.Escape(StoreAddress(publicFolderStore, caller))
                               + "</SmtpAddress>\n                  </PublicFolderInformation>";
        }
        // A mailbox's online archive is offered as one more mailbox the client opens.
        if (ownMailbox && archives != null && archives.GetConfig(caller).Enabled
            && await archives.GetArchiveAsync(caller, true, ct).ConfigureAwait(false) is { } archiveBox)
        {
            archiveMailbox = $"\n                  <AlternativeMailbox>\n                    <Type>Archive</Type>\n                    <DisplayName>{SecurityElement.Escape(archiveBox.DisplayName)}</DisplayName>\n"
                             + $"                    <SmtpAddress>{SecurityElement.Escape(StoreAddress(archiveBox, caller))}</SmtpAddress>\n"
                             + $"                    <OwnerSmtpAddress>{SecurityElement.Escape(caller.Name)}</OwnerSmtpAddress>\n                  </AlternativeMailbox>";
        }
        // This value is derived from the caller's tenant alone, not from the mailbox being
        // answered.
        Guid deploymentId = MapiIds.ReplicaGuid(caller.TenantId);
        string delegates = ownMailbox
            ? await DelegateAlternativeMailboxesAsync(sp, caller, ct).ConfigureAwait(false)
            : string.Empty;
        string xml = $"""
            <?xml version="1.0" encoding="utf-8"?>
            <Autodiscover xmlns="http://schemas.microsoft.com/exchange/autodiscover/responseschema/2006">
              <Response xmlns="{OutlookSchema}">
                <User>
                  <DisplayName>{X(displayName)}</DisplayName>
                  <LegacyDN>{X(MapiIds.UserDn(target.Id))}</LegacyDN>
                  <AutoDiscoverSMTPAddress>{X(archive != null ? StoreAddress(archive, caller) : publicStore != null ? StoreAddress(publicStore, caller) : target.Name)}</AutoDiscoverSMTPAddress>
                  <DeploymentId>{deploymentId:D}</DeploymentId>
                </User>
                <Account>
                  <AccountType>email</AccountType>
                  <Action>settings</Action>
                  <MicrosoftOnline>False</MicrosoftOnline>
                  <ConsumerMailbox>False</ConsumerMailbox>
                  <Protocol Type="mapiHttp" Version="1">
                    <MailStore>
                      <InternalUrl>{X(mapiUrl)}</InternalUrl>
                      <ExternalUrl>{X(mapiUrl)}</ExternalUrl>
                    </MailStore>
                    <AddressBook>
                      <InternalUrl>{X(nspiUrl)}</InternalUrl>
                      <ExternalUrl>{X(nspiUrl)}</ExternalUrl>
                    </AddressBook>{(ewsUrl == null ? "" : $"\n                    <EwsUrl>{X(ewsUrl)}</EwsUrl>\n                    <OOFUrl>{X(ewsUrl)}</OOFUrl>")}
                  </Protocol>{(ewsUrl == null ? "" : WebProtocol(X(owaUrl), X(ewsUrl)))}{archiveMailbox}{delegates}{publicFolderInfo}
                </Account>
              </Response>
            </Autodiscover>
            """;
        return Results.Content(xml, "text/xml; charset=utf-8");
    }

    /// <summary>Whether the caller holds any delegate permission over the target mailbox.</summary>
    private static Task<bool> HasDelegateAccessAsync(IServiceProvider sp, Principal user, Principal owner)
    {
        SharingService? sharing = sp.GetService<SharingService>();
        // Access is refused across tenants and to a deleted owner. Any non-zero permission counts
        // here, while the alternative-mailbox listing requires full access.
        if (sharing == null || owner.TenantId != user.TenantId || owner.DeletedAtUtc != null)
        {
            return Task.FromResult(false);
        }
        ShareActor actor = ShareActor.From(user);
        return Task.FromResult(sharing.ListGrantsByOwner(owner.Id)
            .Any(g => SharePermissionEvaluator.MatchesActor(g, actor) && g.Permissions != 0));
    }

    /// <summary>
    /// Mailboxes shared with a caller with full access, as Autodiscover alternative-mailbox
    /// entries, so the MAPI profile dialog offers to open them.
    /// </summary>
    public static async Task<string> DelegateAlternativeMailboxesAsync(
        IServiceProvider sp, Principal user, CancellationToken ct)
    {
        SharingService? sharing = sp.GetService<SharingService>();
        if (sharing == null)
        {
            return string.Empty;
        }
        IReadOnlyList<SharedResource> shared = await sharing.ListSharedWithAsync(
            user, ShareResourceKind.Mailbox, ct).ConfigureAwait(false);
        StringBuilder sb = new StringBuilder();
        // ResourceId "*" marks a share of the whole mailbox. Only the first qualifying share per
        // owner is kept, and at most 100 entries are emitted.
        foreach (SharedResource s in shared
                     // Full access only: anything narrower leaves the opened store unable to create
                     // the rows Outlook maintains inside a mailbox.
                     .Where(s => s.ResourceId == "*"
                                 && (s.Permissions & FullAccess) == FullAccess)
                     .DistinctBy(s => s.OwnerPrincipalId)
                     .Take(100))
        {
            // The leading blank line puts each entry on its own line. Entries are appended
            // directly after one another.
            sb.Append($"""

                              <AlternativeMailbox>
                                <Type>Delegate</Type>
                                <DisplayName>{EscapeXml(s.OwnerDisplayName)}</DisplayName>
                                <SmtpAddress>{EscapeXml(s.OwnerAddress)}</SmtpAddress>
                                <OwnerSmtpAddress>{EscapeXml(s.OwnerAddress)}</OwnerSmtpAddress>
                              </AlternativeMailbox>
            """);
        }
        return sb.ToString();
    }

    /// <summary>XML-escapes a string that goes into an element value.</summary>
    internal static string X(string s) => SecurityElement.Escape(s) ?? string.Empty;

    /// <summary>XML-escapes a string that goes into an alternative-mailbox entry.</summary>
    internal static string EscapeXml(string s) => SecurityElement.Escape(s) ?? string.Empty;
}
