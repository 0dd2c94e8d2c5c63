using System.Security.Cryptography;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Storage;

namespace Evribex.Server.Services.ConfigAsCode;

/// <summary>
/// The mutable state threaded through the applier.  The name cache records the name of every
/// object by id, and the tenant/domain lookup tables are loaded lazily.
/// </summary>
public sealed class ConfigContext
{
    /// <summary>
    /// Fetched at most once per context until Invalidate clears them.
    /// </summary>
    private IReadOnlyList<Tenant>? _tenants;
    private IReadOnlyList<MailDomain>? _domains;

    public required IServiceProvider Services { get; init; }
    public required IMailStore Store { get; init; }
    public required Principal Caller { get; init; }
    public bool Force { get; init; }
    public CancellationToken Ct { get; set; }
    public Guid? CallerKeyId { get; init; }
    public Guid? TenantScope { get; init; }

    /// <summary>Log of the configuration run.</summary>
    public Microsoft.Extensions.Logging.ILogger Logger =>
        Services.GetService<Microsoft.Extensions.Logging.ILoggerFactory>()?.CreateLogger("Evribex.ConfigAsCode")
        ?? Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;

    /// <summary>kind/id =&gt; name</summary>
    public Dictionary<string, string> Names { get; set; }
        = new(StringComparer.Ordinal);

    /// <summary>Keys of the objects the documents name.</summary>
    public HashSet<string> Planned { get; } = new(StringComparer.Ordinal);

    /// <summary>Work deferred until after the main pass.</summary>
    public List<Func<Task>> After { get; } = [];

    /// <summary>
    /// Keys are kind + "/" + id in "D" form. An id with no recorded name reads back as its own "D"
    /// string.
    /// </summary>
    public string NameOf(string kind, Guid id) =>
        Names.TryGetValue(kind + '/' + id.ToString("D"), out var n) ? n : id.ToString("D");

    /// <summary>A written name resolves first as a literal identifier, then through the name cache.</summary>
    public Guid? IdOf(string kind, string name)
    {
        // Anything that parses as a Guid is taken as that id, even when another object carries
        // that text as its name.
        if (Guid.TryParse(name, out var id))
        {
            return id;
        }
        var prefix = kind + '/';
        // Names match case-insensitively. If several ids of one kind share a name, whichever the
        // dictionary yields first wins.
        foreach (var (key, value) in Names)
        {
            if (key.StartsWith(prefix, StringComparison.Ordinal) && value.Equals(name, StringComparison.OrdinalIgnoreCase)
                && Guid.TryParse(key[prefix.Length..], out var found))
            {
                return found;
            }
        }
        return null;
    }

    /// <summary>The id a document object should be created with; stable within the run so an
    /// object planned early is the same one created late.</summary>
    public Guid NewId(string kind, string name)
    {
        if (IdOf(kind, name) is { } existing)
        {
            return existing;
        }
        // The fresh id is recorded under this name, so a later IdOf or NewId for the same kind and
        // name returns it.
        var id = Guid.CreateVersion7();
        Names[kind + '/' + id.ToString("D")] = name;
        return id;
    }

    /// <summary>
    /// After a delete the name must stop resolving, or NewId would hand back the removed id.
    /// </summary>
    public void ForgetName(string kind, Guid id) => Names.Remove(kind + '/' + id.ToString("D"));

    public async Task<IReadOnlyList<Tenant>> TenantsAsync() =>
        _tenants ??= await Store.ListTenantsAsync(Ct);

    public async Task<IReadOnlyList<MailDomain>> DomainsAsync() =>
        _domains ??= await Store.ListDomainsAsync(null, Ct);

    /// <summary>
    /// Drops the cached tenant and domain tables so they are re-read after a write.
    /// </summary>
    public void Invalidate()
    {
        _tenants = null;
        _domains = null;
    }

    /// <summary>
    /// An id not among the loaded tenants falls back to "default".
    /// </summary>
    public async Task<string> TenantSlugAsync(Guid tenantId) =>
        (await TenantsAsync()).FirstOrDefault(t => t.Id == tenantId)?.Slug ?? "default";

    /// <summary>An empty slug resolves to the oldest tenant.</summary>
    public async Task<Tenant?> TenantBySlugAsync(string? slug)
    {
        var tenants = await TenantsAsync();
        // Blank or whitespace means the oldest tenant by CreatedAtUtc. With no tenants the result
        // is null.
        if (string.IsNullOrWhiteSpace(slug))
        {
            return tenants.OrderBy(t => t.CreatedAtUtc).FirstOrDefault();
        }
        // The slug is trimmed and compared case-insensitively.
        return tenants.FirstOrDefault(t => t.Slug.Equals(slug.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    public async Task<MailDomain?> DomainByNameAsync(string? name)
    {
        // A blank name returns null without loading the domain list.
        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }
        var domains = await DomainsAsync();
        return domains.FirstOrDefault(d => d.Name.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    public async Task<string?> DomainNameAsync(Guid? id)
    {
        if (id is null)
        {
            return null;
        }
        var domains = await DomainsAsync();
        return domains.FirstOrDefault(d => d.Id == id.Value)?.Name;
    }

    /// <summary>
    /// Get throws for an unregistered service; Find returns null instead.
    /// </summary>
    public T Get<T>() =>
        (T)(Services.GetService(typeof(T)) ?? throw new InvalidOperationException($"Service {typeof(T).Name} is not registered."));

    public T? Find<T>() where T : class => Services.GetService(typeof(T)) as T;
}

/// <summary>
/// One object family in the document: how to show its stored objects and how to create,
/// update or delete them.
/// </summary>
public interface IConfigKindHandler
{
    /// <summary>Singular, the document's `kind`.</summary>
    string Kind { get; }

    /// <summary>Grouping for the manifest.</summary>
    string Area { get; }

    /// <summary>Ordering for export and apply.</summary>
    int Order { get; }

    /// <summary>One object per server, changed in place rather than created.</summary>
    bool Singleton { get; }

    /// <summary>Whether a stored object of this kind may be deleted through a document.</summary>
    bool Deletable { get; }

    /// <summary>
    /// Spec field names whose value is a stored secret.
    /// </summary>
    IReadOnlyCollection<string> SecretFields { get; }

    /// <summary>One-line meaning, for the manifest.</summary>
    string Description { get; }

    /// <summary>Every writable spec field with a one-line meaning, shown in the manifest.</summary>
    IReadOnlyDictionary<string, string> Fields { get; }

    /// <summary>The current objects as documents.</summary>
    Task<IReadOnlyList<ConfigResource>> ExportAsync(ConfigContext ctx);

    /// <summary>
    /// Semantic checks that need the store, added to the issue list.
    /// </summary>
    Task ValidateAsync(ConfigContext ctx, ConfigChange change, System.Text.Json.Nodes.JsonObject merged, List<ConfigIssue> issues);

    /// <summary>
    /// Normalize a spec into its canonical form.
    /// </summary>
    void Normalize(string name, System.Text.Json.Nodes.JsonObject spec) { }

    /// <summary>
    /// Compare a declared secret against the stored value: true/false,
    /// or null when the kind holds no such secret.
    /// </summary>
    Task<bool?> SecretMatchesAsync(ConfigContext ctx, string name, string path, string value) =>
        Task.FromResult<bool?>(null);

    /// <summary>
    /// Delete the named stored object.  Kinds that cannot be removed through a document keep
    /// the default, which throws, and <see cref="Deletable"/> says so up front.
    /// </summary>
    Task DeleteAsync(ConfigContext ctx, ConfigChange change) =>
        throw new InvalidOperationException($"{Kind} objects cannot be deleted through a configuration file.");

    /// <summary>Create, update or delete the one named object.</summary>
    Task ApplyAsync(ConfigContext ctx, ConfigChange change, System.Text.Json.Nodes.JsonObject merged);
}
