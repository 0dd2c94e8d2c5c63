using Evribex.Server.Services;
using Xunit;

namespace Evribex.Tests.Server;

/// <summary>A remote refusal is turned into a bounce class; a permanent unknown-user bounce suppresses later sends.</summary>
public sealed class BounceClassifierTests
{
    [Fact]
    public void UnknownUser_BehindTheRemoteHostsAddress_IsAHardBounce()
    {
        var (bounceClass, permanent) = BounceClassifier.Classify(550, null,
            "host mx.example.com[10.4.20.1] said: 550 5.1.1 <bob@example.com>: Recipient address rejected: User unknown");

        Assert.Equal(("mailbox_unknown", true), (bounceClass, permanent));
        Assert.True(BounceClassifier.IsHard(bounceClass, permanent));
    }
}
