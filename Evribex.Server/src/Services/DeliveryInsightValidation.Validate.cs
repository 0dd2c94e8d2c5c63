/*
 * Validates and normalizes the optional batch id, tags and metadata of a delivery request. It
 * returns the first error as a code and message, or null when every input passes, with the
 * normalized outputs filled in. The checks run in the order batch id, tags, metadata, so a bad
 * batch id hides any later error.
 */
using System.Text;
using System.Text.Json;

namespace Evribex.Server.Services;

public static partial class DeliveryInsightValidation
{
    /// <summary>
    /// Checks batch id, tags and metadata against the bounds above. Returns null when all are valid
    /// (with the trimmed values and the metadata as JSON), else the error code and message.
    /// </summary>
    public static (string Code, string Message)? Validate(
        string? batchId,
        IReadOnlyList<string>? tags,
        IReadOnlyDictionary<string, string>? metadata,
        out string? normalizedBatchId,
        out IReadOnlyList<string> normalizedTags,
        out string? metadataJson)
    {
        // The outputs start at null and an empty list, so an absent or blank input leaves them at
        // these values.
        normalizedBatchId = null;
        normalizedTags = Array.Empty<string>();
        metadataJson = null;

        if (!string.IsNullOrWhiteSpace(batchId))
        {
            var b = batchId.Trim();
            if (b.Length > MaxBatchIdLength || !IdPattern().IsMatch(b))
                return ("invalid_batch_id", $"batch_id must be at most {MaxBatchIdLength} characters of letters, digits and ._:-");
            normalizedBatchId = b;
        }

        if (tags is not null)
        {
            var list = new List<string>();
            foreach (var raw in tags)
            {
                // Blank tags are skipped and duplicates are dropped by exact, case-sensitive
                // comparison. The count limit applies after that, so three copies of one tag count
                // as one.
                if (string.IsNullOrWhiteSpace(raw)) continue;
                var t = raw.Trim();
                if (t.Length > MaxTagLength || !IdPattern().IsMatch(t))
                    return ("invalid_tag", $"Tag '{t}' must be at most {MaxTagLength} characters of letters, digits and ._:-");
                if (!list.Contains(t, StringComparer.Ordinal)) list.Add(t);
            }
            if (list.Count > MaxTags)
                return ("too_many_tags", $"At most {MaxTags} tags are allowed.");
            normalizedTags = list;
        }

        if (metadata is not null && metadata.Count > 0)
        {
            foreach (var key in metadata.Keys)
            {
                if (string.IsNullOrWhiteSpace(key) || key.Length > MaxMetadataKeyLength)
                    return ("invalid_metadata", $"Metadata keys must be 1 to {MaxMetadataKeyLength} characters.");
            }
            // Keys are checked before serializing. The size limit is then applied to the UTF-8
            // byte length of the serialized JSON, not to its character count.
            var json = JsonSerializer.Serialize(metadata);
            if (Encoding.UTF8.GetByteCount(json) > MaxMetadataBytes)
                return ("metadata_too_large", $"Metadata must be at most {MaxMetadataBytes} bytes.");
            metadataJson = json;
        }

        return null;
    }
}
