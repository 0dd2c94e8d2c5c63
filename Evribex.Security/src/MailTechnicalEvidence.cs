namespace Evribex.Security;

/// <summary>
/// The technical evidence recorded for a message when it is read: the evidence document,
/// encrypted for storage, and the technical risk (0-100) computed from it.
/// </summary>
public readonly record struct MailTechnicalEvidence(string ProtectedEvidenceJson, int CalculatedTechnicalRisk)
{
    /// <summary>The stable reference under which a message's evidence record is addressed.</summary>
    public static string Reference(Guid principalId, Guid messageId)
        => $"urn:evribex:mail-evidence:{principalId:N}:{messageId:N}";
}
