/*
 * Classifies EWS migration folders by content, with Other for remaining kinds.
 */
namespace Evribex.Protocols.Migration
{
    public enum EwsFolderKind
    {
        Mail,
        Calendar,
        Contacts,
        Notes,
        Tasks,
        Other,
    }
}
