namespace Evribex.Server.Mapi.Store;

public sealed partial class MapiMailbox
{
    /// <summary>
    /// Splits a subject into PidTagSubjectPrefix and PidTagNormalizedSubject: a prefix is one to
    /// three characters, none of them a digit or white space, ending in a colon, with the one
    /// space after it. "RE: Offer" gives ("RE: ", "Offer"); "Item 12: x" has no prefix.
    /// </summary>
    public static (string Prefix, string Normalized) SplitSubject(string? subject)
    {
        var s = subject ?? string.Empty;
        var colon = s.IndexOf(':');
        if (colon is < 1 or > 3 || s[..colon].Any(c => char.IsDigit(c) || char.IsWhiteSpace(c)))
            return (string.Empty, s);
        var end = colon + 1 < s.Length && s[colon + 1] == ' ' ? colon + 2 : colon + 1;
        return (s[..end], s[end..]);
    }
}
