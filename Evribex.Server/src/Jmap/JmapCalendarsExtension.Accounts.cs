using System.Text.Json.Nodes;
using Evribex.Core.Domain;
using Evribex.Server.Services;
using Evribex.Protocols.Calendar;
using Evribex.Protocols.Jmap;

namespace Evribex.Server.Jmap;

public sealed partial class JmapCalendarsExtension : JmapGroupwareBase, IJmapExtension
{
    /// <inheritdoc />
    public async Task ContributeAccountsAsync(JmapSessionBuilder session, CancellationToken ct)
    {
        var accountId = AccountIdOf(session.User);
        var primary = session.Account(accountId, session.User.Name, isPersonal: true);
        primary.Capabilities[CapCalendars] = AccountCapability(true);
        primary.Capabilities[CapParse] = new JsonObject();
        // Only the user's own account is made primary; shared accounts never are.
        session.PrimaryAccounts[CapCalendars] = accountId;
        session.PrimaryAccounts[CapParse] = accountId;

        foreach (var (owner, perm) in await SharingOwnersAsync(session.User, ct).ConfigureAwait(false))
        {
            // Shared accounts are announced as non-personal.
            var a = session.Account(AccountIdOf(owner), owner.Name, isPersonal: false);
            // Only shares granting write clear the read-only flag; other shares keep whatever
            // session.Account set.
            if (perm.HasFlag(SharePermissions.Write)) a.IsReadOnly = false;
            a.Capabilities[CapCalendars] = AccountCapability(false);
            a.Capabilities[CapParse] = new JsonObject();
        }
    }

    /// <summary>The calendars capability of one account (JMAP Calendars): no limit on calendars
    /// per event or participants, the expansion window of <see cref="MaxExpandedQueryDuration"/>,
    /// and whether calendars may be created there (only in the user's own account).</summary>
    private static JsonObject AccountCapability(bool mayCreateCalendar) => new()
    {
        ["maxCalendarsPerEvent"] = null,
        ["minDateTime"] = "0001-01-01T00:00:00Z",
        ["maxDateTime"] = "9999-12-31T23:59:59Z",
        ["maxExpandedQueryDuration"] = "P" + (int)MaxExpandedQueryDuration.TotalDays + "D",
        ["maxParticipantsPerEvent"] = null,
        ["mayCreateCalendar"] = mayCreateCalendar,
    };
}
