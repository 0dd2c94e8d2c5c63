/*
 * Three outcomes of submitting mail, valued Sent 0 through Blocked 2.
 */
namespace Evribex.Server.Services;

public enum MailSubmitStatus
{
    Sent,
    NoRecipients,
    Blocked
}
