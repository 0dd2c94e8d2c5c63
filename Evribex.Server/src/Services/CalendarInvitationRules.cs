namespace Evribex.Server.Services;

/// <summary>iTIP (RFC 5546) method and iCalendar (RFC 5545) participation role values used in invitations.</summary>
public static class CalendarInvitationRules
{
    public const string MethodRequest = "REQUEST";
    public const string MethodCancel = "CANCEL";
    public const string RoleRequiredParticipant = "REQ-PARTICIPANT";
}
