/*
 * Parses a RestoreMapping in which /data is a prefix of /data/logs, then rewrites one config file
 * with it; the expected text shows the longer mapping winning for /data/logs and no second pass.
 */
using Evribex.Server.Services.PipelineRestore;
using Xunit;

namespace Evribex.Tests.Server;

/// <summary>The environment mapping of a pipeline restore rewrites the restored configuration.</summary>
public sealed class RestoreMappingTests
{
    [Fact]
    public void Paths_WhereOneIsAPrefixOfTheOther_AreEachRewrittenOnce()
    {
        var (mapping, errors) = RestoreMapping.Parse("""
            apiVersion: evribex/v1
            kind: RestoreMapping
            paths:
              /data: /mnt/new
              /data/logs: /data/archive/logs
            """);
        Assert.Empty(errors);
        var transform = new RestoreMappingTransform(mapping!);

        var text = transform.Rewrite("config/server.yaml", "logDir: /data/logs\ndataDir: /data/mail\n");

        // Had /data also been applied afterwards, /data/archive/logs would have turned into
        // /mnt/new/archive/logs.
        Assert.Equal("logDir: /data/archive/logs\ndataDir: /mnt/new/mail\n", text);
    }
}
