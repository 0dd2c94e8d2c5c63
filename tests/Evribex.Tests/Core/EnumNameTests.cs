using System.Text.Json;
using System.Text.Json.Serialization;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Xunit;

namespace Evribex.Tests.Core;

public class EnumNameTests
{
    // Roles (/api/auth/me, account lists), principal kinds (GET /api/admin/principals), file API error
    // codes (FileStorageEndpoints.ErrorName), the admin trace's message flags, the sharing event's
    // resource kind and config-as-code firewall permissions are written by ToString(), API bodies and
    // the sharing catalogue by JsonStringEnumConverter; each value must come out under its own name.
    [Theory]
    [InlineData(typeof(AdminRole))]
    [InlineData(typeof(PrincipalType))]
    [InlineData(typeof(FileErrorCode))]
    [InlineData(typeof(MessageFlags))]
    [InlineData(typeof(ShareResourceKind))]
    [InlineData(typeof(SecurityPermissionFlags))]
    public void Each_value_is_written_under_its_own_name(Type type)
    {
        var json = new JsonSerializerOptions { Converters = { new JsonStringEnumConverter() } };
        foreach (var name in Enum.GetNames(type))
        {
            var value = Enum.Parse(type, name);
            Assert.Equal(name, value.ToString());
            Assert.Equal($"\"{name}\"", JsonSerializer.Serialize(value, type, json));
        }
    }
}
