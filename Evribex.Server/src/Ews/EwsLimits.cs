using System.Xml.Linq;

namespace Evribex.Server.Ews;

// EWS batch- and restriction-size limits. Oversized requests are
// refused with a specific error code before any processing.
public static class EwsLimits
{
    // The documented maxima.
    public const int MaxBatchElements = 1000;
    public const int MaxParentFolderIds = 100;
    public const int MaxRestrictionNodes = 1000;
    public const int MaxQueryStringLength = 2048;

    // The 100 MB EWS response cap.
    public const long MaxResponseChars = 104_857_600;

    private static readonly HashSet<string> BatchContainers = new(StringComparer.Ordinal)
    {
        "ItemIds", "ItemChanges", "Items", "AttachmentIds", "SourceIds",
        "FolderIds", "FolderChanges", "Folders", "Attachments",
    };

    // Returns the specific error for an oversized request, or null when within the limits.
    public static (string Code, string Message)? Check(XElement request)
    {
        // Only direct children of the request are checked, and the first limit exceeded decides
        // the error returned.
        foreach (var element in request.Elements())
        {
            var name = element.Name.LocalName;
            // Skip(limit).Any() asks only whether a (limit+1)th child exists, so a list of 100
            // folders passes, 101 fails, and at most limit+1 children are walked.
            if (name == "ParentFolderIds" && element.Elements().Skip(MaxParentFolderIds).Any())
            {
                return ("ErrorInvalidRequest", $"The request names more than {MaxParentFolderIds} parent folders.");
            }

            if (BatchContainers.Contains(name) && element.Elements().Skip(MaxBatchElements).Any())
            {
                return ("ErrorInvalidRequest", $"The request contains more than {MaxBatchElements} elements in {name}.");
            }

            // Value joins all nested text, so the length is measured on the text content alone.
            if (name == "QueryString" && element.Value.Length > MaxQueryStringLength)
            {
                return ("ErrorInvalidRequest", $"The QueryString is longer than {MaxQueryStringLength} characters.");
            }
        }

        // Restrictions are searched anywhere in the request, not only among the direct children
        // checked above; the first restriction over the limit ends the check.
        foreach (var restriction in request.Descendants().Where(e => e.Name.LocalName == "Restriction"))
        {
            // Every descendant counts as a node, so a restriction with exactly 1000 elements below
            // it still passes.
            if (restriction.Descendants().Skip(MaxRestrictionNodes).Any())
            {
                return ("ErrorRestrictionTooComplex", "The restriction is too complex for this operation.");
            }
        }

        return null;
    }

    // Estimates how many characters an element contributes to the response.
    public static long EstimateChars(XElement element)
    {
        // Counts names, text and attribute values but no markup, prefixes or attribute names, so
        // the estimate stays below the serialized size.
        long chars = element.Name.LocalName.Length;
        foreach (var node in element.DescendantNodes())
        {
            if (node is XText text)
            {
                chars += text.Value.Length;
            }
            else if (node is XElement descendant)
            {
                chars += descendant.Name.LocalName.Length;
                foreach (var attribute in descendant.Attributes())
                {
                    chars += attribute.Value.Length;
                }
            }
        }

        return chars;
    }

    // The error returned once the response limit is reached: the remainder is not processed.
    public static EwsError ResponseTooLarge() =>
        new("ErrorBatchProcessingStopped", "The response size limit was reached; request the remaining elements in a further call.");
}
