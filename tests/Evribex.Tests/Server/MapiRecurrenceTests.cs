using Evribex.Protocols.Calendar;
using Evribex.Protocols.Mapi.Wire;
using Evribex.Server.Mapi.Store;
using Evribex.Sieve.Models;
using Xunit;

namespace Evribex.Tests.Server;

/// <summary>An Outlook client saves a series as its recurrence blob (PidLidAppointmentRecur); the server stores the
/// parsed rule as the event's RRULE, which CalDAV clients expand by RFC 5545.</summary>
public sealed class MapiRecurrenceTests
{
    [Fact]
    public void YearlySeries_ReadBackFromItsBlob_KeepsItsMonth()
    {
        var start = new DateTimeOffset(2025, 3, 15, 9, 0, 0, TimeSpan.Zero);
        foreach (var rrule in new[] { "FREQ=YEARLY;BYMONTHDAY=15", "FREQ=YEARLY;BYDAY=3SA" })
        {
            var blob = MapiRecurrence.Build(RecurrenceRule.Parse(rrule)!, start, start.AddHours(1), false, TimeZoneInfo.Utc, [], [])!;

            var parsed = MapiRecurrence.Parse(blob.Blob, TimeZoneInfo.Utc)!;

            // Without BYMONTH, RFC 5545 expands a yearly BYMONTHDAY to every month, a yearly BYDAY to the whole year.
            Assert.Equal(rrule.Replace("YEARLY;", "YEARLY;BYMONTH=3;"), parsed.Rule.ToString());
        }
    }

    /// <summary>A rule that files mail under two categories reaches Outlook as one keywords tag action holding both.</summary>
    [Fact]
    public async Task RuleWithTwoCategories_ReachesOutlook_WithBoth()
    {
        var ctx = new MapiRuleContext
        {
            OwnerAddress = "alice@example.test", KeywordsTag = 0x8001101F, Fid = _ => 0,
            FolderByFid = _ => Task.FromResult<MapiFolder?>(null), FolderByMailboxName = _ => Task.FromResult<MapiFolder?>(null),
            SmtpOfDn = _ => Task.FromResult<string?>(null),
        };
        var rule = new VisualRule
        {
            Name = "Projects",
            Actions = [new() { Type = VisualActionType.AddTag, Value = "Red" }, new() { Type = VisualActionType.AddTag, Value = "Blue" }],
        };

        var (_, actions) = await MapiRuleMapper.FromVisualAsync(rule, ctx);

        var reader = new MapiReader(Assert.Single(MapiRuleMapper.ParseActions(actions)).Data);
        Assert.Equal(new[] { "Red", "Blue" }, PropertyValueCodec.ReadTagged(ref reader).Value);
    }

    /// <summary>A rule condition on one category, with the multi-value instance type, reads back with its value.</summary>
    [Fact]
    public void CategoryInstanceCondition_WrittenAndRead_KeepsItsValue()
    {
        var condition = new Restriction.Content(0, 0, 0x8001301F, new PropValue(0x8001301F, "Red"));

        var back = Assert.IsType<Restriction.Content>(MapiRuleMapper.ParseCondition(MapiRuleMapper.WriteCondition(condition)));

        Assert.Equal("Red", back.Value.Value);
    }

    /// <summary>The same condition in the address book's form reads back with its value.</summary>
    [Fact]
    public void CategoryInstanceValue_InAddressBookForm_KeepsItsValue()
    {
        var w = new MapiWriter();
        AddressBookCodec.WriteTaggedValue(w, new PropValue(0x8001301F, "Red"));

        var reader = new MapiReader(w.ToArray());
        Assert.Equal("Red", AddressBookCodec.ReadTaggedValue(ref reader).Value);
    }
}
