using System.Text.Json;
using System.Text.Json.Serialization;
using Evribex.Core.Domain;
using Xunit;

namespace Evribex.Tests.Core;

public class PrincipalTypeTests
{
    // GET /api/admin/principals, room and retention lists write the kind by ToString() or the
    // HTTP JSON options' JsonStringEnumConverter; each kind must come out under its own name.
    [Fact]
    public void Each_type_is_written_under_its_own_name()
    {
        var json = new JsonSerializerOptions { Converters = { new JsonStringEnumConverter() } };
        foreach (var name in Enum.GetNames<PrincipalType>())
        {
            var type = Enum.Parse<PrincipalType>(name);
            Assert.Equal(name, type.ToString());
            Assert.Equal($"\"{name}\"", JsonSerializer.Serialize(type, json));
        }
    }
}
