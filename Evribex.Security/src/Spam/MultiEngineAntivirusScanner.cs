using System.Diagnostics;
using System.Text;
using Microsoft.Extensions.Logging;

namespace Evribex.Security.Spam;

/// <summary>
/// Runs every enabled antivirus engine against one message: ClamAV over clamd INSTREAM and the
/// command-line engines of <see cref="MultiEngineAntivirusOptions"/> against a temporary file.
/// The message counts as infected when any engine reports a threat.
/// </summary>
public sealed class MultiEngineAntivirusScanner
{
    private readonly ClamAvInstreamScanner _clam;
    private readonly ILogger<MultiEngineAntivirusScanner>? _logger;

    public MultiEngineAntivirusScanner(ClamAvInstreamScanner clam, ILogger<MultiEngineAntivirusScanner>? logger = null)
    {
        _clam = clam;
        _logger = logger;
    }

    /// <summary>True when at least one engine would run for these options.</summary>
    public static bool AnyEngineEnabled(AntiSpamAndAvOptions options)
        => options.ClamAvEnabled || (options.Antivirus is { Enabled: true } av && av.Engines.Any(e => e.Enabled));

    public async Task<MultiEngineAntivirusScanResult> ScanAsync(byte[] rawMessageBytes, AntiSpamAndAvOptions options, CancellationToken ct = default)
    {
        var sw = Stopwatch.StartNew();
        var verdicts = await RunEnginesAsync(rawMessageBytes, options, ct).ConfigureAwait(false);
        sw.Stop();
        var winner = verdicts.FirstOrDefault(v => v.Infected);
        return new MultiEngineAntivirusScanResult(
            winner != null,
            winner?.EngineName ?? string.Empty,
            winner?.Signature ?? string.Empty,
            (int)sw.ElapsedMilliseconds,
            verdicts,
            new[] { "message" },
            // An engine that could not give a verdict leaves the scan incomplete.
            ScanIncomplete: verdicts.Any(v => !v.Available));
    }

    /// <summary>Admin probe: each enabled engine scans the EICAR test file and must report it.</summary>
    public Task<IReadOnlyList<AntivirusEngineVerdict>> RunSelfTestSuiteAsync(AntiSpamAndAvOptions options, CancellationToken ct = default)
        => RunEnginesAsync(EicarTestFile(), options, ct);

    private async Task<IReadOnlyList<AntivirusEngineVerdict>> RunEnginesAsync(byte[] data, AntiSpamAndAvOptions options, CancellationToken ct)
    {
        var verdicts = new List<AntivirusEngineVerdict>();
        if (options.ClamAvEnabled)
            verdicts.Add(await ScanWithClamAvAsync(data, options.ClamAvHost, options.ClamAvPort, ct).ConfigureAwait(false));

        var av = (options.Antivirus ?? new MultiEngineAntivirusOptions()).Normalized();
        if (!av.Enabled)
            return verdicts;
        var engines = av.Engines.Where(e => e.Enabled).ToArray();
        if (engines.Length == 0)
            return verdicts;

        var path = Path.Combine(Path.GetTempPath(), "evribex-av-" + Guid.NewGuid().ToString("N") + ".eml");
        await File.WriteAllBytesAsync(path, data, ct).ConfigureAwait(false);
        try
        {
            foreach (var engine in engines)
                verdicts.Add(await ScanWithCommandAsync(engine, path, av.TimeoutSeconds, ct).ConfigureAwait(false));
        }
        finally
        {
            try { File.Delete(path); } catch (IOException) { }
        }
        return verdicts;
    }

    private async Task<AntivirusEngineVerdict> ScanWithClamAvAsync(byte[] data, string host, int port, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            var (infected, virus) = await _clam.ScanBytesAsync(data, host, port, ct).ConfigureAwait(false);
            return new AntivirusEngineVerdict("clamav", "ClamAV", true, infected, virus ?? string.Empty,
                (int)sw.ElapsedMilliseconds, infected ? $"clamd {host}:{port}: {virus} FOUND" : $"clamd {host}:{port}: OK");
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _logger?.LogWarning(ex, "ClamAV scan via {Host}:{Port} failed", host, port);
            return new AntivirusEngineVerdict("clamav", "ClamAV", false, false, string.Empty,
                (int)sw.ElapsedMilliseconds, $"clamd {host}:{port} nicht erreichbar: {ex.Message}");
        }
    }

    private async Task<AntivirusEngineVerdict> ScanWithCommandAsync(AntivirusEngineOptions engine, string path, int timeoutSeconds, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        var psi = new ProcessStartInfo(engine.Command, engine.Arguments.Replace("{file}", "\"" + path + "\"", StringComparison.Ordinal))
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
        Process? process = null;
        try
        {
            process = Process.Start(psi) ?? throw new InvalidOperationException("process did not start");
            var stdout = process.StandardOutput.ReadToEndAsync(timeout.Token);
            var stderr = process.StandardError.ReadToEndAsync(timeout.Token);
            await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
            var output = (await stdout.ConfigureAwait(false)) + "\n" + (await stderr.ConfigureAwait(false));
            var exit = process.ExitCode;
            if (exit == 0)
                return new AntivirusEngineVerdict(engine.Id, engine.Name, true, false, string.Empty, (int)sw.ElapsedMilliseconds, "OK");
            if (engine.InfectedExitCodes.Contains(exit))
            {
                var signature = LastLine(output);
                return new AntivirusEngineVerdict(engine.Id, engine.Name, true, true, signature, (int)sw.ElapsedMilliseconds, $"exit {exit}: {signature}");
            }
            return new AntivirusEngineVerdict(engine.Id, engine.Name, false, false, string.Empty, (int)sw.ElapsedMilliseconds, $"exit {exit}: {LastLine(output)}");
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            try { if (process is { HasExited: false }) process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            _logger?.LogWarning(ex, "Antivirus engine {Engine} failed", engine.Id);
            return new AntivirusEngineVerdict(engine.Id, engine.Name, false, false, string.Empty, (int)sw.ElapsedMilliseconds,
                ex is OperationCanceledException ? $"timeout after {timeoutSeconds} s" : ex.Message);
        }
        finally
        {
            process?.Dispose();
        }
    }

    private static string LastLine(string output)
        => output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).LastOrDefault() ?? string.Empty;

    // The standard antivirus test file, assembled at run time so this source file itself is not
    // flagged by scanners.
    private static byte[] EicarTestFile()
        => Encoding.ASCII.GetBytes(@"X5O!P%@AP[4\PZX54(P^)7CC)7}$" + "EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*");
}
