/*
 * Maps share grants to and from config-as-code resources whose name carries the owner, the
 * resource kind, an optional resource and the grantee. Export walks every tenant's grants and
 * turns each into a name through NameOfAsync. Its spec holds the sorted permission names and the
 * sent-copy flag. Validation and apply both read the name back with Parse and turn the grantee
 * into a reference through GranteeRef, and apply then upserts the grant through SharingService.
 * Delete finds its grant by rebuilding each existing grant's name, so NameOfAsync and Parse must
 * agree on the format.
 */
using System.Text.Json.Nodes;
using Evribex.Core.Domain;

namespace Evribex.Server.Services.ConfigAsCode;

// A share: '<owner>/<kind>[:<resource>] → <grantee>', for example
//   owner@domain.example/calendar:work → user@domain.example
//   application@domain.example/mailbox → @domain.example
//   owner@domain.example/files:* → tenant:slug
// Resource kinds: mailbox, calendar, addressbook, files.
internal sealed class ShareHandler : IConfigKindHandler {
  /// <summary>
  /// Owner and Grantee are lowercased, and Resource is "*" when the name gives no resource or an
  /// empty one after the colon.
  /// </summary>
  private sealed record ParsedName(string Owner, ShareResourceKind Kind, string Resource, string Grantee);

  /// <summary>
  /// Read both ways: NameOfAsync indexes it by kind, and Parse searches its values
  /// case-insensitively, so a kind missing here would make export throw on lookup.
  /// </summary>
  private static readonly Dictionary<ShareResourceKind, string> KindNames = new() {
    [ShareResourceKind.Mailbox] = "mailbox",
    [ShareResourceKind.Calendar] = "calendar",
    [ShareResourceKind.AddressBook] = "addressbook",
    [ShareResourceKind.Files] = "files"
  };

  public string Kind => "Share";
  public string Area => "sharing";
  public int Order => 50;
  public bool Singleton => false;
  public bool Deletable => true;

  public IReadOnlyCollection<string> SecretFields => [];

  public string Description =>
    "Share or delegation; metadata.name 'owner@domain/mailbox|calendar|addressbook|files[:resource] -> grantee' " +
    "(grantee: address, @domain or tenant:slug).";

  public async Task<IReadOnlyList<ConfigResource>> ExportAsync(ConfigContext ctx) {
    SharingService? sharing = ctx.Find<SharingService>();
    // Without a registered SharingService, export yields no shares.
    if (sharing is null) {
      return [];
    }

    List<ConfigResource> resources = [];
    foreach (Tenant tenant in await ctx.TenantsAsync()) {
      foreach (ShareGrant grant in sharing.ListGrantsForTenant(tenant.Id)) {
        string? name = await NameOfAsync(ctx, grant);
        if (name is null) {
          continue;
        }

        resources.Add(new ConfigResource {
          Kind = Kind, Name = name,
          Spec = new JsonObject {
            ["permissions"] = Spec.SortedArray(SharePermissionEvaluator.ToNames(grant.Permissions)),
            ["saveSentCopyToOwner"] = grant.SaveSentCopyToOwner
          }
        });
      }
    }

    return resources;
  }

  /// <summary>
  /// Returns null to drop a grant from export whose owner, principal grantee or grantee domain can
  /// no longer be found, or whose owner or principal grantee is deleted; a tenant grantee is
  /// written without that check.
  /// </summary>
  private static async Task<string?> NameOfAsync(ConfigContext ctx, ShareGrant g) {
    Principal? owner = await ctx.Store.GetPrincipalByIdAsync(g.OwnerPrincipalId, ctx.Ct);
    if (owner is null || owner.DeletedAtUtc is not null) {
      return null;
    }

    string grantee;
    switch (g.GranteeKind) {
      case ShareGranteeKind.Principal: {
        Principal? p = await ctx.Store.GetPrincipalByIdAsync(g.GranteeId, ctx.Ct);
        if (p is null || p.DeletedAtUtc is not null) {
          return null;
        }

        grantee = p.Name.ToLowerInvariant();
        break;
      }
      case ShareGranteeKind.Domain: {
        string? dom = await ctx.DomainNameAsync(g.GranteeId);
        if (dom is null) {
          return null;
        }

        grantee = "@" + dom;
        break;
      }
      default:
        grantee = "tenant:" + await ctx.TenantSlugAsync(g.GranteeId);
        break;
    }

    // An empty or "*" resource is left out, so a files:* grant exports as "owner@x/files -> ..."
    // and Parse turns the missing resource back into "*"; ResourceId "work" on a calendar gives
    // "owner@x/calendar:work -> user@x".
    string resource = string.IsNullOrEmpty(g.ResourceId) || g.ResourceId == "*" ? string.Empty : ":" + g.ResourceId;
    return $"{owner.Name.ToLowerInvariant()}/{KindNames[g.Kind]}{resource} -> {grantee}";
  }

  private static ParsedName? Parse(string name) {
    // Only the ASCII "->" is recognised; arrow <= 0 rejects a name with no arrow or one that
    // starts with it.
    int arrow = name.IndexOf("->", StringComparison.Ordinal);
    if (arrow <= 0) {
      return null;
    }

    string left = name[..arrow].Trim();
    string grantee = name[(arrow + 2)..].Trim().ToLowerInvariant();
    int slash = left.IndexOf('/');
    if (slash <= 0 || grantee.Length == 0) {
      return null;
    }

    string owner = left[..slash].Trim().ToLowerInvariant();
    string kindPart = left[(slash + 1)..].Trim();
    string resource = "*";
    int colon = kindPart.IndexOf(':');
    // Example: "calendar:work" gives kind "calendar" and resource "work", while "calendar:" leaves
    // an empty resource that becomes "*" below; a leading colon keeps the whole text as the kind,
    // which then fails the lookup.
    if (colon > 0) {
      resource = kindPart[(colon + 1)..].Trim();
      kindPart = kindPart[..colon];
    }

    KeyValuePair<ShareResourceKind, string> kv = KindNames.FirstOrDefault(kv => kv.Value.Equals(kindPart.Trim(), StringComparison.OrdinalIgnoreCase));
    // FirstOrDefault returns a default pair with a null Value when no kind name matches.
    if (kv.Value is null) {
      return null;
    }

    return new ParsedName(owner, kv.Key, resource.Length == 0 ? "*" : resource, grantee);
  }

  public void Normalize(string name, JsonObject spec) => Spec.NormalizeList(spec, "permissions");

  public async Task ValidateAsync(ConfigContext ctx, ConfigChange change, JsonObject m, List<ConfigIssue> issues) {
    if (change.Action == ConfigAction.Delete) {
      return;
    }

    ParsedName? parsed = Parse(change.Name);
    if (parsed is null) {
      issues.Add(ConfigIssue.Error(
        "metadata.name must look like 'owner@domain/mailbox -> grantee@domain' (kinds: mailbox, calendar, addressbook, files).",
        Kind, change.Name));
      return;
    }

    // Permission names are matched case-sensitively against this list.
    string[] known = ["freeBusy", "read", "write", "delete", "sendOnBehalf", "sendAs", "manage"];
    foreach (string bad in Spec.Strings(m, "permissions").Where(x => !known.Contains(x))) {
      issues.Add(ConfigIssue.Error($"Unknown permission '{bad}' (known: {string.Join(", ", known)}).", Kind, change.Name, "permissions"));
    }

    if (Spec.Strings(m, "permissions").Count == 0) {
      issues.Add(ConfigIssue.Error("At least one permission is required (remove the document to revoke the share).", Kind, change.Name, "permissions"));
    }

    // The owner may also be an Account created earlier in the same plan, so a planned key counts
    // as existing.
    if (await ctx.Store.GetPrincipalByAddressAsync(parsed.Owner, ctx.Ct) is null &&
        !ctx.Planned.Contains(ConfigFormat.KeyOf("Account", parsed.Owner))) {
      issues.Add(ConfigIssue.Error($"Owner '{parsed.Owner}' does not exist and is not in the file.", Kind, change.Name));
    }

    // Grantee: "@domain" is a domain share, "tenant:slug" an organization share,
    // anything else an email address — resolved like a visibility grantee.
    string granteeRef = GranteeRef(parsed.Grantee);
    string? unresolved = (await ConfigRefs.FromTextAsync(ctx, granteeRef, allowGroup: false)).Problem;
    if (unresolved is not null && !ConfigRefs.IsPlanned(ctx, granteeRef)) {
      issues.Add(ConfigIssue.Error($"Grantee: {unresolved}", Kind, change.Name));
    }
  }

  private static string GranteeRef(string grantee) =>
    grantee.StartsWith('@') ? $"domain:{grantee[1..]}"
      : grantee.StartsWith("tenant:", StringComparison.Ordinal) ? grantee
      : $"account:{grantee}";

  public async Task ApplyAsync(ConfigContext ctx, ConfigChange change, JsonObject m) {
    // Unlike validation, apply needs the owner to be in the store already; a planned account is
    // not enough here.
    ParsedName parsed = Parse(change.Name) ?? throw new InvalidOperationException("Invalid share name.");
    Principal owner = await ctx.Store.GetPrincipalByAddressAsync(parsed.Owner, ctx.Ct) ?? throw new InvalidOperationException($"Owner '{parsed.Owner}' not found.");
    (GalVisibilityRef? grantee, string? unresolved) = await ConfigRefs.FromTextAsync(ctx, GranteeRef(parsed.Grantee), allowGroup: false);
    if (grantee is null) {
      throw new InvalidOperationException(unresolved!);
    }

    // Any reference type other than domain or tenant is stored as a principal grantee.
    ShareGranteeKind kind = grantee.Type switch {
      "domain" => ShareGranteeKind.Domain,
      "tenant" => ShareGranteeKind.Tenant,
      _ => ShareGranteeKind.Principal
    };

    // saveSentCopyToOwner defaults to true when the spec omits it.
    ShareGrantResult result = await ctx.Get<SharingService>().UpsertGrantAsync(new ShareGrantRequest(
      owner.Id, parsed.Kind, parsed.Resource, kind, grantee.Id,
      SharePermissionEvaluator.FromNames(Spec.Strings(m, "permissions")),
      Spec.Bool(m, "saveSentCopyToOwner") ?? true), null, ctx.Ct);

    if (!result.Succeeded) {
      throw new InvalidOperationException(result.ErrorMessage ?? result.ErrorCode ?? "Share could not be saved.");
    }
  }

  public async Task DeleteAsync(ConfigContext ctx, ConfigChange change) {
    SharingService sharing = ctx.Get<SharingService>();
    foreach (Tenant tenant in await ctx.TenantsAsync()) {
      foreach (ShareGrant grant in sharing.ListGrantsForTenant(tenant.Id)) {
        string? name = await NameOfAsync(ctx, grant);
        // Names are compared case-insensitively, only the first match is removed, and a name that
        // matches no grant leaves everything unchanged.
        if (string.Equals(name, change.Name, StringComparison.OrdinalIgnoreCase)) {
          await sharing.RemoveGrantAsync(grant.Id, cancellationToken: ctx.Ct);

          return;
        }
      }
    }
  }

  /// <summary>
  /// Declares the spec fields and their JSON types: permissions is an array and saveSentCopyToOwner
  /// a boolean.
  /// </summary>
  public IReadOnlyDictionary<string, string> Fields { get; } = new Dictionary<string, string> {
    ["permissions"] = "array", ["saveSentCopyToOwner"] = "boolean"
  };
}
