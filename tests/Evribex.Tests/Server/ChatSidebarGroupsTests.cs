using Evribex.Server.Services;
using Xunit;

namespace Evribex.Tests.Server;

/// <summary>A chat member saves the sidebar with new conversation groups; the server mints the ids the client left out.</summary>
public sealed class ChatSidebarGroupsTests
{
    [Fact]
    public void NewGroupsSavedTogether_GetDistinctIds()
    {
        var saved = new ChatUserSidebarPreferences
        {
            Groups = [new() { Name = "Team", Order = 0 }, new() { Name = "Family", Order = 1 }, new() { Name = "Clubs", Order = 2 }],
        }.Normalized(DateTimeOffset.UtcNow);

        Assert.Equal(3, saved.Groups.Select(g => g.Id).Distinct().Count());
    }
}
