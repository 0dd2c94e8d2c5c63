/*
 * Defines the contract for archive connectors, one per source kind. Each connector tests a source,
 * discovers its mailboxes and syncs one mailby from a cursor string. During a sync it hands each
 * message to an ingest sink, which reports the outcome. Secrets are looked up by source id and
 * name.
 */
namespace Evribex.Server.Services.ArchiveSources;

public enum ArchiveSourceKind
{
    Journal,
    Imap,
    Microsoft365,
    Google,
}

public interface IArchiveConnector
{
    ArchiveSourceKind Kind { get; }

    Task<ConnectionTestResult> TestAsync(ArchiveSourceContext ctx, CancellationToken ct);

    Task<IReadOnlyList<DiscoveredMailbox>> DiscoverAsync(ArchiveSourceContext ctx, CancellationToken ct);

    /// <summary>
    /// The cursor is an opaque string chosen by the connector. The sink decides per message whether
    /// it is stored, a duplicate or rejected.
    /// </summary>
    Task<SyncResult> SyncAsync(ArchiveSourceContext ctx, ArchivedMailboxRef mailbox, string cursor, IArchiveIngestSink sink, CancellationToken ct);
}

public interface IArchiveConnectorSettingsSchema
{
    IReadOnlyList<ArchiveSettingField> SettingsFields { get; }
}

public interface IArchiveIngestSink
{
    Task<IngestOutcome> IngestAsync(ArchivedMessage message, CancellationToken ct);
}

public interface IArchiveSecretStore
{
    Task<string> GetSecretAsync(Guid sourceId, string name, CancellationToken ct);
}

public enum IngestStatus
{
    Stored,
    Duplicate,
    Rejected,
}
