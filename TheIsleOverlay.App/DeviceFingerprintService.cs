/*
 * Builds a per-machine fingerprint made of two lowercase SHA-256 hex digests. One comes from
 * hardware identifiers read from the registry and WMI. The other comes from a random install id
 * kept under the current user's registry key. The pair is computed once, on the first read of
 * Current, and reused for the rest of the process. Each lookup catches its own exceptions and
 * returns an empty string, so a denied key or a failed WMI query only drops that component from
 * the hardware hash.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace TheIsleOverlay.App;

public sealed record DeviceFingerprint(string HardwareHash, string InstallHash);

public static class DeviceFingerprintService
{
    private const string RegistryPath = @"Software\TelleLia";
    private const string RegistryValue = "InstallId";
    /// <summary>
    /// Lazy runs Create on the first access to Current, and the default Lazy mode lets only one
    /// thread run it even when several read Current at the same time.
    /// </summary>
    private static readonly Lazy<DeviceFingerprint> Cached = new(Create);
    public static DeviceFingerprint Current => Cached.Value;

    private static DeviceFingerprint Create()
    {
        string installId = GetOrCreateInstallId();
        var components = new[]
        {
            ReadRegistry(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Cryptography", "MachineGuid"),
            QueryWmi("Win32_ComputerSystemProduct", "UUID"),
            QueryWmi("Win32_Processor", "ProcessorId"),
            QueryWmi("Win32_LogicalDisk", "VolumeSerialNumber", "DeviceID='C:'"),
        }.Where(value => !string.IsNullOrWhiteSpace(value)).Select(value => value.Trim().ToUpperInvariant()).ToArray();
        // If every source came back empty, the machine name becomes the only component, so the
        // hardware hash is still computed from a non-empty input.
        if (components.Length == 0)
        {
            components = [Environment.MachineName.ToUpperInvariant()];
        }
        // The two different prefixes mean the hardware hash and the install hash are always taken
        // over different input strings.
        return new DeviceFingerprint(Hash("vn-arena-hardware-v1|" + string.Join('|', components)), Hash("vn-arena-install-v1|" + installId));
    }

    private static string GetOrCreateInstallId()
    {
        try
        {
            using RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryPath, true)!;
            // A stored value is reused only if it parses as a GUID, and any other value is
            // overwritten. The "N" format gives 32 hex digits with no hyphens.
            if (Guid.TryParse(key?.GetValue(RegistryValue)?.ToString(), out Guid existing)) return existing.ToString("N");
            string created = Guid.NewGuid().ToString("N");
            key?.SetValue(RegistryValue, created, RegistryValueKind.String);
            return created;
        }
        catch
        {
            // When the registry cannot be used, a new id is made and nothing is stored, so the
            // install hash changes on every process start.
            return Guid.NewGuid().ToString("N");
        }
    }

    private static string ReadRegistry(RegistryHive hive, string path, string value)
    {
        try
        {
            // The 64-bit registry view is requested explicitly, so a 32-bit process still reads
            // the 64-bit MachineGuid rather than a redirected key.
            using var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
            using var key = baseKey.OpenSubKey(path);
            return key?.GetValue(value)?.ToString() ?? string.Empty;
        }
        catch { return string.Empty; }
    }

    private static string QueryWmi(string className, string property, string? where = null)
    {
        try
        {
            string query = $"SELECT {property} FROM {className}{(where is null ? string.Empty : " WHERE " + where)}";
            using var searcher = new System.Management.ManagementObjectSearcher(query);
            var values = new List<string>();
            foreach (System.Management.ManagementObject entry in searcher.Get())
            {
                string value = entry[property]?.ToString()?.Trim() ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(value)) values.Add(value);
                entry.Dispose();
            }
            // WMI can return several instances, for example one per processor. Sorting them
            // case-insensitively keeps the joined string the same whatever order WMI enumerates
            // them in.
            return string.Join(",", values.Order(StringComparer.OrdinalIgnoreCase));
        }
        catch { return string.Empty; }
    }

    /// <summary>
    /// Returns 64 lowercase hex characters computed over the UTF-8 bytes of the value.
    /// </summary>
    private static string Hash(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
}
