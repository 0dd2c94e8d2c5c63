/*
 * Writes an archive manifest as one JSON object. Blob entries are kept in memory in Blobs, while
 * each message is serialized to its own line in a spool file that is created on the first message.
 * WriteManifestAsync writes the header fields and the blobs array, then copies each spooled line
 * unchanged into the messages array. DisposeAsync closes the spool and deletes its file, so it
 * belongs after the manifest is written.
 */
using System.Text.Json;

namespace Evribex.Server.Services.DataBackup;

/// <summary>Streams the history archive: blobs inline, messages spooled to disk.</summary>
internal sealed class ArchiveSink : IAsyncDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public ArchiveSink(string spoolPath)
    {
        _spoolPath = spoolPath;
        Blobs = [];
    }

    public List<DataBackupArchiveBlob> Blobs { get; }
    public int MessageCount { get; private set; }
    private StreamWriter? _spool;
    private readonly string _spoolPath;

    public async Task AddMessageAsync(DataBackupArchiveMessage m, CancellationToken ct)
    {
        // CreateNew makes this throw if a file already exists at the spool path. ReadWrite lets
        // WriteManifestAsync rewind this same stream and read it back. The encoder writes no byte
        // order mark.
        _spool ??= new StreamWriter(
            new FileStream(_spoolPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 81920, true),
            new System.Text.UTF8Encoding(false));
        // The serializer escapes line breaks inside strings and does not indent, so each message
        // takes exactly one line, which the line-by-line read back depends on.
        await _spool.WriteLineAsync(JsonSerializer.Serialize(m, Json).AsMemory(), ct).ConfigureAwait(false);
        MessageCount++;
    }

    public async Task WriteManifestAsync(Stream output, string versionId, DateTimeOffset createdUtc, CancellationToken ct)
    {
        await using var w = new System.Text.Json.Utf8JsonWriter(output); // unindented: smaller archives
        w.WriteStartObject();
        w.WriteString("format", "evribex-archive-manifest");
        w.WriteNumber("formatVersion", 1);
        w.WriteString("versionId", versionId);
        w.WriteString("createdUtc", createdUtc);
        w.WritePropertyName("blobs");
        JsonSerializer.Serialize(w, Blobs, Json);
        w.WriteStartArray("messages");
        if (_spool is not null)
        {
            // Buffered lines must reach the file before rewinding, or the tail of the messages
            // would be lost.
            await _spool.FlushAsync(ct).ConfigureAwait(false);
            var fs = (FileStream)_spool.BaseStream;
            fs.Position = 0;
            // leaveOpen keeps the spool stream alive for DisposeAsync to close.
            using var reader = new StreamReader(fs, System.Text.Encoding.UTF8, leaveOpen: true);
            string? line;
            while ((line = await reader.ReadLineAsync(ct).ConfigureAwait(false)) is not null)
            {
                if (line.Length > 0)
                {
                    // Each line was produced by JsonSerializer above, so it is written without
                    // validation.
                    w.WriteRawValue(line, skipInputValidation: true);
                    // Flushing once more than 64 KiB are pending keeps the writer's buffer bounded
                    // on large archives.
                    if (w.BytesPending > 65536) { await w.FlushAsync(ct).ConfigureAwait(false); }
                }
            }
        }
        w.WriteEndArray();
        w.WriteEndObject();
        await w.FlushAsync(ct).ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        if (_spool is not null) { await _spool.DisposeAsync().ConfigureAwait(false); }
        // Runs even when no message was spooled; TryDelete checks existence first.
        BackupTargetStores.TryDelete(_spoolPath);
    }
}
