using MimeKit;

namespace Evribex.Server.Endpoints;

public static partial class WebmailEndpoints
{
    /// <summary>An address header as the message-read header view shows it (RFC 5322 form).</summary>
    private static string GetAddressString(InternetAddressList addresses) => addresses.ToString();
}
