namespace Evribex.Security.Spam;

/// <summary>
/// Multi-engine AV orchestration: besides ClamAV (<see cref="AntiSpamAndAvOptions.ClamAvEnabled"/>),
/// each configured engine (Defender, Cisco, Sophos, ESET, Bitdefender, ...) is a command-line
/// scanner installed on this machine that is run against the message file.
/// </summary>
public sealed class MultiEngineAntivirusOptions
{
    /// <summary>Runs the configured command-line engines; ClamAV has its own switch.</summary>
    public bool Enabled { get; set; }
    public AntivirusEngineOptions[] Engines { get; set; } = Array.Empty<AntivirusEngineOptions>();
    /// <summary>Limit for one engine run.</summary>
    public int TimeoutSeconds { get; set; } = 60;

    public MultiEngineAntivirusOptions Normalized()
    {
        var copy = (MultiEngineAntivirusOptions)MemberwiseClone();
        // Engines without a command are dropped; ids are lower-cased and unique.
        copy.Engines = (Engines ?? Array.Empty<AntivirusEngineOptions>())
            .Where(e => e != null && !string.IsNullOrWhiteSpace(e.Command))
            .Select(e => e.Normalized())
            .DistinctBy(e => e.Id, StringComparer.Ordinal)
            .Take(16)
            .ToArray();
        copy.TimeoutSeconds = Math.Clamp(TimeoutSeconds, 5, 600);
        return copy;
    }
}

/// <summary>One command-line antivirus engine.</summary>
public sealed class AntivirusEngineOptions
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public bool Enabled { get; set; } = true;
    /// <summary>Scanner program, e.g. <c>/opt/sophos-av/bin/savscan</c>.</summary>
    public string Command { get; set; } = string.Empty;
    /// <summary>Arguments; <c>{file}</c> stands for the path of the file to scan.</summary>
    public string Arguments { get; set; } = "{file}";
    /// <summary>Exit codes that mean "threat found"; 0 is clean, any other code an error.</summary>
    public int[] InfectedExitCodes { get; set; } = new[] { 1 };

    public AntivirusEngineOptions Normalized()
    {
        var copy = (AntivirusEngineOptions)MemberwiseClone();
        copy.Command = (Command ?? string.Empty).Trim();
        copy.Id = string.IsNullOrWhiteSpace(Id)
            ? Path.GetFileNameWithoutExtension(copy.Command).ToLowerInvariant()
            : Id.Trim().ToLowerInvariant();
        copy.Name = string.IsNullOrWhiteSpace(Name) ? copy.Id : Name.Trim();
        copy.Arguments = string.IsNullOrWhiteSpace(Arguments) ? "{file}" : Arguments.Trim();
        copy.InfectedExitCodes = (InfectedExitCodes ?? Array.Empty<int>()).Where(c => c != 0).Distinct().ToArray();
        return copy;
    }
}
