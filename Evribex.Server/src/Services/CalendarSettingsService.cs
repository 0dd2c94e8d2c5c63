/*
 * Loads the calendar settings from a JSON file in the configured data directory once, when the
 * service is constructed, and exposes the published instance. Updates run one at a time. Each
 * update round-trips the current settings through JSON to get an independent copy and lets the
 * caller's delegate edit that copy. It then resets an unknown free/busy scope and writes the copy
 * to a temporary file that replaces the real one. Only after that does the copy become Current.
 */
using Microsoft.Extensions.Logging;

namespace Evribex.Server.Services;

/// <summary>
/// Owns calendar-settings.json. Callers protect/unprotect secret values themselves. Changes are
/// serialized by a SemaphoreSlim and written crash-safely (temp file + move).
/// </summary>
public sealed class CalendarSettingsService
{
    private readonly string _path;
    private readonly Microsoft.Extensions.Logging.ILogger<CalendarSettingsService> _logger;
    private readonly System.Threading.SemaphoreSlim _mutex = new(1, 1);
    private CalendarSettings _current = new();

    public static readonly string[] Scopes = ["off", "domain", "tenant"];

    public CalendarSettingsService(Microsoft.Extensions.Options.IOptions<Evribex.Storage.StorageOptions> storageOptions,
                                   Microsoft.Extensions.Logging.ILogger<CalendarSettingsService> logger)
    {
        _logger = logger;
        _path = System.IO.Path.Combine(storageOptions.Value.DataDirectory, "calendar-settings.json");
        try
        {
            // If the file deserializes to null, the defaults are used. A read or parse error is
            // caught below and also leaves the defaults, with a warning logged.
            if (System.IO.File.Exists(_path)) _current = System.Text.Json.JsonSerializer.Deserialize<CalendarSettings>(System.IO.File.ReadAllText(_path)) ?? new();
        }
        catch (System.Exception ex) { _logger.LogWarning(ex, "Could not load calendar-settings.json; using defaults."); }
    }

    /// <summary>
    /// This returns the published object itself. Edits made through it are neither saved to the
    /// file nor scope-checked.
    /// </summary>
    public CalendarSettings Current => _current;

    /// <summary>True when both a client id and a protected secret are present.</summary>
    public bool TeamsConfigured => _current.Microsoft.ClientId.Length > 0 && _current.Microsoft.ClientSecretProtected.Length > 0;

    public async System.Threading.Tasks.Task UpdateAsync(System.Action<CalendarSettings> change, System.Threading.CancellationToken ct)
    {
        // If the token is cancelled while waiting, this throws before anything is copied or
        // written.
        await _mutex.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Mutate a deep copy rather than _current in place, then publish the copy.
            var text = System.Text.Json.JsonSerializer.Serialize(_current);
            var copy = System.Text.Json.JsonSerializer.Deserialize<CalendarSettings>(text) ?? new();
            change(copy);
            // The check is a case-sensitive array lookup, so a delegate that sets "Domain" or ""
            // ends up with "off".
            if (!Scopes.Contains(copy.FreeBusyScope)) copy.FreeBusyScope = Scopes[0];
            var tmp = _path + ".tmp";
            await System.IO.File.WriteAllTextAsync(tmp, System.Text.Json.JsonSerializer.Serialize(copy, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }), ct).ConfigureAwait(false);
            // Because the content goes to the .tmp file first, a failed or cancelled write leaves
            // the existing settings file untouched.
            System.IO.File.Move(tmp, _path, overwrite: true);
            // The copy is published only after the move succeeds, so an exception above leaves
            // Current unchanged. The finally block releases the lock either way.
            _current = copy;
        }
        finally { _mutex.Release(); }
    }
}
