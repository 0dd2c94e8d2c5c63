/*
 * Merges file-configured ACME options with overrides that admins edit at runtime and that are
 * shared across the cluster. The overrides are kept by a cluster JSON state store and persisted
 * under the storage data directory. Current copies the file options and layers each non-null
 * override on top. UpdateAsync validates the desired settings, stores only the fields that differ
 * from the file, and publishes a Tls event. The background loop first loads the overrides from the
 * cluster, then listens for changes until shutdown.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Evribex.Core.Abstractions;
using Evribex.Core.Events;
using Evribex.Security.Tls;
using Evribex.Storage;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Evribex.Server.Services;

/// <summary>ACME overrides set from the admin UI, shared across the cluster.</summary>
public sealed class AcmeRuntimeOverrides
{
    /// <summary>
    /// A null value on any of these properties means the file value applies.
    /// </summary>
    public bool? Enabled { get; set; }
    public string? DirectoryUrl { get; set; }
    public string? ContactEmail { get; set; }
    public AcmeChallengeKind? PreferredChallenge { get; set; }
    public int? RenewBeforeExpiryDays { get; set; }
    public bool? ReusePrivateKeyForDane { get; set; }
    public DateTimeOffset? UpdatedAtUtc { get; set; }
    public string? UpdatedBy { get; set; }
}

/// <summary>Admin-editable ACME settings with cluster synchronization.</summary>
public sealed partial class AcmeRuntimeSettingsService : BackgroundService, IAcmeSettingsSource
{
    public const int MinRenewDays = 1, MaxRenewDays = 89;
    /// <summary>
    /// The string enum converter writes enums such as PreferredChallenge as names rather than
    /// numbers.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };
    private readonly IOptions<AcmeOptions> _file;
    private readonly IMailEventBus _bus;
    private readonly ClusterJsonStateStore<AcmeRuntimeOverrides> _state;

    public AcmeRuntimeSettingsService(IOptions<AcmeOptions> file, IClusterCoordinator cluster, IMailEventBus bus, IOptions<StorageOptions> storage, ILogger<AcmeRuntimeSettingsService> logger)
    {
        _file = file;
        _bus = bus;
        _state = new ClusterJsonStateStore<AcmeRuntimeOverrides>(Path.Combine(storage.Value.DataDirectory, "acme-settings.json"), "acme:settings:v1", "acme-settings", cluster, logger, Json);
    }

    public AcmeOptions Current
    {
        get
        {
            AcmeOptions c = _file.Value.Clone();
            AcmeRuntimeOverrides o = _state.Current;
            if (o.Enabled is { } enabled) c.Enabled = enabled;
            // A blank or whitespace DirectoryUrl is ignored. An empty ContactEmail still
            // overrides, because only null is skipped.
            if (!string.IsNullOrWhiteSpace(o.DirectoryUrl)) c.DirectoryUrl = o.DirectoryUrl;
            if (o.ContactEmail is not null) c.ContactEmail = o.ContactEmail;
            if (o.PreferredChallenge is { } ch) c.PreferredChallenge = ch;
            if (o.RenewBeforeExpiryDays is { } renew) c.RenewBeforeExpiryDays = renew;
            if (o.ReusePrivateKeyForDane is { } reuse) c.ReusePrivateKeyForDane = reuse;
            return c;
        }
    }

    public AcmeRuntimeOverrides Overrides => _state.Current;

    public async Task UpdateAsync(AcmeOptions desired, string by, CancellationToken ct)
    {
        // Validate returns an error message or null, and any message aborts the update before
        // anything is stored.
        if (Validate(desired) is { } error) throw new ArgumentException(error);
        AcmeOptions file = _file.Value;
        // The lambda ignores the previous state, so the whole override record is replaced. A field
        // equal to its file value becomes null, so a later file change takes effect. For example,
        // a desired renew value of 30 with a file value of 30 stores null, while 14 stores 14.
        await _state.UpdateAsync(_ => new AcmeRuntimeOverrides
        {
            Enabled = desired.Enabled == file.Enabled ? null : desired.Enabled,
            DirectoryUrl = desired.DirectoryUrl == file.DirectoryUrl ? null : desired.DirectoryUrl.Trim(),
            ContactEmail = desired.ContactEmail == file.ContactEmail ? null : desired.ContactEmail.Trim(),
            PreferredChallenge = desired.PreferredChallenge == file.PreferredChallenge ? null : desired.PreferredChallenge,
            RenewBeforeExpiryDays = desired.RenewBeforeExpiryDays == file.RenewBeforeExpiryDays ? null : desired.RenewBeforeExpiryDays,
            ReusePrivateKeyForDane = desired.ReusePrivateKeyForDane == file.ReusePrivateKeyForDane ? null : desired.ReusePrivateKeyForDane,
            UpdatedAtUtc = DateTimeOffset.UtcNow, UpdatedBy = by
        }, ct).ConfigureAwait(false);
        // Current is read after the store update, so the event reports the effective merged
        // settings.
        AcmeOptions c = Current; _bus.Publish(new MailServerEvent(DateTimeOffset.UtcNow, "Tls", $"ACME settings changed by {by}: {(c.Enabled ? "enabled" : "disabled")}, {c.DirectoryUrl}, challenge {c.PreferredChallenge}, renew {c.RenewBeforeExpiryDays} days before expiry"));
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Initialization completes before listening starts. Cancellation caused by stoppingToken
        // ends the loop quietly.
        try { await _state.InitializeFromClusterAsync(stoppingToken).ConfigureAwait(false); await _state.ListenAsync(_bus, stoppingToken).ConfigureAwait(false); }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
    }
}
