/*
 * Makes sure every service type that AddEvribexSecurity adds can be resolved next to the storage
 * services. It counts the registrations before and after the call, so the list covers only what
 * security adds, and then resolves every closed service type on that list. It also checks that the
 * inbound mail inspector is on the list.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Evribex.Security;
using Evribex.Storage;
using Xunit;

namespace Evribex.Tests.Security;

public sealed class SecurityRegistrationTests
{
    [Fact]
    public void Every_service_AddEvribexSecurity_registers_can_be_built_next_to_the_storage_services()
    {
        var dataDirectory = Path.Combine(Path.GetTempPath(), "evribex-security-reg-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dataDirectory);
        try
        {
            var configuration = new ConfigurationBuilder()
                .AddInMemoryCollection(new Dictionary<string, string?> { ["Storage:DataDirectory"] = dataDirectory })
                .Build();
            var services = new ServiceCollection();
            services.AddLogging();
            services.AddEvribexStorage(configuration);
            // Anything past this index in the collection was added by AddEvribexSecurity.
            var storageCount = services.Count;
            services.AddEvribexSecurity(configuration);
            // Open generic types are skipped because they cannot be resolved by themselves, and
            // Distinct makes sure a type with several registrations is resolved only once.
            var added = services.Skip(storageCount)
                .Where(d => !d.ServiceType.IsGenericTypeDefinition)
                .Select(d => d.ServiceType)
                .Distinct()
                .ToList();

            using var provider = services.BuildServiceProvider();
            foreach (var type in added)
            {
                // GetServices builds every registration for the type, so a dependency that cannot
                // be built fails here.
                var instances = provider.GetServices(type);
                Assert.NotEmpty(instances);
            }
            Assert.Contains(typeof(Evribex.Security.Inbound.IInboundMailInspector), added);
        }
        finally
        {
            try { Directory.Delete(dataDirectory, recursive: true); } catch (IOException) { }
        }
    }
}
