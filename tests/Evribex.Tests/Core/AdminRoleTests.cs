using System.Text.Json;
using System.Text.Json.Serialization;
using Evribex.Core.Domain;
using Xunit;

namespace Evribex.Tests.Core;

public class AdminRoleTests
{
    // /api/auth/me, account lists and config-as-code exports write the role by ToString() or the
    // HTTP JSON options' JsonStringEnumConverter; each role must come out under its own name.
    [Fact]
    public void Each_role_is_written_under_its_own_name()
    {
        var json = new JsonSerializerOptions { Converters = { new JsonStringEnumConverter() } };
        foreach (var (role, name) in new[] { (AdminRole.User, "User"), (AdminRole.TenantAdmin, "TenantAdmin"),
                     (AdminRole.ServerAdmin, "ServerAdmin"), (AdminRole.ComplianceAuditor, "ComplianceAuditor") })
        {
            Assert.Equal(name, role.ToString());
            Assert.Equal($"\"{name}\"", JsonSerializer.Serialize(role, json));
        }
    }
}
