// Part of the stand-in for the project's API server (see Program.cs).
using System.IO.Compression;
using System.Security.Cryptography;

namespace TheIsleOverlay.StubBackend;

/// <summary>
/// The mod engine pack offered at api/v1/launcher/mod-engine: a pack file as given, or a folder
/// (dalrivik-mods.cjs, runtime/node.exe) zipped the way the launcher unpacks it. Read once at
/// start, so the offered SHA-256 always matches the bytes served.
/// </summary>
internal sealed record EnginePack(byte[] Bytes, string Sha256)
{
    internal static EnginePack? Load(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        byte[] bytes;
        if (Directory.Exists(path))
        {
            using var zip = new MemoryStream();
            ZipFile.CreateFromDirectory(path, zip, CompressionLevel.Optimal, includeBaseDirectory: false);
            bytes = zip.ToArray();
        }
        else
        {
            bytes = File.ReadAllBytes(path);
        }
        return new EnginePack(bytes, Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant());
    }
}
