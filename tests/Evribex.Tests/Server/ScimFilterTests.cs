using System.Text.Json.Nodes;
using Evribex.Server.Services.Identity;
using Xunit;

namespace Evribex.Tests.Server;

/// <summary>The filter a SCIM client sends with a Users or Groups list, evaluated against a resource.</summary>
public sealed class ScimFilterTests
{
    [Fact]
    public void Ne_MatchesAUserWithoutTheAttribute_AndNotOneWithThatValue()
    {
        var filter = ScimFilter.Parse("title ne \"Manager\"");
        Assert.True(filter.Matches(new JsonObject { ["userName"] = "alice@example.test" }));
        Assert.True(filter.Matches(new JsonObject { ["userName"] = "bob@example.test", ["title"] = "Engineer" }));
        Assert.False(filter.Matches(new JsonObject { ["userName"] = "carol@example.test", ["title"] = "Manager" }));
    }
}
