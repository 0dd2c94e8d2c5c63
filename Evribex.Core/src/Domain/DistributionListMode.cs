namespace Evribex.Core.Domain;

/// <summary>Who may send to a distribution list. Persisted as its integer value.</summary>
public enum DistributionListMode
{
    /// <summary>Everyone, including external senders.</summary>
    Open = 0,

    /// <summary>Authenticated senders only.</summary>
    Authenticated = 1,

    /// <summary>Members of the list only.</summary>
    Closed = 2,

    /// <summary>Delivery needs the moderator.</summary>
    Moderated = 3,

    /// <summary>Only the senders named in <see cref="Principal.ListSpecificSender"/>.</summary>
    SpecificList = 4,

    Public = Open,
    PublicOpen = Open,
}
