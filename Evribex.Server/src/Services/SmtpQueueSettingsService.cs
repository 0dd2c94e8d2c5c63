/*
 * Keeps the server's SMTP and outbound queue settings in step across the live SmtpOptions
 * instance, a JSON file in the data directory, an optional appsettings.Production.json mirror and,
 * when clustering is active, a shared key-value entry. At construction the file is read, and its
 * clamped values overwrite the options in memory. UpdateAsync applies a partial request under a
 * single-entry lock, resets the delivery worker's per-domain limits, may start a sweep, then
 * persists and publishes an event. PersistAsync writes the file and, in a cluster, the shared
 * entry plus an invalidation, which other nodes read back through SyncFromClusterAsync. Relay
 * passwords gain an "enc:" prefix and are encrypted on the way out, are decrypted on the way in,
 * and never appear in snapshots.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Encodings.Web;
using System.Linq;
using System.Text;
using Microsoft.Extensions.Options;
using Evribex.Core.Abstractions;
using Evribex.Core.Events;
using Evribex.Protocols.Smtp;
using Evribex.Storage;

namespace Evribex.Server.Services;

/// <summary>
/// Loads overrides (optionally from disk via constructor), applies validated updates to live <see cref="SmtpOptions"/>, pings sweeps, PostgreSQL KV for cluster.
/// </summary>
public sealed class SmtpQueueSettingsService
{
    /// <summary>
    /// Key of the shared cluster value. PersistAsync writes the whole settings JSON under it and
    /// SyncFromClusterAsync reads it back, so both sides depend on this one string.
    /// </summary>
    public const string ClusterSmtpQueueKvKey = "smtp_queue_settings";

    /// <summary>
    /// Held as the instance returned by IOptions.Value and changed in place by every apply and
    /// update, so anything reading that same instance sees new values without a restart.
    /// </summary>
    private readonly SmtpOptions _smtpOpts;
    /// <summary>
    /// Kept as IOptions rather than its Value; the data directory is read from it each time a path
    /// is needed.
    /// </summary>
    private readonly IOptions<StorageOptions> _storageOpts;
    /// <summary>
    /// Delivery worker that is told about each change: its per-domain concurrency limits are reset
    /// and, unless the queue is paused, an immediate sweep is requested.
    /// </summary>
    private readonly OutboundMxDeliveryService _mxWorker;
    private readonly IClusterCoordinator _cluster;
    private readonly IMailEventBus _eventBus;
    private readonly IHostEnvironment _hostEnv;
    private readonly ILogger<SmtpQueueSettingsService> _logger;
    /// <summary>
    /// Optional. Without it, passwords are written in plaintext, and any stored "enc:" value reads
    /// back as null.
    /// </summary>
    private readonly ServerSecretKeyring? _keyring;
    /// <summary>
    /// Single-entry lock that serializes UpdateAsync, so two saves cannot interleave their field
    /// writes or file writes. The constructor's migration write and SyncFromClusterAsync do not
    /// take it.
    /// </summary>
    private readonly SemaphoreSlim _saveLock = new(1, 1);

    /// <summary>Distinct <see cref="ServerSecretKeyring"/> purpose so a relay password cannot be confused with any other stored secret.</summary>
    private const string SecretPurpose = "smtp-relay-password";

    /// <summary>Marker prefix for an encrypted value at rest; anything without it is a legacy plaintext value still to be migrated.</summary>
    private const string SecretPrefix = "enc:";

    public SmtpQueueSettingsService(
        IOptions<SmtpOptions> smtpOptions,
        IOptions<StorageOptions> storageOptions,
        OutboundMxDeliveryService mxWorker,
        IClusterCoordinator cluster,
        IMailEventBus eventBus,
        IHostEnvironment hostEnvironment,
        ILogger<SmtpQueueSettingsService> logger,
        ServerSecretKeyring? keyring = null)
    {
        _smtpOpts = smtpOptions.Value;
        _storageOpts = storageOptions;
        _mxWorker = mxWorker;
        _cluster = cluster;
        _eventBus = eventBus;
        _hostEnv = hostEnvironment;
        _logger = logger;
        _keyring = keyring;

        // Runs synchronously, so by the time the service is resolved the persisted file has
        // already overridden the appsettings-bound values. A failed load only logs and leaves
        // those values in place.
        LoadPersistedFromDiskIfPresent();
    }

    /// <summary>Encrypts a relay password for storage (null/empty is left untouched). A no-op when no keyring is available.</summary>
    private async Task<string?> ProtectAsync(string? plain, CancellationToken ct)
    {
        // Null and empty pass through unchanged, so "no password" stays distinct from a set one.
        // Without a keyring the plaintext is returned and stored as is.
        if (string.IsNullOrEmpty(plain) || _keyring is null)
            return plain;
        // Example: with a keyring, "secret" becomes "enc:" followed by the keyring's output for
        // the relay-password purpose. Unprotect strips exactly this prefix before decrypting.
        return SecretPrefix + await _keyring.ProtectAsync(SecretPurpose, plain, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Reverses <see cref="ProtectAsync"/>. A stored value without the <c>enc:</c> marker is legacy plaintext,
    /// and is returned unchanged so already-persisted deployments keep relaying.
    /// </summary>
    private string? Unprotect(string? stored)
    {
        // Anything not starting with "enc:" (ordinal, case-sensitive) is returned untouched,
        // including null and empty.
        if (string.IsNullOrEmpty(stored) || !stored.StartsWith(SecretPrefix, StringComparison.Ordinal))
            return stored;
        // An encrypted value with no keyring to open it yields null, so that relay has no password
        // in memory rather than holding the ciphertext.
        if (_keyring is null)
            return null;

        // Blocks on the async keyring call because this method runs inside synchronous apply
        // paths, including the constructor. Example: "enc:ABC" hands "ABC" to the keyring.
        var plain = _keyring.UnprotectAsync(SecretPurpose, stored[SecretPrefix.Length..]).GetAwaiter().GetResult();
        // A null result is passed back as is, leaving the password unset in memory until an
        // operator enters it again.
        if (plain is null)
            _logger.LogWarning("A stored SMTP relay password could not be decrypted (server secret changed?). Please enter it again.");
        return plain;
    }

    /// <summary>
    /// The settings file sits directly in the configured data directory; PersistAsync creates that
    /// directory before writing.
    /// </summary>
    private string GetSettingsFilePath()
        => Path.Combine(_storageOpts.Value.DataDirectory, "smtp-queue-settings.json");

    private void LoadPersistedFromDiskIfPresent()
    {
        try
        {
            var path = GetSettingsFilePath();
            if (!File.Exists(path))
                return;

            var json = File.ReadAllText(path, Encoding.UTF8);
            // Property names match case-insensitively. A field missing from the file takes the
            // record's default parameter value, or zero, false or null when it has none, and
            // ApplyPersistedInMemory then clamps it.
            var file = JsonSerializer.Deserialize<PersistedSmtpQueueSettingsFile>(json, JsonOpts);
            if (file is not null)
            {
                // Overwrites the options from the file and decrypts passwords into them. The file
                // object itself still holds the stored forms, which the check below inspects.
                ApplyPersistedInMemory(file);

                // Re-persist once if a legacy plaintext relay password (or one for a custom route) was on disk, so it is
                // encrypted at rest from now on. Legacy values (no "enc:" marker) are still usable in memory; this just stops
                // them from lingering in the file.
                var hadPlaintextPasswords =
                    (!string.IsNullOrEmpty(file.OutboundSmartHostPassword)
                     && !file.OutboundSmartHostPassword!.StartsWith(SecretPrefix, StringComparison.Ordinal))
                    || (file.OutboundCustomRoutes ?? []).Any(r => !string.IsNullOrEmpty(r.Password)
                                                                   && !r.Password!.StartsWith(SecretPrefix, StringComparison.Ordinal));
                // The rewrite only happens with a keyring, since without one PersistAsync would
                // store the same plaintext again. The rewrite also refreshes the appsettings
                // mirror and, in a cluster, the shared value.
                if (hadPlaintextPasswords && _keyring is not null)
                {
                    PersistAsync(CancellationToken.None).GetAwaiter().GetResult();
                    _logger.LogInformation("Encrypted SMTP relay passwords in smtp-queue-settings.json.");
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure here is swallowed so startup continues: an unreadable file, bad JSON or
            // an error in the migration write. Values applied before the failure stay applied.
            _logger.LogWarning(ex, "Could not load persisted smtp-queue-settings.json; continuing with appsettings defaults.");
        }
    }

    /// <summary>Pull effective queue/SMTP tuning from PostgreSQL (cluster coordination); safe no-op when cluster disabled or KV absent.</summary>
    public async Task SyncFromClusterAsync(CancellationToken ct = default)
    {
        // Single-node setups return at once; for them the local file is the only store.
        if (!_cluster.IsClusterActive)
            return;

        try
        {
      // A missing or blank value means nothing has been shared yet, so the local values are kept.
      var json = await _cluster.GetSharedValueAsync(ClusterSmtpQueueKvKey, ct).ConfigureAwait(false);
          if (string.IsNullOrWhiteSpace(json))
              return;

          var file = JsonSerializer.Deserialize<PersistedSmtpQueueSettingsFile>(json, JsonOpts);
          if (file is null)
              return;

          // Applies the same clamping and decryption as the startup load, but does not write the
          // local file. This node's disk copy can therefore lag the cluster value until its own
          // next save.
          ApplyPersistedInMemory(file);
          // Reset and sweep mirror what UpdateAsync does after a local change, so the worker picks
          // up new limits and routes at once.
          _mxWorker.ResetDomainConcurrencyLimits();
          if (!_smtpOpts.OutboundQueuePaused)
              _mxWorker.TriggerImmediateSweep();
      }
      catch (Exception ex) when (ex is not OperationCanceledException)
      {
          // Errors other than cancellation are logged at debug level and swallowed; cancellation
          // still propagates to the caller.
          _logger.LogDebug(ex, "Cluster SMTP queue settings sync skipped.");
      }
  }

    /// <summary>
    /// Copies every persisted field into the live options, so a hand-edited or shared value cannot
    /// push numbers outside their ranges. The ranges match UpdateAsync, except the smart-host port,
    /// which falls back to 25 here instead of being rejected. Example: OutboundWorkerConcurrency 0
    /// becomes 1, and 40 becomes 16.
    /// </summary>
    private void ApplyPersistedInMemory(PersistedSmtpQueueSettingsFile p)
    {
        _smtpOpts.OutboundQueuePaused = p.OutboundQueuePaused;
        _smtpOpts.OutboundWorkerConcurrency = Math.Clamp(p.OutboundWorkerConcurrency, 1, 16);
        _smtpOpts.MaxDeliveryAttempts = Math.Clamp(p.MaxDeliveryAttempts, 1, 50);
        // An empty or missing schedule leaves the current one in place instead of clearing it.
        // Each step is clamped to 1 through 10080 minutes.
        if (p.RetryScheduleMinutes is { Length: > 0 })
            _smtpOpts.RetryScheduleMinutes = p.RetryScheduleMinutes.Select(static m => Math.Clamp(m, 1, 10080)).ToArray();
        _smtpOpts.MaxConcurrentConnectionsPerMxDomain = Math.Clamp(p.MaxConcurrentConnectionsPerMxDomain, 1, 32);
        // Null keeps the current list and an empty array clears it. Unlike UpdateAsync, entries
        // are not trimmed, lower-cased or de-duplicated here.
        if (p.StrictThrottleDomains is not null)
            _smtpOpts.StrictThrottleDomains = p.StrictThrottleDomains;
        _smtpOpts.StrictThrottleMaxConcurrency = Math.Clamp(p.StrictThrottleMaxConcurrency, 1, 16);
        _smtpOpts.OutboundConnectTimeoutSeconds = Math.Clamp(p.OutboundConnectTimeoutSeconds, 5, 300);
        // Blank or whitespace-only strings become null; other strings are trimmed.
        _smtpOpts.OutboundBindAddress = string.IsNullOrWhiteSpace(p.OutboundBindAddress) ? null : p.OutboundBindAddress.Trim();
        _smtpOpts.OutboundSmartHost = string.IsNullOrWhiteSpace(p.OutboundSmartHost) ? null : p.OutboundSmartHost.Trim();
        // An out-of-range port falls back to 25, including the 0 that a file lacking the field
        // deserializes to.
        _smtpOpts.OutboundSmartPort = p.OutboundSmartPort is >= 1 and <= 65535 ? p.OutboundSmartPort : 25;
        _smtpOpts.OutboundSmartHostTlsMode = NormalizeTlsMode(p.OutboundSmartHostTlsMode);
        _smtpOpts.OutboundSmartHostUsername = string.IsNullOrWhiteSpace(p.OutboundSmartHostUsername) ? null : p.OutboundSmartHostUsername.Trim();
        // Stored encrypted; legacy plaintext still reads back — see Unprotect.
        _smtpOpts.OutboundSmartHostPassword = string.IsNullOrEmpty(p.OutboundSmartHostPassword) ? null : Unprotect(p.OutboundSmartHostPassword);
        _smtpOpts.OutboundUseStartTls = p.OutboundUseStartTls;
        _smtpOpts.RequireOutboundTls = p.RequireOutboundTls;
        _smtpOpts.OutboundTlsCertValidation = NormalizeCertValidation(p.OutboundTlsCertValidation);
        // Each route is cloned with its password decrypted, so the live list holds plaintext while
        // stored copies hold the "enc:" form. A null list becomes empty.
        _smtpOpts.OutboundCustomRoutes = (p.OutboundCustomRoutes ?? new List<SmtpCustomRouteOption>())
            .Select(r => CloneRoute(r, Unprotect(r.Password)))
            .ToList();
        // Clamped in bytes to 1 MiB through 500 MiB. Example: a missing field reads as 0 and
        // becomes 1048576.
        _smtpOpts.MaxMessageSizeBytes = Math.Clamp(p.MaxMessageSizeBytes, 1L * 1024 * 1024, 500L * 1024 * 1024);
        _smtpOpts.MaxRecipientsPerTransaction = Math.Clamp(p.MaxRecipientsPerTransaction, 1, 5000);
        _smtpOpts.SessionIdleTimeoutSeconds = Math.Clamp(p.SessionIdleTimeoutSeconds, 15, 1800);
        // Example: a stored 0 becomes 16, and a stored 100000 becomes 65535.
        _smtpOpts.MaxConcurrentConnections = Math.Clamp(p.MaxConcurrentConnections, 16, 65535);
        _smtpOpts.MaxConnectionsPerIp = Math.Clamp(p.MaxConnectionsPerIp, 2, 4096);
        _smtpOpts.TarpitDelayMs = Math.Clamp(p.TarpitDelayMs, 0, 30000);
        _smtpOpts.RequireTlsForAuth = p.RequireTlsForAuth;
        _smtpOpts.AllowEmptySender = p.AllowEmptySender;
        // Bare LF was historically the default, so persisted values written by older builds can hold
        // AllowBareLfLineEndings=true while the persisted opt-in marker says that never existed.
        // Such legacy values are treated as the old default, not as an explicit opt-in.
        _smtpOpts.AllowBareLfLineEndings = p.BareLfPolicyRevision >= 1 && p.AllowBareLfLineEndings;
        _smtpOpts.DisconnectOnTooManyInvalidCommands = p.DisconnectOnTooManyInvalidCommands;
        _smtpOpts.MaxInvalidCommands = Math.Clamp(p.MaxInvalidCommands, 1, 100);
        _smtpOpts.AddDeliveredToHeader = p.AddDeliveredToHeader;
        _smtpOpts.RuleLoopLimit = Math.Clamp(p.RuleLoopLimit, 1, 25);
        // Zero is accepted here, while most other limits in this method have a lower bound of at
        // least 1.
        _smtpOpts.MaxRecipientDomainsPerMessage = Math.Clamp(p.MaxRecipientDomainsPerMessage, 0, 1000);
        _smtpOpts.IpRangeRelayEnabled = p.IpRangeRelayEnabled;
    }

    /// <summary>
    /// Builds the read model for the settings UI from the live options. TLS and certificate modes
    /// are normalized so callers get canonical names, and passwords are reported only as set or
    /// unset.
    /// </summary>
    public SmtpQueueSettingsSnapshotDto GetSnapshot()
    {
        // Route passwords are sent as null with a has-password flag. This matches UpdateAsync,
        // which keeps an existing password when an empty one comes back.
        var routes = (_smtpOpts.OutboundCustomRoutes ?? new List<SmtpCustomRouteOption>())
            .Select(r => new SmtpCustomRouteDto(
                r.Domain,
                r.TargetHost,
                r.TargetPort,
                NormalizeTlsMode(r.TlsMode),
                r.Username,
                null,                                  // write-only: the password is never sent back
                !string.IsNullOrEmpty(r.Password),     // …only reported as "set"
                false,
                r.Description,
                r.Enabled,
                r.SenderDomains ?? new List<string>(),
                r.Priority,
                r.BypassSmartHost,
                r.Id))
            .ToArray();

        return new SmtpQueueSettingsSnapshotDto(
            _smtpOpts.OutboundWorkerEnabled,
            _smtpOpts.OutboundQueuePaused,
            _smtpOpts.OutboundWorkerConcurrency,
            _smtpOpts.MaxDeliveryAttempts,
            _smtpOpts.RetryScheduleMinutes is { Length: > 0 }
                ? _smtpOpts.RetryScheduleMinutes
                : new[] { 1, 5, 15, 60, 240 },
            _smtpOpts.MaxConcurrentConnectionsPerMxDomain,
            _smtpOpts.StrictThrottleDomains ?? Array.Empty<string>(),
            _smtpOpts.StrictThrottleMaxConcurrency,
            _smtpOpts.OutboundConnectTimeoutSeconds,
            _smtpOpts.OutboundBindAddress,
            _smtpOpts.OutboundSmartHost,
            _smtpOpts.OutboundSmartPort,
            NormalizeTlsMode(_smtpOpts.OutboundSmartHostTlsMode),
            _smtpOpts.OutboundSmartHostUsername,
            // never send the password back to the UI — only whether one is set
            !string.IsNullOrEmpty(_smtpOpts.OutboundSmartHostPassword),
            _smtpOpts.OutboundUseStartTls,
            _smtpOpts.RequireOutboundTls,
            routes,
            Math.Max(1L, _smtpOpts.MaxMessageSizeBytes / (1024 * 1024)),
            _smtpOpts.MaxRecipientsPerTransaction,
            _smtpOpts.SessionIdleTimeoutSeconds,
            _smtpOpts.MaxConcurrentConnections,
            _smtpOpts.MaxConnectionsPerIp,
            _smtpOpts.TarpitDelayMs,
            _smtpOpts.RequireTlsForAuth,
            NormalizeCertValidation(_smtpOpts.OutboundTlsCertValidation),
            _smtpOpts.AllowEmptySender,
            _smtpOpts.AllowBareLfLineEndings,
            _smtpOpts.DisconnectOnTooManyInvalidCommands,
            _smtpOpts.MaxInvalidCommands,
            _smtpOpts.AddDeliveredToHeader,
            _smtpOpts.RuleLoopLimit,
            _smtpOpts.MaxRecipientDomainsPerMessage,
            _smtpOpts.IpRangeRelayEnabled);
    }

    /// <summary>
    /// Applies a partial update: a request field left null keeps its current value, and set fields
    /// are clamped or normalized. An invalid bind address or port returns Ok=false with a German
    /// error text and the unchanged snapshot; otherwise it returns Ok=true with the new snapshot.
    /// </summary>
    public async Task<(bool Ok, string? Error, SmtpQueueSettingsSnapshotDto Snapshot)> UpdateAsync(
        UpdateSmtpQueueSettingsDto req,
        CancellationToken ct = default)
    {
        // Both checks run before the lock and before any field is touched, so a rejected request
        // changes nothing. A blank bind address is not parsed, because it means "clear".
        if (!string.IsNullOrWhiteSpace(req.OutboundBindAddress))
        {
            if (!System.Net.IPAddress.TryParse(req.OutboundBindAddress.Trim(), out _))
                return (false, "Ungültige lokale Ausgangs-IP-Adresse (bitte gültige IPv4- oder IPv6-Adresse eingeben oder Feld leer lassen).", GetSnapshot());
        }

        // Example: 0 or 70000 is rejected, while null skips the check.
        if (req.OutboundSmartPort is { } sp && (sp < 1 || sp > 65535))
            return (false, "Ungültiger Smart-Host-Port (1–65535).", GetSnapshot());

        // The wait honours the token; a cancellation here throws before anything is changed.
        await _saveLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (req.OutboundQueuePaused is { } pause)
                _smtpOpts.OutboundQueuePaused = pause;

             if (req.OutboundWorkerConcurrency is { } wc)
                _smtpOpts.OutboundWorkerConcurrency = Math.Clamp(wc, 1, 16);
            if (req.MaxDeliveryAttempts is { } ma)
                _smtpOpts.MaxDeliveryAttempts = Math.Clamp(ma, 1, 50);

            // Each step is clamped to 1 through 10080 minutes. An empty array is ignored, so this
            // path cannot clear the schedule.
            if (req.RetryScheduleMinutes is { Length: > 0 } steps)
            {
                var cleaned = steps.Select(static m => Math.Clamp(m, 1, 10080)).ToArray();
                if (cleaned.Length > 0)
                    _smtpOpts.RetryScheduleMinutes = cleaned;
            }

            if (req.MaxConcurrentConnectionsPerMxDomain is { } mcm)
                _smtpOpts.MaxConcurrentConnectionsPerMxDomain = Math.Clamp(mcm, 1, 32);

            // Blank entries are dropped, the rest trimmed and lower-cased, and duplicates removed.
            // Example: [" Example.com", "example.com ", ""] becomes ["example.com"]. An empty
            // array clears the list.
            if (req.StrictThrottleDomains is not null)
            {
                _smtpOpts.StrictThrottleDomains = req.StrictThrottleDomains
                    .Where(d => !string.IsNullOrWhiteSpace(d))
                    .Select(d => d.Trim().ToLowerInvariant())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();
            }

            if (req.StrictThrottleMaxConcurrency is { } stm)
                _smtpOpts.StrictThrottleMaxConcurrency = Math.Clamp(stm, 1, 16);

            if (req.OutboundConnectTimeoutSeconds is { } ct2)
                _smtpOpts.OutboundConnectTimeoutSeconds = Math.Clamp(ct2, 5, 300);

            // Null leaves the bind address as it is; an empty or whitespace string clears it. A
            // non-blank value was already parsed above.
            if (req.OutboundBindAddress is not null)
                _smtpOpts.OutboundBindAddress = string.IsNullOrWhiteSpace(req.OutboundBindAddress) ? null : req.OutboundBindAddress.Trim();

            if (req.OutboundSmartHost is not null)
                _smtpOpts.OutboundSmartHost = string.IsNullOrWhiteSpace(req.OutboundSmartHost) ? null : req.OutboundSmartHost.Trim();
            if (req.OutboundSmartPort is { } sport)
                _smtpOpts.OutboundSmartPort = Math.Clamp(sport, 1, 65535);
            if (req.OutboundSmartHostTlsMode is not null)
                _smtpOpts.OutboundSmartHostTlsMode = NormalizeTlsMode(req.OutboundSmartHostTlsMode);
            if (req.OutboundSmartHostUsername is not null)
                _smtpOpts.OutboundSmartHostUsername = string.IsNullOrWhiteSpace(req.OutboundSmartHostUsername) ? null : req.OutboundSmartHostUsername.Trim();

            // Password (write-only): ClearSmartHostPassword wins, then a non-empty new value, else keep existing.
            if (req.ClearSmartHostPassword)
                _smtpOpts.OutboundSmartHostPassword = null;
            else if (!string.IsNullOrEmpty(req.OutboundSmartHostPassword))
                _smtpOpts.OutboundSmartHostPassword = req.OutboundSmartHostPassword;

            if (req.OutboundUseStartTls is { } starttls)
                _smtpOpts.OutboundUseStartTls = starttls;
            if (req.RequireOutboundTls is { } reqTls)
                _smtpOpts.RequireOutboundTls = reqTls;
            if (req.OutboundTlsCertValidation is not null)
                _smtpOpts.OutboundTlsCertValidation = NormalizeCertValidation(req.OutboundTlsCertValidation);

            // A null route list leaves routes untouched. A non-null list replaces the whole list,
            // so any route left out of the request is deleted.
            if (req.OutboundCustomRoutes is not null)
            {
                // Preserve existing passwords when the client sends ClearPassword=false and an empty Password
                // (the UI shows which routes have one set, but never echoes the value back).
                var existing = (_smtpOpts.OutboundCustomRoutes ?? new List<SmtpCustomRouteOption>())
                    .GroupBy(r => RouteKey(r.Domain, r.SenderDomains), StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

                // The new list is built in request order and assigned only after the loop, so the
                // live options never hold a half-built list.
                var routes = new List<SmtpCustomRouteOption>(req.OutboundCustomRoutes.Count);
                foreach (var r in req.OutboundCustomRoutes)
                {
                    // Domain is optional only when a sender pattern scopes the route for every recipient.
                    var cleanSenderDomains = NormalizeSenderPatterns(r.SenderDomains);
                    // Example: Domain null with SenderDomains ["@Corp.example"] yields domain "*"
                    // and patterns ["corp.example"]. Domain null with no valid pattern drops the
                    // route without an error.
                    var domain = (r.Domain ?? string.Empty).Trim().ToLowerInvariant();
                    if (string.IsNullOrEmpty(domain) && cleanSenderDomains.Count > 0)
                        domain = "*"; // sender-scoped, recipient-agnostic
                    if (string.IsNullOrEmpty(domain))
                        continue;
                    var targetHost = (r.TargetHost ?? string.Empty).Trim();
                    // A target host accepted by IsAutoMxTargetHost is stored as empty, and only
                    // such routes may keep BypassSmartHost below.
                    var isLocalTransport = OutboundMxDeliveryService.IsAutoMxTargetHost(targetHost);
                    var cleanTargetHost = isLocalTransport ? string.Empty : targetHost;

                    // Current routes are looked up by RouteKey (recipient domain plus sorted
                    // sender patterns), case-insensitively, and the first route wins when two
                    // share a key. If the domain or patterns change, the key no longer matches and
                    // the old password is not carried over.
                    existing.TryGetValue(RouteKey(domain, cleanSenderDomains), out var prev);
                    // ClearPassword wins. Otherwise a non-empty new password is used, else the
                    // matched route's plaintext password, or null when nothing matched.
                    var password = r.ClearPassword
                        ? null
                        : !string.IsNullOrEmpty(r.Password)
                            ? r.Password
                            : prev?.Password;

                    // The Id keeps a client-sent value, else the matched route's Id, else a fresh
                    // Guid, so ids survive edits that send Guid.Empty. A port outside 1 to 65535
                    // becomes 25, and priority is clamped to 0 through 10000.
                    routes.Add(new SmtpCustomRouteOption
                    {
                        Id = r.Id != Guid.Empty ? r.Id : prev?.Id ?? Guid.NewGuid(),
                        Domain = domain,
                        TargetHost = cleanTargetHost,
                        TargetPort = r.TargetPort is >= 1 and <= 65535 ? r.TargetPort : 25,
                        TlsMode = NormalizeTlsMode(r.TlsMode),
                        Username = string.IsNullOrWhiteSpace(r.Username) ? null : r.Username.Trim(),
                        Password = password,
                        Description = (r.Description ?? string.Empty).Trim(),
                        Enabled = r.Enabled,
                        SenderDomains = cleanSenderDomains,
                        Priority = Math.Clamp(r.Priority, 0, 10_000),
                        BypassSmartHost = r.BypassSmartHost && cleanTargetHost.Length == 0,
                    });
                }
                _smtpOpts.OutboundCustomRoutes = routes;
            }

            // Example: 20 MB becomes 20 * 1024 * 1024 = 20971520 bytes, 0 becomes 1 MiB and 600
            // becomes 500 MiB. The multiplication is done in long.
            if (req.MaxMessageSizeMb is { } mm)
                _smtpOpts.MaxMessageSizeBytes = Math.Clamp(mm, 1L, 500L) * 1024L * 1024L;

            if (req.MaxRecipientsPerTransaction is { } mr)
                _smtpOpts.MaxRecipientsPerTransaction = Math.Clamp(mr, 1, 5000);

            if (req.SessionIdleTimeoutSeconds is { } sis)
                _smtpOpts.SessionIdleTimeoutSeconds = Math.Clamp(sis, 15, 1800);

            if (req.MaxConcurrentConnections is { } mcc)
                _smtpOpts.MaxConcurrentConnections = Math.Clamp(mcc, 16, 65535);

            if (req.MaxConnectionsPerIp is { } mip)
                _smtpOpts.MaxConnectionsPerIp = Math.Clamp(mip, 2, 4096);

            if (req.TarpitDelayMs is { } td)
                _smtpOpts.TarpitDelayMs = Math.Clamp(td, 0, 30000);

            if (req.RequireTlsForAuth is { } rtls)
                _smtpOpts.RequireTlsForAuth = rtls;

            if (req.AllowEmptySender is { } aes)
                _smtpOpts.AllowEmptySender = aes;
            if (req.AllowBareLfLineEndings is { } allowBareLf)
                _smtpOpts.AllowBareLfLineEndings = allowBareLf;
            if (req.DisconnectOnTooManyInvalidCommands is { } disconnectOnInvalid)
                _smtpOpts.DisconnectOnTooManyInvalidCommands = disconnectOnInvalid;
            if (req.MaxInvalidCommands is { } maxInvalid)
                _smtpOpts.MaxInvalidCommands = Math.Clamp(maxInvalid, 1, 100);
            if (req.AddDeliveredToHeader is { } deliveredHdr)
                _smtpOpts.AddDeliveredToHeader = deliveredHdr;
            if (req.RuleLoopLimit is { } rll)
                _smtpOpts.RuleLoopLimit = Math.Clamp(rll, 1, 25);
            if (req.MaxRecipientDomainsPerMessage is { } maxRd)
                _smtpOpts.MaxRecipientDomainsPerMessage = Math.Clamp(maxRd, 0, 1000);
            if (req.IpRangeRelayEnabled is { } relayFromAccepted)
                _smtpOpts.IpRangeRelayEnabled = relayFromAccepted;

            // Runs after all fields are written, so the worker's reset per-domain limits reflect
            // the new MX-domain and strict-throttle values. A sweep is requested only while the
            // queue is not paused.
            _mxWorker.ResetDomainConcurrencyLimits();

            if (!_smtpOpts.OutboundQueuePaused)
                _mxWorker.TriggerImmediateSweep();

            // Still inside the lock. Passwords are encrypted only in the written copies, and the
            // live options keep plaintext. If writing throws, the in-memory changes and worker
            // reset above stay in effect, and the exception reaches the caller once the lock is
            // released.
            await PersistAsync(ct).ConfigureAwait(false);

            // The event text carries counts, the pause flag and the smart host, or "Direct MX"
            // when none is set; it contains no username or password.
            _eventBus.Publish(new MailServerEvent(
                DateTimeOffset.UtcNow,
                "SmtpQueueSettings",
                $"SMTP & Queue settings hot-reloaded (Workers={_smtpOpts.OutboundWorkerConcurrency}, MaxRetries={_smtpOpts.MaxDeliveryAttempts}, Paused={_smtpOpts.OutboundQueuePaused}, SmartHost={_smtpOpts.OutboundSmartHost ?? "Direct MX"}, Routes={_smtpOpts.OutboundCustomRoutes.Count})."));

            return (true, null, GetSnapshot());
        }
        finally
        {
            // Released in finally, so a failed save or a cancellation cannot leave later updates
            // waiting.
            _saveLock.Release();
        }
    }

    /// <summary>
    /// Serializes the live options into the file record with normalized mode strings, encrypted
    /// passwords, the current UTC time and the current bare-LF policy revision. That revision makes
    /// the next load treat AllowBareLfLineEndings as an explicit choice.
    /// </summary>
    private async Task PersistAsync(CancellationToken ct)
    {
        var file = new PersistedSmtpQueueSettingsFile(
            OutboundQueuePaused: _smtpOpts.OutboundQueuePaused,
            OutboundWorkerConcurrency: _smtpOpts.OutboundWorkerConcurrency,
            MaxDeliveryAttempts: _smtpOpts.MaxDeliveryAttempts,
            RetryScheduleMinutes: _smtpOpts.RetryScheduleMinutes,
            MaxConcurrentConnectionsPerMxDomain: _smtpOpts.MaxConcurrentConnectionsPerMxDomain,
            StrictThrottleDomains: _smtpOpts.StrictThrottleDomains,
            StrictThrottleMaxConcurrency: _smtpOpts.StrictThrottleMaxConcurrency,
            OutboundConnectTimeoutSeconds: _smtpOpts.OutboundConnectTimeoutSeconds,
            OutboundBindAddress: _smtpOpts.OutboundBindAddress,
            OutboundSmartHost: _smtpOpts.OutboundSmartHost,
            OutboundSmartPort: _smtpOpts.OutboundSmartPort,
            OutboundSmartHostTlsMode: NormalizeTlsMode(_smtpOpts.OutboundSmartHostTlsMode),
            OutboundSmartHostUsername: _smtpOpts.OutboundSmartHostUsername,
            OutboundSmartHostPassword: await ProtectAsync(_smtpOpts.OutboundSmartHostPassword, ct).ConfigureAwait(false),
            OutboundUseStartTls: _smtpOpts.OutboundUseStartTls,
            RequireOutboundTls: _smtpOpts.RequireOutboundTls,
            OutboundCustomRoutes: await ProtectRoutesAsync(_smtpOpts.OutboundCustomRoutes ?? new List<SmtpCustomRouteOption>(), ct).ConfigureAwait(false),
            MaxMessageSizeBytes: _smtpOpts.MaxMessageSizeBytes,
            MaxRecipientsPerTransaction: _smtpOpts.MaxRecipientsPerTransaction,
            SessionIdleTimeoutSeconds: _smtpOpts.SessionIdleTimeoutSeconds,
            MaxConcurrentConnections: _smtpOpts.MaxConcurrentConnections,
            MaxConnectionsPerIp: _smtpOpts.MaxConnectionsPerIp,
            TarpitDelayMs: _smtpOpts.TarpitDelayMs,
            RequireTlsForAuth: _smtpOpts.RequireTlsForAuth,
            UpdatedAtUtc: DateTimeOffset.UtcNow,
            OutboundTlsCertValidation: NormalizeCertValidation(_smtpOpts.OutboundTlsCertValidation),
            AllowEmptySender: _smtpOpts.AllowEmptySender,
            AllowBareLfLineEndings: _smtpOpts.AllowBareLfLineEndings,
            DisconnectOnTooManyInvalidCommands: _smtpOpts.DisconnectOnTooManyInvalidCommands,
            MaxInvalidCommands: _smtpOpts.MaxInvalidCommands,
            AddDeliveredToHeader: _smtpOpts.AddDeliveredToHeader,
            RuleLoopLimit: _smtpOpts.RuleLoopLimit,
            MaxRecipientDomainsPerMessage: _smtpOpts.MaxRecipientDomainsPerMessage,
            IpRangeRelayEnabled: _smtpOpts.IpRangeRelayEnabled,
            BareLfPolicyRevision: CurrentBareLfPolicyRevision);

        var dir = _storageOpts.Value.DataDirectory;
        // Creates the data directory on demand; this call does nothing when it already exists.
        Directory.CreateDirectory(dir);
        var json = JsonSerializer.Serialize(file, JsonOpts);
        // Overwrites the whole file as UTF-8, then refreshes the appsettings mirror, whose
        // failures are only logged.
        await File.WriteAllTextAsync(GetSettingsFilePath(), json, Encoding.UTF8, ct).ConfigureAwait(false);
        UpdateAppsettingsProductionOnDiskIfPresent();

        // In a cluster the same JSON, ciphertext included, goes to the shared store, and then an
        // invalidation tagged "smtp_queue" is broadcast. Other nodes decrypt it through Unprotect
        // when they sync.
        if (_cluster.IsClusterActive)
        {
            await _cluster.SetSharedValueAsync(ClusterSmtpQueueKvKey, json, ct).ConfigureAwait(false);
            await _cluster.BroadcastInvalidationAsync("smtp_queue", ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Produces encrypted copies of the routes one after another and leaves the live route objects
    /// untouched.
    /// </summary>
    private async Task<List<SmtpCustomRouteOption>> ProtectRoutesAsync(List<SmtpCustomRouteOption> routes, CancellationToken ct)
    {
        var result = new List<SmtpCustomRouteOption>(routes.Count);
        foreach (var r in routes)
            result.Add(CloneRoute(r, await ProtectAsync(r.Password, ct).ConfigureAwait(false)));
        return result;
    }

    /// <summary>
    /// Copies each field and swaps in the given password. The sender list is copied into a new
    /// List, so changing one copy's list does not affect the other.
    /// </summary>
    private static SmtpCustomRouteOption CloneRoute(SmtpCustomRouteOption r, string? password) => new()
    {
        Id = r.Id,
        Domain = r.Domain,
        TargetHost = r.TargetHost,
        TargetPort = r.TargetPort,
        TlsMode = r.TlsMode,
        Username = r.Username,
        Password = password,
        Description = r.Description,
        Enabled = r.Enabled,
        SenderDomains = (r.SenderDomains ?? new List<string>()).ToList(),
        Priority = r.Priority,
        BypassSmartHost = r.BypassSmartHost,
    };

    /// <summary>
    /// Example: domain " Example.COM " with senders ["B.org", "a.net"] gives
    /// "example.com|a.net,b.org". Sorting makes the key independent of pattern order.
    /// </summary>
    private static string RouteKey(string domain, IEnumerable<string> senders)
        => (domain ?? string.Empty).Trim().ToLowerInvariant() + "|" + string.Join(",", (senders ?? Array.Empty<string>()).Select(s => s.Trim().ToLowerInvariant()).Order(StringComparer.Ordinal));

    private static List<string> NormalizeSenderPatterns(IEnumerable<string>? raw)
        => (raw ?? Array.Empty<string>())
            .SelectMany(s => (s ?? string.Empty).Split(new[] { ',', ';', ' ', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            .Select(s => s.ToLowerInvariant().TrimStart('@'))
            .Where(s => s.Length > 0 && s.Length <= 254 && (s.Contains('.') || s.Contains('*')))
            .Distinct(StringComparer.Ordinal)
            .Take(100)
            .ToList();

    /// <summary>
    /// Mirrors a subset of scalar SMTP settings into appsettings.Production.json under the content
    /// root, but only if that file already exists. Passwords, usernames, routes and strict-throttle
    /// settings are not written.
    /// </summary>
    private void UpdateAppsettingsProductionOnDiskIfPresent()
    {
        try
        {
            var path = Path.Combine(_hostEnv.ContentRootPath, "appsettings.Production.json");
            if (!File.Exists(path))
                return;

            var raw = File.ReadAllText(path, Encoding.UTF8);
            // A file whose root is not a JSON object is left alone.
            if (JsonNode.Parse(raw) is not JsonObject root)
                return;

            // A missing or non-object "Smtp" value is replaced by a new object holding only the
            // keys below. Other keys in an existing section are kept.
            JsonObject? smtpSection = root["Smtp"] as JsonObject ?? new JsonObject();

            // Only mirror scalar knobs for visibility / forks; PostgreSQL + smtp-queue-settings.json win operationally.
            smtpSection["OutboundQueuePaused"] = _smtpOpts.OutboundQueuePaused;
            smtpSection["OutboundWorkerConcurrency"] = _smtpOpts.OutboundWorkerConcurrency;
            smtpSection["MaxDeliveryAttempts"] = _smtpOpts.MaxDeliveryAttempts;
            // The array becomes a JSON node, and a null schedule becomes JSON null.
            smtpSection["RetryScheduleMinutes"] = JsonSerializer.SerializeToNode(_smtpOpts.RetryScheduleMinutes);
            smtpSection["MaxConcurrentConnectionsPerMxDomain"] = _smtpOpts.MaxConcurrentConnectionsPerMxDomain;
            smtpSection["OutboundConnectTimeoutSeconds"] = _smtpOpts.OutboundConnectTimeoutSeconds;
            smtpSection["OutboundBindAddress"] = _smtpOpts.OutboundBindAddress;
            smtpSection["OutboundSmartHost"] = _smtpOpts.OutboundSmartHost;
            smtpSection["OutboundSmartPort"] = _smtpOpts.OutboundSmartPort;
            // Written raw, unlike the settings file and the snapshot, which use the normalized
            // name.
            smtpSection["OutboundSmartHostTlsMode"] = _smtpOpts.OutboundSmartHostTlsMode;
            smtpSection["OutboundUseStartTls"] = _smtpOpts.OutboundUseStartTls;
            smtpSection["RequireOutboundTls"] = _smtpOpts.RequireOutboundTls;
            smtpSection["OutboundTlsCertValidation"] = NormalizeCertValidation(_smtpOpts.OutboundTlsCertValidation);
            smtpSection["MaxMessageSizeBytes"] = _smtpOpts.MaxMessageSizeBytes;
            smtpSection["MaxRecipientsPerTransaction"] = _smtpOpts.MaxRecipientsPerTransaction;
            smtpSection["SessionIdleTimeoutSeconds"] = _smtpOpts.SessionIdleTimeoutSeconds;
            smtpSection["MaxConcurrentConnections"] = _smtpOpts.MaxConcurrentConnections;
            smtpSection["MaxConnectionsPerIp"] = _smtpOpts.MaxConnectionsPerIp;
            smtpSection["TarpitDelayMs"] = _smtpOpts.TarpitDelayMs;
            smtpSection["RequireTlsForAuth"] = _smtpOpts.RequireTlsForAuth;

            root["Smtp"] = smtpSection;
            // Rewrites the whole file indented, with relaxed escaping, so its original formatting
            // is not preserved.
            File.WriteAllText(path, root.ToJsonString(JsonOpts), Encoding.UTF8);
        }
        catch (Exception ex)
        {
            // Any error is logged at debug level and ignored, including JSON that fails to parse.
            // The settings file was already written before this runs.
            _logger.LogDebug(ex, "Skipping appsettings.Production.json sync (smtp-queue-settings.json remains authoritative).");
        }
    }

    /// <summary>Normalises a stored/incoming TLS mode to the canonical six values (StartTlsOptional by default).</summary>
    private static string NormalizeTlsMode(string? raw)
        => (raw?.Trim()) switch
        {
            null or { Length: 0 } => "StartTlsOptional",
            var s when s.Equals("None", StringComparison.OrdinalIgnoreCase) => "None",
            var s when s.Equals("StartTlsIgnoreCert", StringComparison.OrdinalIgnoreCase) => "StartTlsIgnoreCert",
            var s when s.Equals("StartTlsRequired", StringComparison.OrdinalIgnoreCase) => "StartTlsRequired",
            var s when s.Equals("ImplicitTls", StringComparison.OrdinalIgnoreCase) => "ImplicitTls",
            var s when s.Equals("ImplicitTlsIgnoreCert", StringComparison.OrdinalIgnoreCase) => "ImplicitTlsIgnoreCert",
            _ => "StartTlsOptional",
        };

    /// <summary>Normalises a stored/incoming certificate-validation mode onto the three canonical values (Opportunistic by default); <c>Relaxed</c> and <c>AllowMismatch</c> map to <c>IgnoreErrors</c>, <c>StrictPkix</c> to <c>Strict</c>.</summary>
    private static string NormalizeCertValidation(string? raw)
        => (raw?.Trim()) switch
        {
            null or { Length: 0 } => "Opportunistic",
            var s when s.Equals("IgnoreErrors", StringComparison.OrdinalIgnoreCase) || s.Equals("Relaxed", StringComparison.OrdinalIgnoreCase) || s.Equals("AllowMismatch", StringComparison.OrdinalIgnoreCase) => "IgnoreErrors",
            var s when s.Equals("Strict", StringComparison.OrdinalIgnoreCase) || s.Equals("StrictPkix", StringComparison.OrdinalIgnoreCase) => "Strict",
            _ => "Opportunistic",
        };

    /// <summary>
    /// Used for the settings file, the cluster value and the appsettings mirror. Names match
    /// case-insensitively on read, output is indented, and relaxed escaping leaves characters such
    /// as non-ASCII letters unescaped.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// Shape of the settings file and the shared cluster value. When deserialized, a missing
    /// defaulted parameter gets its default, and a missing one without a default gets zero, false
    /// or null, which ApplyPersistedInMemory then clamps or replaces. UpdatedAtUtc is written but
    /// not applied on load.
    /// </summary>
    private sealed record PersistedSmtpQueueSettingsFile(
        bool OutboundQueuePaused,
        int OutboundWorkerConcurrency,
        int MaxDeliveryAttempts,
        int[] RetryScheduleMinutes,
        int MaxConcurrentConnectionsPerMxDomain,
        string[] StrictThrottleDomains,
        int StrictThrottleMaxConcurrency,
        int OutboundConnectTimeoutSeconds,
        string? OutboundBindAddress,
        string? OutboundSmartHost,
        int OutboundSmartPort,
        string OutboundSmartHostTlsMode,
        string? OutboundSmartHostUsername,
        string? OutboundSmartHostPassword,
        bool OutboundUseStartTls,
        bool RequireOutboundTls,
        List<SmtpCustomRouteOption> OutboundCustomRoutes,
        long MaxMessageSizeBytes,
        int MaxRecipientsPerTransaction,
        int SessionIdleTimeoutSeconds,
        int MaxConcurrentConnections,
        int MaxConnectionsPerIp,
        int TarpitDelayMs,
        bool RequireTlsForAuth,
        DateTimeOffset UpdatedAtUtc,
        string OutboundTlsCertValidation = "Opportunistic",
        bool AllowEmptySender = true,
        bool AllowBareLfLineEndings = false,
        bool DisconnectOnTooManyInvalidCommands = true,
        int MaxInvalidCommands = 5,
        bool AddDeliveredToHeader = true,
        int RuleLoopLimit = 5,
        int MaxRecipientDomainsPerMessage = 15,
        bool IpRangeRelayEnabled = false,
        int BareLfPolicyRevision = 0);

    /// <summary>
    /// Bump this when a default is tightened so an already-persisted policy is not treated as an explicit opt-in.
    /// Revision 0 = installations before Bare LF became explicitly configurable; their persisted
    /// <c>AllowBareLfLineEndings=true</c> value was always a legacy default, never an enabled operator setting.
    /// </summary>
    private const int CurrentBareLfPolicyRevision = 1;
}
