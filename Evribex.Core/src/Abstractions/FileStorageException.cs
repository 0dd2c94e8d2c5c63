namespace Evribex.Core.Abstractions;

/// <summary>A domain failure with a stable error code.</summary>
public sealed class FileStorageException(FileErrorCode code, string message) : Exception(message)
{
    /// <summary>
    /// Get-only, so the code is fixed once the exception is constructed.
    /// </summary>
    public FileErrorCode Code { get; } = code;
}
