namespace Evribex.Server.Services.ArchiveSources.Google;

/// <summary>
/// Holds one downloaded message: in memory up to <c>inMemoryLimit</c> bytes, past that in a
/// temporary file <c>gm-*.eml.tmp</c> in the spill directory, which is deleted on Dispose.
/// </summary>
public sealed class MimeSpillBuffer : IDisposable
{
    private readonly long _inMemoryLimit;
    private readonly string _directory;
    private MemoryStream? _memory = new();
    private FileStream? _file;
    private string? _path;

    public MimeSpillBuffer(long inMemoryLimit, string spillDirectory)
    {
        _inMemoryLimit = Math.Max(0, inMemoryLimit);
        _directory = spillDirectory;
    }

    /// <summary>Bytes written so far.</summary>
    public long Length { get; private set; }

    public void Write(ReadOnlySpan<byte> data)
    {
        if (_memory is not null && _memory.Length + data.Length > _inMemoryLimit)
        {
            Directory.CreateDirectory(_directory);
            _path = Path.Combine(_directory, "gm-" + Guid.NewGuid().ToString("N") + ".eml.tmp");
            _file = new FileStream(_path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read | FileShare.Delete);
            _memory.Position = 0;
            _memory.CopyTo(_file);
            _memory = null;
        }
        if (_memory is not null) _memory.Write(data);
        else _file!.Write(data);
        Length += data.Length;
    }

    /// <summary>A new read stream over everything written; the caller disposes it.</summary>
    public Stream OpenRead()
    {
        if (_memory is not null)
            return new MemoryStream(_memory.GetBuffer(), 0, (int)_memory.Length, writable: false);
        _file!.Flush();
        return new FileStream(_path!, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
    }

    public void Dispose()
    {
        _memory = null;
        _file?.Dispose();
        _file = null;
        if (_path is not null)
        {
            try { File.Delete(_path); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            _path = null;
        }
    }
}
