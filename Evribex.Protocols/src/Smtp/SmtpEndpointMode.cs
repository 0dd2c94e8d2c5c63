namespace Evribex.Protocols.Smtp
{
    /// <summary>
    /// Chooses the listener's behaviour. The names carry the conventional ports 25, 465 and 587.
    /// </summary>
    public enum SmtpEndpointMode
    {
        // inbound (MTA-to-MTA) listener
        MxPort25,
        // implicit-TLS submission
        ImplicitTls465,
        // submission with STARTTLS
        Submission587,
    }
}
