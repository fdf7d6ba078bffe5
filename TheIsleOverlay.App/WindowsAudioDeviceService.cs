/*
 * Lists the active audio endpoints for the user to pick from, and rewrites Mumble's JSON settings
 * so voice uses the chosen WASAPI microphone and speaker, push-to-talk, fixed positional-audio
 * tuning and a Link plugin found beside the Mumble executable. EnsureMumbleConfigurationAsync is
 * the entry path. It resolves the settings file and closes a running Mumble unless that file
 * already holds the wanted voice values. It then loads the JSON, may write a certificate backup,
 * applies the managed keys and saves only when something changed, retrying transient I/O failures.
 * Every edit goes through Set and GetOrAddObject, which report whether the tree was altered.
 */
using System.IO;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using NAudio.CoreAudioApi;

namespace TheIsleOverlay.App;

/// <summary>
/// Holds no per-call state. The only shared member is the read-only serializer options used when
/// saving.
/// </summary>
public static class WindowsAudioDeviceService
{
    // Positional audio tuning written into Mumble's settings: voices roll off
    // between the minimum and maximum distance, the bloom (0..1) spreads many
    // simultaneous nearby voices apart, and every voice shares one output
    // volume and one minimum microphone loudness.
    public const double MinimumVoiceDistanceMetres = 15.0;
    public const double VoiceBloom = 0.5;
    public const double VoiceOutputVolume = 2.0;
    public const int VoiceMicMinLoudness = 500;
    public const double MaximumVoiceDistanceMetres = 100.0;
    /// <summary>
    /// Counts load-apply-save passes. With 3, a failing pass waits 150 ms and then 300 ms, and a
    /// third failure propagates to the caller.
    /// </summary>
    private const int SettingsWriteAttempts = 3;

    /// <summary>
    /// Both lists start with an empty-id entry for the Windows default device, even when
    /// enumeration fails.
    /// </summary>
    public static IReadOnlyList<AudioDeviceChoice> GetCaptureDevices() => GetDevices(DataFlow.Capture);
    public static IReadOnlyList<AudioDeviceChoice> GetRenderDevices() => GetDevices(DataFlow.Render);

    public static async Task EnsureMumbleConfigurationAsync(
        string inputDeviceId,
        string outputDeviceId,
        string? mumbleExecutablePath,
        CancellationToken cancellationToken)
    {
        // Blank ids are rejected before any process or file is touched. Non-blank ids are trimmed
        // before they are written.
        if (string.IsNullOrWhiteSpace(inputDeviceId) || string.IsNullOrWhiteSpace(outputDeviceId))
            throw new InvalidOperationException("Chọn đầy đủ thiết bị microphone và loa cho Voice");

        var path = ResolveMumbleSettingsPath();
        if (IsMumbleClientRunning())
        {
            // This check covers only the voice keys and whether link.dll can be found on disk. The
            // ui, update and plugin entries are not compared, so a running Mumble with matching
            // voice values is left alone.
            var alreadyConfigured = HasLauncherSettings(inputDeviceId, outputDeviceId) &&
                                    (string.IsNullOrWhiteSpace(mumbleExecutablePath) ||
                                     ResolveMumbleLinkPluginPath(mumbleExecutablePath) is not null);
            if (alreadyConfigured)
                return;

            // Never rewrite a live Mumble settings file. First close Mumble
            // normally so its in-memory shutdown cannot overwrite launcher
            // settings; if it does not stop in time, the user is asked to quit it.
            await StopMumbleGracefullyAsync(cancellationToken).ConfigureAwait(false);
        }

        // The loop has no exit condition and leaves only by return or by exception. Each pass
        // reloads the file, so a retry starts from whatever is on disk at that moment.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                var root = LoadSettings(path);
                // A freshly written certificate backup counts as a change on its own and leads to
                // a save even when no setting differs.
                var certificateChanged = EnsureMumbleCertificate(root, MumbleCertificateBackupPath());
                var changed = ApplyLauncherSettings(root, inputDeviceId.Trim(), outputDeviceId.Trim(), mumbleExecutablePath);
                if (!changed && !certificateChanged)
                    return;

                SaveSettings(path, root);
                return;
            }
            catch (Exception ex) when (attempt < SettingsWriteAttempts && ex is IOException or UnauthorizedAccessException)
            {
                // The delay grows with the attempt number. Cancellation during the wait throws
                // instead of retrying.
                await Task.Delay(TimeSpan.FromMilliseconds(150 * attempt), cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Stops in two phases. First it asks each window to close and polls every 100 ms for up to 3
    /// seconds. It then kills the remaining process trees and waits up to 5 more seconds. With
    /// forceAfterTimeout false, survivors of the first phase cause an exception instead of a kill.
    /// The finally block disposes every Process handle, even on an exception or cancellation.
    /// </summary>
    public static async Task StopMumbleClientAsync(CancellationToken cancellationToken, bool forceAfterTimeout = true)
    {
        var processes = Process.GetProcessesByName("mumble");
        try
        {
            foreach (var process in processes)
            {
                // Errors from a process that has already gone or refuses the request are ignored.
                // The wait below decides the outcome.
                try { process.CloseMainWindow(); } catch { }
            }

            var gracefulDeadline = DateTimeOffset.UtcNow.AddSeconds(3);
            // HasExited treats unreadable processes as exited, so a process that cannot be queried
            // cannot hold the loop open.
            while (processes.Any(process => !HasExited(process)) && DateTimeOffset.UtcNow < gracefulDeadline)
                await Task.Delay(100, cancellationToken).ConfigureAwait(false);

            var remaining = processes.Where(process => !HasExited(process)).ToArray();
            if (remaining.Length > 0 && !forceAfterTimeout)
                throw new InvalidOperationException("Mumble đang chạy và không thể đóng an toàn. Hãy chọn Quit Mumble ở khay hệ thống rồi bấm Kết nối Voice lại.");

            foreach (var process in remaining)
            {
                try { process.Kill(entireProcessTree: true); } catch { }
            }

            var forcedDeadline = DateTimeOffset.UtcNow.AddSeconds(5);
            while (processes.Any(process => !HasExited(process)) && DateTimeOffset.UtcNow < forcedDeadline)
                await Task.Delay(100, cancellationToken).ConfigureAwait(false);

            if (processes.Any(process => !HasExited(process)))
                throw new InvalidOperationException("Không thể đóng Mumble để tạo lại phiên Voice sạch");
        }
        finally
        {
            foreach (var process in processes)
                process.Dispose();
        }
    }

    /// <summary>
    /// Synchronous variant that kills without a graceful phase and does not wait for exit. Every
    /// error is swallowed, so it cannot fail its caller.
    /// </summary>
    public static void ForceStopMumbleClient()
    {
        Process[] processes;
        try { processes = Process.GetProcessesByName("mumble"); }
        catch { return; }
        foreach (var process in processes)
        {
            using (process)
            {
                try
                {
                    if (!HasExited(process))
                        process.Kill(entireProcessTree: true);
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// The default entry is always first. Active endpoints follow, sorted case-insensitively by
    /// friendly name. OrderBy buffers the whole source before yielding, so an enumeration failure
    /// adds either all devices or none.
    /// </summary>
    private static IReadOnlyList<AudioDeviceChoice> GetDevices(DataFlow flow)
    {
        var choices = new List<AudioDeviceChoice>
        {
            new(string.Empty, LauncherLocalization.Text("Mặc định của Windows"))
        };
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            choices.AddRange(enumerator.EnumerateAudioEndPoints(flow, DeviceState.Active)
                .Select(device => new AudioDeviceChoice(device.ID, device.FriendlyName))
                .OrderBy(device => device.Name, StringComparer.CurrentCultureIgnoreCase));
        }
        catch
        {
            // Audio device enumeration must never block launching the game; the
            // system default remains available for each direction.
        }
        return choices;
    }

    internal static string MumbleCertificateBackupPath() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "MumbleAutomaticCertificateBackup.p12");

    /// <summary>
    /// Returns true only when it wrote a new backup file, and it never modifies root. It does
    /// nothing when root already holds a non-blank certificate string, when the backup file exists,
    /// or when its folder is missing, because the folder is not created. I/O, access and
    /// cryptographic failures also return false, so certificate trouble never stops voice setup.
    /// Other exceptions propagate.
    /// </summary>
    internal static bool EnsureMumbleCertificate(JsonObject root, string backupPath)
    {
        try
        {
            if (root["certificate"] is JsonValue certificateValue &&
                certificateValue.TryGetValue<string>(out var certificate) &&
                !string.IsNullOrWhiteSpace(certificate))
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(backupPath) || File.Exists(backupPath))
                return false;
            var directory = Path.GetDirectoryName(backupPath);
            if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
                return false;
            File.WriteAllBytes(backupPath, CreateMumbleCertificate());
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
        {
            return false;
        }
    }

    /// <summary>
    /// Generates a fresh 2048-bit RSA key and self-signs with SHA-256 and PKCS#1 padding. The start
    /// date is one day back, so the certificate is already valid on a clock running slightly
    /// behind, and it stays valid for 20 years. It is exported as PKCS#12 bytes including the
    /// private key, with no password argument.
    /// </summary>
    internal static byte[] CreateMumbleCertificate()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest(
            new X500DistinguishedName("CN=Dalrivik Arena Voice"),
            key,
            HashAlgorithmName.SHA256,
            RSASignaturePadding.Pkcs1);
        // Marks the certificate as not a CA with no path-length limit, as a critical extension. A
        // single non-critical enhanced key usage follows.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new("1.3.6.1.5.5.7.3.2") }, false));
        using var certificate = request.CreateSelfSigned(
            DateTimeOffset.UtcNow.AddDays(-1),
            DateTimeOffset.UtcNow.AddYears(20));
        return certificate.Export(X509ContentType.Pfx);
    }

    internal static string ResolveMumbleSettingsPath()
    {
        // Prefer the LocalAppData location; fall back to the roaming location
        // when only that one already holds a settings file instead of
        // creating a second copy.
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var knownFolderPath = Path.Combine(localAppData, "Mumble", "Mumble", "mumble_settings.json");
        var roamingAppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var legacyPath = Path.Combine(roamingAppData, "Mumble", "Mumble", "mumble_settings.json");
        var candidates = new[] { knownFolderPath, legacyPath }
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Example: if only the roaming file exists, the roaming path is returned. If neither file
        // exists, the LocalAppData path is returned, and SaveSettings creates its folder.
        return candidates.FirstOrDefault(File.Exists) ?? candidates[0];
    }

    /// <summary>
    /// A missing file, or JSON whose top level is not an object, yields a fresh object carrying
    /// only settings_version 1. Malformed JSON becomes an InvalidOperationException, which the
    /// retry loop does not catch. Read errors stay IOException and are retried.
    /// </summary>
    private static JsonObject LoadSettings(string path)
    {
        if (!File.Exists(path))
            return new JsonObject { ["settings_version"] = 1 };
        try
        {
            if (JsonNode.Parse(File.ReadAllText(path)) is JsonObject settings)
                return settings;
        }
        catch (JsonException ex)
        {
            throw new InvalidOperationException("Cấu hình Mumble bị lỗi; hãy chạy lại bộ cài launcher", ex);
        }
        return new JsonObject { ["settings_version"] = 1 };
    }

    /// <summary>
    /// Voice keys are applied first, and plugin keys only when an executable path is given. The ui,
    /// misc and update keys then keep Mumble in the tray, make closing quit, skip the audio wizard
    /// and turn off update checks. Using |= rather than || makes every Set run even after an
    /// earlier one reported a change.
    /// </summary>
    internal static bool ApplyLauncherSettings(
        JsonObject root,
        string inputDeviceId,
        string outputDeviceId,
        string? mumbleExecutablePath = null)
    {
        var changed = ApplyManagedVoiceSettings(root, inputDeviceId, outputDeviceId);
        if (!string.IsNullOrWhiteSpace(mumbleExecutablePath))
            changed |= ApplyManagedPluginSettings(root, mumbleExecutablePath);
        // A key that holds a non-object value is replaced by a new empty object.
        var ui = GetOrAddObject(root, "ui", ref changed);
        changed |= Set(ui, "hide_in_tray", true);
        changed |= Set(ui, "quit_behavior", "AlwaysQuit");
        var misc = GetOrAddObject(root, "misc", ref changed);
        changed |= Set(misc, "audio_wizard_has_been_shown", true);
        var update = GetOrAddObject(root, "update", ref changed);
        changed |= Set(update, "check_for_updates", false);
        changed |= Set(update, "check_for_plugin_updates", false);
        return changed;
    }

    /// <summary>
    /// Updates only launcher-owned voice settings and leaves unrelated user
    /// preferences untouched.
    /// </summary>
    internal static bool ApplyManagedVoiceSettings(JsonObject root, string inputDeviceId, string outputDeviceId)
    {
        var changed = false;
        var audio = GetOrAddObject(root, "audio", ref changed);
        changed |= Set(audio, "input_system", "WASAPI");
        changed |= Set(audio, "output_system", "WASAPI");
        changed |= Set(audio, "transmit_mode", "PTT");
        changed |= Set(audio, "transmit_cue_when_ptt", false);
        changed |= Set(audio, "play_mute_cue", false);
        changed |= Set(audio, "mute", true);
        changed |= Set(audio, "volume", VoiceOutputVolume);
        changed |= Set(audio, "loudness", VoiceMicMinLoudness);

        var positional = GetOrAddObject(root, "positional_audio", ref changed);
        changed |= Set(positional, "enable_positional_audio", true);
        changed |= Set(positional, "use_headphone_mode", true);
        // Keep the local speaker position transmitted even if an older
        // settings file disabled it.
        changed |= Set(positional, "transmit_position", true);
        changed |= Set(positional, "minimum_distance", MinimumVoiceDistanceMetres);
        changed |= Set(positional, "maximum_distance", MaximumVoiceDistanceMetres);
        // Only reset minimum_volume when the key is already present.
        changed |= SetOptionalDefaultNumber(positional, "minimum_volume", 0.0);
        changed |= Set(positional, "bloom", VoiceBloom);

        var backend = GetOrAddObject(root, "audio_backend", ref changed);
        // Null ids are written as empty strings.
        changed |= Set(backend, "wasapi_input", inputDeviceId ?? string.Empty);
        return changed | Set(backend, "wasapi_output", outputDeviceId ?? string.Empty);
    }

    /// <summary>
    /// Throws when link.dll cannot be found next to the executable. The found path is made absolute
    /// with forward slashes, and entries are walked over a snapshot of the plugins object. Entries
    /// that are not objects or lack a string path are skipped. Every exile_voice.dll entry is
    /// disabled. Among link.dll entries, only the first whose path equals the launcher path stays
    /// enabled with positional data, and every other one is disabled. Example:
    /// C:/M/plugins/link.dll followed by c:\m\plugins\link.dll are equal, so the first is enabled
    /// and the second disabled.
    /// </summary>
    internal static bool ApplyManagedPluginSettings(JsonObject root, string mumbleExecutablePath)
    {
        var linkPath = Path.GetFullPath(ResolveMumbleLinkPluginPath(mumbleExecutablePath)
            ?? throw new InvalidOperationException("Không tìm thấy Mumble Link plugin; hãy chạy lại bộ cài VNArenaLauncher"))
            .Replace('\\', '/');
        var changed = false;
        var plugins = GetOrAddObject(root, "plugins", ref changed);
        var foundLauncherLink = false;
        foreach (var entry in plugins.ToArray())
        {
            if (entry.Value is not JsonObject plugin)
                continue;
            if (plugin["path"] is not JsonValue pathValue ||
                !pathValue.TryGetValue<string>(out var pluginPath))
            {
                continue;
            }
            var fileName = Path.GetFileName(pluginPath.Replace('/', Path.DirectorySeparatorChar));
            if (fileName.Equals("exile_voice.dll", StringComparison.OrdinalIgnoreCase))
            {
                // Disable the old positional-only DLL instead of deleting a file
                // another tool might still own.
                changed |= Set(plugin, "enabled", false);
                continue;
            }
            if (!fileName.Equals("link.dll", StringComparison.OrdinalIgnoreCase))
                continue;

            // The !foundLauncherLink term keeps at most one matching entry enabled.
            var isLauncherLink = PathsEqual(pluginPath, linkPath) && !foundLauncherLink;
            foundLauncherLink |= isLauncherLink;
            changed |= Set(plugin, "enabled", isLauncherLink);
            changed |= Set(plugin, "positional_data_enabled", isLauncherLink);
            // The launcher's Link plugin is not allowed to monitor the keyboard.
            if (isLauncherLink)
            {
                changed |= Set(plugin, "keyboard_monitoring_allowed", false);
                // Rewrites a matching path into the normalized form, so later runs compare against
                // the same text.
                changed |= Set(plugin, "path", linkPath);
            }
        }
        if (!foundLauncherLink)
        {
            // When no entry matched, a new one is added. Its key is the 40-character lowercase hex
            // SHA-1 of the normalized path's UTF-8 bytes, so the same path always yields the same
            // key.
            var hash = Convert.ToHexString(SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(linkPath)))
                .ToLowerInvariant();
            plugins[hash] = new JsonObject
            {
                ["enabled"] = true,
                ["keyboard_monitoring_allowed"] = false,
                ["path"] = linkPath,
                ["positional_data_enabled"] = true
            };
            changed = true;
        }
        return changed;
    }

    /// <summary>
    /// Returns null for a blank or unresolvable path, or one without a directory. Otherwise it
    /// returns the first candidate that exists. Example: for C:\Mumble\client\mumble.exe it probes
    /// C:\Mumble\client\plugins, then C:\Mumble\client\client\plugins, then C:\Mumble\plugins. The
    /// fourth candidate repeats the first and is removed by Distinct. At a drive root, GetParent is
    /// null, so the same directory is reused and Distinct drops the repeats.
    /// </summary>
    internal static string? ResolveMumbleLinkPluginPath(string? mumbleExecutablePath)
    {
        if (string.IsNullOrWhiteSpace(mumbleExecutablePath))
            return null;
        string fullExecutable;
        try { fullExecutable = Path.GetFullPath(mumbleExecutablePath); }
        catch { return null; }
        var executableDirectory = Path.GetDirectoryName(fullExecutable);
        if (string.IsNullOrWhiteSpace(executableDirectory))
            return null;

        // Mumble's installed layout normally has client plugins in <root>\plugins;
        // a detected root executable can also be launched as <root>\client\mumble.exe.
        var candidates = new[]
        {
            Path.Combine(executableDirectory, "plugins", "link.dll"),
            Path.Combine(executableDirectory, "client", "plugins", "link.dll"),
            Path.Combine(Directory.GetParent(executableDirectory)?.FullName ?? executableDirectory, "plugins", "link.dll"),
            Path.Combine(Directory.GetParent(executableDirectory)?.FullName ?? executableDirectory, "client", "plugins", "link.dll")
        }.Distinct(StringComparer.OrdinalIgnoreCase);
        return candidates.FirstOrDefault(path => File.Exists(path));
    }

    /// <summary>
    /// Normalizes separators, resolves both sides to full paths and compares them
    /// case-insensitively. A path that cannot be resolved counts as unequal.
    /// </summary>
    private static bool PathsEqual(string left, string right)
    {
        try
        {
            var leftPath = Path.GetFullPath(left.Replace('/', Path.DirectorySeparatorChar));
            var rightPath = Path.GetFullPath(right.Replace('/', Path.DirectorySeparatorChar));
            return leftPath.Equals(rightPath, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    internal static bool HasLauncherSettings(string inputDeviceId, string outputDeviceId)
    {
        // Any failure, including corrupt JSON, reports false, so the caller closes Mumble and goes
        // through the full load-apply-save path. A missing file also reports false, because its
        // fresh object lacks the managed keys.
        try { return HasLauncherSettings(LoadSettings(ResolveMumbleSettingsPath()), inputDeviceId, outputDeviceId); }
        catch { return false; }
    }

    /// <summary>
    /// Probes a deep clone, so the writes made by ApplyManagedVoiceSettings never reach the
    /// caller's tree. The result is true when applying the voice settings would change nothing.
    /// </summary>
    internal static bool HasLauncherSettings(JsonObject current, string inputDeviceId, string outputDeviceId)
    {
        if (current.DeepClone() is not JsonObject candidate)
            return false;
        // ApplyManagedVoiceSettings reports no change for values already managed.
        return !ApplyManagedVoiceSettings(candidate, inputDeviceId ?? string.Empty, outputDeviceId ?? string.Empty);
    }

    /// <summary>
    /// True only when the key holds a JSON boolean true. A string "true" or a number fails
    /// TryGetValue and yields false.
    /// </summary>
    internal static bool HasCleanShutdownMarker(JsonObject root)
    {
        var hasQuit = false;
        return root["mumble_has_quit_normally"] is JsonValue quit &&
               quit.TryGetValue(out hasQuit) &&
               hasQuit;
    }

    /// <summary>
    /// Changes only the in-memory tree and returns whether the marker was newly set. Persisting it
    /// needs a separate SaveSettings call.
    /// </summary>
    internal static bool MarkSettingsReadyForLaunch(JsonObject root) =>
        Set(root, "mumble_has_quit_normally", true);

    /// <summary>
    /// Sets changed only when it adds an object and never clears it, so one flag collects results
    /// across calls.
    /// </summary>
    private static JsonObject GetOrAddObject(JsonObject parent, string name, ref bool changed)
    {
        if (parent[name] is JsonObject existing)
            return existing;
        var added = new JsonObject();
        parent[name] = added;
        changed = true;
        return added;
    }

    /// <summary>
    /// Doubles are compared against any stored number readable as double, within 0.0001. Example: a
    /// stored 1.99995 against a desired 2.0 differs by 0.00005, so nothing is written, and a stored
    /// integer 2 also matches. Other types, and stored values that are not numbers, fall through to
    /// DeepEquals. A missing key compares as null and is always written.
    /// </summary>
    private static bool Set<T>(JsonObject parent, string name, T desired)
    {
        var replacement = JsonValue.Create(desired);
        if (desired is double)
        {
            var desiredNumber = Convert.ToDouble(desired, System.Globalization.CultureInfo.InvariantCulture);
            var currentNumber = parent[name] is JsonValue currentValue &&
                currentValue.TryGetValue<double>(out var parsed) ? parsed : (double?)null;
            if (currentNumber.HasValue && Math.Abs(currentNumber.Value - desiredNumber) < 0.0001)
                return false;
        }
        if (JsonNode.DeepEquals(parent[name], replacement))
            return false;
        parent[name] = replacement;
        return true;
    }

    /// <summary>
    /// Skips the write when the key is absent or holds JSON null, because the indexer returns null
    /// in both cases.
    /// </summary>
    private static bool SetOptionalDefaultNumber(JsonObject parent, string name, double desired)
    {
        if (parent[name] is null)
            return false;
        return Set(parent, name, desired);
    }

    private static bool IsMumbleClientRunning()
    {
        // Matches processes by name without extension, and disposes every handle after the check.
        var processes = Process.GetProcessesByName("mumble");
        try { return processes.Any(process => !HasExited(process)); }
        finally
        {
            foreach (var process in processes)
                process.Dispose();
        }
    }

    private static Task StopMumbleGracefullyAsync(CancellationToken cancellationToken) =>
        StopMumbleClientAsync(cancellationToken, forceAfterTimeout: false);

    /// <summary>
    /// Errors from querying a process, such as denied access, count as exited.
    /// </summary>
    private static bool HasExited(Process process)
    {
        try { return process.HasExited; }
        catch { return true; }
    }

    private static readonly JsonSerializerOptions MumbleJsonOptions = new(JsonSerializerOptions.Default)
    {
        WriteIndented = true
    };

    /// <summary>
    /// Creates the folder if needed, writes the indented JSON to a temporary file beside the target
    /// and then moves it over the target. The target is replaced by a move rather than written in
    /// place. The finally block removes the temporary file if the write or move failed. After a
    /// successful move it no longer exists, and exceptions still reach the retry loop.
    /// </summary>
    internal static void SaveSettings(string path, JsonObject root)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The process id plus a 32-digit GUID keeps concurrent writers from sharing a temporary
        // name. Keeping the file in the same folder keeps the move on one volume.
        var temporaryPath = path + $".{Environment.ProcessId}.{Guid.NewGuid():N}.tmp";
        try
        {
            File.WriteAllText(temporaryPath, root.ToJsonString(MumbleJsonOptions));
            File.Move(temporaryPath, path, overwrite: true);
        }
        finally
        {
            try { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); } catch { }
        }
    }
}
