using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;

namespace TheIsleOverlay.App;

/// <summary>
/// Runs the mod engine: a Node runtime (runtime/node.exe) and the script dalrivik-mods.cjs,
/// shipped beside the program either as a zip pack or as a loose folder. The engine prints one
/// JSON object per stdout line: progress events, and a final {"type":"result","ok":…,"message":…}.
/// </summary>
internal static class DalrivikModEngine
{
    internal const string PackFileName = "dalrivik-engine.pack";
    internal const string LooseDirectoryName = "dalrivik-engine";
    internal const string ScriptName = "dalrivik-mods.cjs";
    private const string StampFileName = ".pack-stamp";

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>Where the pack and the loose folder are looked for; a seam for tests.</summary>
    internal static string ProgramDirectory { get; set; } = AppContext.BaseDirectory;

    /// <summary>Per-user folder that holds the unpacked engine; a seam for tests.</summary>
    internal static string UserDirectory { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VNArenaLauncher");

    /// <summary>The pack beside the program, or empty when there is none.</summary>
    internal static string PackPath
    {
        get
        {
            var path = Path.Combine(ProgramDirectory, PackFileName);
            return File.Exists(path) ? path : string.Empty;
        }
    }

    /// <summary>An already unpacked engine folder beside the program, or empty when there is none.</summary>
    internal static string LooseDirectory
    {
        get
        {
            var path = Path.Combine(ProgramDirectory, LooseDirectoryName);
            return Directory.Exists(path) ? path : string.Empty;
        }
    }

    internal static bool Available => PackPath.Length > 0 || LooseDirectory.Length > 0;

    /// <summary>
    /// Returns the folder that holds dalrivik-mods.cjs and runtime/node.exe. The pack wins over a
    /// loose folder, because only the pack is kept current by DalrivikEnginePack.
    /// </summary>
    internal static string EnsureReady()
    {
        var pack = PackPath;
        if (pack.Length == 0)
        {
            var loose = LooseDirectory;
            if (loose.Length > 0) return loose;
            throw new FileNotFoundException("The mod engine pack is missing.", Path.Combine(ProgramDirectory, PackFileName));
        }

        // Size and write time identify the pack well enough: an update replaces the file, which
        // gives it a new write time, so an unchanged pack is not unpacked again on every start.
        var info = new FileInfo(pack);
        var stamp = info.Length + ":" + info.LastWriteTimeUtc.Ticks;
        var target = Path.Combine(UserDirectory, "mod-engine");
        var stampPath = Path.Combine(target, StampFileName);
        if (File.Exists(stampPath) && File.ReadAllText(stampPath) == stamp) return target;

        // Unpacking into a side folder and moving it in last means an interrupted unpack never
        // leaves a half-filled engine folder that looks current.
        var staging = target + ".partial";
        if (Directory.Exists(staging)) Directory.Delete(staging, true);
        ZipFile.ExtractToDirectory(pack, staging);
        File.WriteAllText(Path.Combine(staging, StampFileName), stamp);
        if (Directory.Exists(target)) Directory.Delete(target, true);
        Directory.Move(staging, target);
        return target;
    }

    /// <summary>
    /// Runs `node dalrivik-mods.cjs command [argument]` and hands each event line to onEvent (on a
    /// pool thread). Returns the engine's result, or null when it ends without one, fails to
    /// start, or is cancelled; cancellation kills the engine.
    /// </summary>
    internal static async Task<DalrivikModResult?> RunAsync(
        string command,
        string? argument,
        Action<DalrivikModEvent?> onEvent,
        CancellationToken cancellationToken)
    {
        // ModSetup awaits this from a Loaded handler without a try, so faults become "no result"
        // rather than an exception that would take the setup window down.
        try
        {
            // Unpacking can take seconds; off the UI thread the setup window keeps painting.
            var directory = await Task.Run(EnsureReady, cancellationToken).ConfigureAwait(false);
            var start = new ProcessStartInfo(Path.Combine(directory, "runtime", "node.exe"))
            {
                WorkingDirectory = directory,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                // Node writes UTF-8; the console code page would garble the Vietnamese messages.
                StandardOutputEncoding = Encoding.UTF8,
            };
            start.ArgumentList.Add(Path.Combine(directory, ScriptName));
            start.ArgumentList.Add(command);
            if (argument is not null) start.ArgumentList.Add(argument);

            using var process = Process.Start(start);
            if (process is null) return null;
            try
            {
                // Killing the engine closes its stdout, which ends the read loop below even when a
                // pending pipe read cannot be cancelled itself.
                using var kill = cancellationToken.Register(() => Kill(process));
                DalrivikModResult? result = null;
                string? line;
                while ((line = await process.StandardOutput.ReadLineAsync().ConfigureAwait(false)) is not null)
                {
                    if (!TryRead(line, out var modEvent, out var lineResult)) continue;
                    if (lineResult is not null) result = lineResult;
                    else onEvent(modEvent);
                }
                await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
                return cancellationToken.IsCancellationRequested ? null : result;
            }
            finally
            {
                // A fault in onEvent must not leave the engine running unattended.
                if (!process.HasExited) Kill(process);
            }
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Node may print warnings or other plain text on stdout; only lines that parse as an event or
    /// a result belong to the protocol. A JSON null is passed on as a null event.
    /// </summary>
    private static bool TryRead(string line, out DalrivikModEvent? modEvent, out DalrivikModResult? result)
    {
        modEvent = null;
        result = null;
        if (string.IsNullOrWhiteSpace(line)) return false;
        try
        {
            using var document = JsonDocument.Parse(line);
            var root = document.RootElement;
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("type", out var type) &&
                type.ValueKind == JsonValueKind.String && type.GetString() == "result")
                result = root.Deserialize<DalrivikModResult>(JsonOptions);
            else
                modEvent = root.Deserialize<DalrivikModEvent>(JsonOptions);
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static void Kill(Process process)
    {
        try { process.Kill(entireProcessTree: true); }
        catch (InvalidOperationException) { }
        catch (System.ComponentModel.Win32Exception) { }
    }
}
