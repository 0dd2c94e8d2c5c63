using Evribex.Core.Abstractions;
using Evribex.Storage.Files;
using Microsoft.Extensions.Logging;

namespace Evribex.Server.Services.Files;

/// <summary>
/// Deliberately NOT writing Mail-side diagnostics in this class: that would create a circular
/// dependency between Mail and Files. The error is logged here and the outcome surfaces in the
/// Mail delete's own result.
/// </summary>
public sealed class FileBlobReferenceGuard(
    FileMetadataSqlStore files,
    ILogger<FileBlobReferenceGuard> logger) : IBlobReferenceGuard
{
    public async Task<bool> IsReferencedOutsideMailAsync(string sha256Hex, CancellationToken cancellationToken = default)
    {
        // A null or empty hash names no blob, so it cannot be referenced.
        if (string.IsNullOrEmpty(sha256Hex)) return false;
        try
        {
            var references = await files.CountBlobReferencesAsync(sha256Hex, cancellationToken)
                                        .ConfigureAwait(false);
            return references > 0;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // Only the first 12 characters of the hash are logged; shorter values are logged
            // whole.
            logger.LogWarning(ex, "Blob {Sha} kept: file reference check failed.",
                sha256Hex.Length > 12 ? sha256Hex[..12] : sha256Hex);
            // Failing closed: an unknown reference count is reported as referenced, so mail keeps
            // the blob rather than risk deleting one that files still use.
            return true;
        }
    }
}
