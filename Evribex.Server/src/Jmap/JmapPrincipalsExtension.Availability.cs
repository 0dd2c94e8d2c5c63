using System.Text.Json;
using System.Text.Json.Nodes;
using Evribex.Protocols.Jmap;
using static Evribex.Protocols.Jmap.JmapJson;

namespace Evribex.Server.Jmap;

/// <summary>Session accounts and Principal/getAvailability (RFC 9670 and JMAP Calendars).</summary>
public sealed partial class JmapPrincipalsExtension
{
    /// <summary>The principals capabilities are announced on the user's own account only: the
    /// user's principal id and, for the owner capability, the account it belongs to.</summary>
    public Task ContributeAccountsAsync(JmapSessionBuilder session, CancellationToken ct)
    {
        var own = session.User.Id.ToString("D");
        var account = session.Account(own, session.User.Name, isPersonal: true);
        account.Capabilities[CapPrincipals] = new JsonObject { ["currentUserPrincipalId"] = own };
        account.Capabilities[CapOwner] = new JsonObject { ["accountIdForPrincipal"] = own, ["principalId"] = own };
        account.Capabilities[CapAvailability] = new JsonObject
        {
            ["maxAvailabilityDuration"] = "P" + (int)MaxAvailabilityDuration.TotalDays + "D",
        };
        session.PrimaryAccounts[CapPrincipals] = own;
        session.PrimaryAccounts[CapOwner] = own;
        session.PrimaryAccounts[CapAvailability] = own;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Principal/getAvailability: the busy periods of one visible principal between utcStart and
    /// utcEnd, through the calendar free/busy lookup (so the tenant's free/busy scope and room
    /// visibility apply). Event details are never disclosed.
    /// </summary>
    private async Task<JsonObject> AvailabilityAsync(string accountId, JsonObject args, JmapCallContext ctx)
    {
        var id = Str(args, "id") ?? throw new JmapMethodException("invalidArguments", "id is required.");
        if (!TryParseUtc(Str(args, "utcStart"), out var from) || !TryParseUtc(Str(args, "utcEnd"), out var to) || to <= from)
            throw new JmapMethodException("invalidArguments", "utcStart and utcEnd must be UTCDates with utcStart before utcEnd.");
        if (to - from > MaxAvailabilityDuration)
            throw new JmapMethodException("tooLarge", "The window may span at most " + (int)MaxAvailabilityDuration.TotalDays + " days.");

        var all = await BuildAsync(ctx.User, ctx.Ct).ConfigureAwait(false);
        if (!all.TryGetValue(id, out var principal)
            || principal["capabilities"]?["urn:ietf:params:jmap:calendars"]?["mayGetAvailability"]?.GetValue<bool>() != true)
            throw new JmapMethodException("notFound");
        var email = Str(principal, "email") ?? "";

        var answer = JsonSerializer.SerializeToNode(
            await calendars.FreeBusyAsync(ctx.User, [email], from, to, ctx.Ct).ConfigureAwait(false));
        var person = (answer?["people"] as JsonArray)?.OfType<JsonObject>().FirstOrDefault();
        // A principal whose free/busy the tenant does not disclose answers forbidden.
        if (person is null || Str(person, "status") != "ok")
            throw new JmapMethodException("forbidden", "Availability of this principal is not available.");

        var list = new JsonArray();
        foreach (var slot in (person["slots"] as JsonArray ?? []).OfType<JsonObject>())
        {
            var start = slot["startUtc"]?.GetValue<DateTimeOffset>();
            var end = slot["endUtc"]?.GetValue<DateTimeOffset>();
            if (start is null || end is null)
                continue;
            list.Add(new JsonObject
            {
                ["utcStart"] = Utc(start.Value < from ? from : start.Value),
                ["utcEnd"] = Utc(end.Value > to ? to : end.Value),
                // "tentative" or "busy" (free time is never listed); unavailable maps from out of office.
                ["busyStatus"] = Str(slot, "status") switch
                {
                    "tentative" => "tentative",
                    "oof" or "outOfOffice" or "away" => "unavailable",
                    _ => "confirmed",
                },
                ["event"] = null,
            });
        }
        return new JsonObject { ["list"] = list };
    }
}
