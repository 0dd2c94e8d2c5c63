/*
 * Checks two server texts drawn from the English language file: a delivery report's subject with
 * the original subject filled in, and the verb for an invitation answer, including the fallback
 * word for a part-stat value without its own text.
 */
using Evribex.Server.Services;
using MimeKit;
using Xunit;

namespace Evribex.Tests.Server;

/// <summary>The server texts come from the fallback language file in the build output (wwwroot/i18n/en.json).</summary>
public sealed class ServerTextsTests
{
    [Fact]
    public void DeliveryReport_Subject_IsTheEnglishText_WithTheOriginalSubjectFilledIn()
    {
        var original = new MimeMessage { Subject = "Quarterly figures" };
        var report = MessageReceiptBuilder.BuildDeliveryReport("mx.example.test", "alice@example.test", original, ["bob@example.test"], "en");
        Assert.Equal("Delivered: Quarterly figures", report.Subject);
    }

    [Fact]
    public void InvitationAnswer_IsTheWordForThePartStat_AndOtherForAnUnknownOne()
    {
        Assert.Equal("Accepted", CalendarInvitationMailer.AnswerVerb("accepted", "en"));
        Assert.Equal("Answered", CalendarInvitationMailer.AnswerVerb("NEEDS-ACTION", "en"));
    }
}
