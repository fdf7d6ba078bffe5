using System.IO;
using System.Text.Json;

namespace TheIsleOverlay.App;

/// <summary>
/// MonsterSettings as JSON in the per-user VNArenaLauncher folder. The launcher and the overlay
/// process both read it, so writes replace the file whole and a reader never sees half of one.
/// </summary>
internal sealed class MonsterSettingsStore
{
    private readonly string _path;

    public MonsterSettingsStore(string? path = null)
    {
        _path = string.IsNullOrWhiteSpace(path)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VNArenaLauncher", "settings.json")
            : Path.GetFullPath(path);
    }

    /// <summary>The stored settings; a missing, unreadable or corrupt file gives the defaults.</summary>
    public MonsterSettings Load()
    {
        try
        {
            return File.Exists(_path)
                ? JsonSerializer.Deserialize<MonsterSettings>(File.ReadAllText(_path)) ?? new MonsterSettings()
                : new MonsterSettings();
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException or JsonException)
        {
            return new MonsterSettings();
        }
    }

    /// <summary>False when the file could not be written; the caller keeps its settings in memory.</summary>
    public bool Save(MonsterSettings settings)
    {
        // A unique temporary file, then a replacing move, as RemoteEntitySessionCache does.
        var temporaryPath = _path + $".{Environment.ProcessId}.{Guid.NewGuid():N}.tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(settings));
            File.Move(temporaryPath, _path, overwrite: true);
            return true;
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
        {
            return false;
        }
        finally
        {
            // After a successful move the temporary file is gone; this only removes leftovers.
            try { File.Delete(temporaryPath); } catch { /* ignore cleanup failures */ }
        }
    }
}
