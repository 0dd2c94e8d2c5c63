namespace Evribex.Protocols.Auth
{
    /// <summary>
    /// Reason a SASL exchange ended without success. None is the zero value, so a
    /// default-initialised field reads as no failure.
    /// </summary>
    public enum SaslFailure
    {
        None,
        Unsupported,    // mechanism not in the caller's allowed set
        Malformed,      // bad base64, unexpected message shape, truncated exchange
        /// <summary>
        /// A lone "*" line is the client's abort signal in the SASL exchanges of SMTP AUTH and IMAP
        /// AUTHENTICATE.
        /// </summary>
        Cancelled,      // client sent '*' to abort
        Rejected,       // verifier/callback returned failure
        Disconnected,   // connection was dropped mid-exchange
    }
}
