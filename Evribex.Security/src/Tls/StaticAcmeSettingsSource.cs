using Microsoft.Extensions.Options;

namespace Evribex.Security.Tls;

/// <summary>
/// Default <see cref="IAcmeSettingsSource"/> — seeded from <c>appsettings.json</c> via the
/// <c>Acme</c> options binding.
/// </summary>
public sealed class StaticAcmeSettingsSource : IAcmeSettingsSource
{
    private readonly IOptions<AcmeOptions> _options;

    public StaticAcmeSettingsSource(IOptions<AcmeOptions> options) => _options = options;

    /// <summary>
    /// Reads the value bound at startup; later edits to the configuration source are not picked up
    /// through IOptions.
    /// </summary>
    public AcmeOptions Current => _options.Value;
}
