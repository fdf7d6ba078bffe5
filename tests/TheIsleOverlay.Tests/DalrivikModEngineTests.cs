/*
 * Runs DalrivikModEngine and DalrivikEnginePack inside a temp root: the constructor points the
 * static ProgramDirectory and UserDirectory there, WritePack zips the engine script, a node
 * launcher and one mod file into the pack, and WriteLoose sets up a loose engine folder instead.
 * The tests check that the pack is unpacked again only when it changes, that RunAsync passes on
 * events and returns the result, returns null when there is none, and kills the engine on cancel,
 * and that EnsureLatestAsync installs a download only when its SHA-256 matches.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using TheIsleOverlay.App;
using Xunit;

namespace TheIsleOverlay.Tests;

/// <summary>
/// Runs the engine against stubs/mod-engine/dalrivik-mods.cjs with a runtime/node.exe that is a
/// shell script exec-ing `node` from PATH (Linux CI: the nodejs package).
/// </summary>
public sealed class DalrivikModEngineTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("dalrivik-engine-").FullName;

    public DalrivikModEngineTests()
    {
        // These directories are static, so every test instance points them at its own root.
        DalrivikModEngine.ProgramDirectory = Path.Combine(_root, "program");
        DalrivikModEngine.UserDirectory = Path.Combine(_root, "user");
        Directory.CreateDirectory(DalrivikModEngine.ProgramDirectory);
    }

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public void EnsureReadyUnpacksThePackOnceAndAgainWhenItChanges()
    {
        var pack = WritePack();
        var unpacked = DalrivikModEngine.EnsureReady();
        Assert.True(File.Exists(Path.Combine(unpacked, "dalrivik-mods.cjs")));
        Assert.True(File.Exists(Path.Combine(unpacked, "runtime", "node.exe")));

        var marker = Path.Combine(unpacked, "marker");
        File.WriteAllText(marker, "");
        // The marker survives, so a second call with an unchanged pack reuses the folder without
        // unpacking again.
        Assert.Equal(unpacked, DalrivikModEngine.EnsureReady());
        Assert.True(File.Exists(marker));

        // A newer write time on the pack makes the next call unpack afresh, which removes the
        // marker.
        File.SetLastWriteTimeUtc(pack, DateTime.UtcNow.AddMinutes(1));
        DalrivikModEngine.EnsureReady();
        Assert.False(File.Exists(marker));
    }

    [Fact]
    public async Task RunAsyncInstallRelaysEventsAndReturnsTheResult()
    {
        WritePack();
        var target = Path.Combine(_root, "game");
        var events = new List<DalrivikModEvent?>();

        var result = await DalrivikModEngine.RunAsync("install", target, events.Add, CancellationToken.None);

        Assert.True(result?.Ok, result?.Message);
        // A note event carries the installed file's relative path, built with this platform's
        // separator.
        Assert.Contains(events, e => e?.Type == "note" && e.Message == Path.Combine("Species", "rex.pak"));
        // The last event that is not a note reports progress 1, complete.
        Assert.Equal(1, events.Last(e => e?.Type != "note")!.Progress);
    }

    [Fact]
    public async Task RunAsyncScriptEndingWithoutResultGivesNull()
    {
        // The plain log line is not JSON and the script exits with code 3 without a result, so the
        // only event expected is the note, and RunAsync returns null.
        WriteLoose("""
            console.log('warming up');
            console.log(JSON.stringify({ type: 'note', message: 'half' }));
            process.exit(3);
            """);
        var events = new List<DalrivikModEvent?>();

        Assert.Null(await DalrivikModEngine.RunAsync("install", null, events.Add, CancellationToken.None));
        Assert.Equal("half", Assert.Single(events)!.Message);
    }

    [Fact]
    public async Task RunAsyncCancellationKillsTheEngine()
    {
        WriteLoose("""
            console.log(JSON.stringify({ type: 'pid', message: String(process.pid) }));
            setInterval(() => {}, 1000);
            """);
        using var cancel = new CancellationTokenSource();
        var pid = 0;

        // The handler cancels on the first event; the 30-second WaitAsync makes a hang fail the
        // test instead of blocking it.
        var result = await DalrivikModEngine.RunAsync("install", null, e =>
        {
            pid = int.Parse(e!.Message!);
            cancel.Cancel();
        }, cancel.Token).WaitAsync(TimeSpan.FromSeconds(30));

        Assert.Null(result);
        // GetProcessById throws ArgumentException when no process has that id, which shows the
        // engine was killed.
        Assert.Throws<ArgumentException>(() => Process.GetProcessById(pid));
    }

    [Fact]
    public async Task EnsureLatestAsyncSwapsInAVerifiedPackAndKeepsItOnAHashMismatch()
    {
        var packSource = Path.Combine(_root, "served.pack");
        File.WriteAllBytes(packSource, File.ReadAllBytes(WritePack()));
        // WritePack already put the pack here; appending makes the installed pack differ from the
        // served copy.
        File.AppendAllText(Path.Combine(DalrivikModEngine.ProgramDirectory, DalrivikModEngine.PackFileName), "old");
        var sha = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(packSource)));
        var port = FreePort();
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        _ = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                var context = await server.GetContextAsync();
                // The manifest route gives a version, a relative url and the hash; every other
                // path serves the pack bytes.
                var body = context.Request.Url!.AbsolutePath == "/api/v1/launcher/mod-engine"
                    ? System.Text.Encoding.UTF8.GetBytes($$"""{"version":"2","url":"files/engine.pack","sha256":"{{sha}}"}""")
                    : File.ReadAllBytes(packSource);
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });

        await DalrivikEnginePack.EnsureLatestAsync($"http://127.0.0.1:{port}", CancellationToken.None);
        Assert.Equal(File.ReadAllBytes(packSource), File.ReadAllBytes(DalrivikModEngine.PackPath));

        sha = new string('0', 64);
        File.AppendAllText(packSource, "tampered");
        await Assert.ThrowsAsync<InvalidDataException>(() => DalrivikEnginePack.EnsureLatestAsync($"http://127.0.0.1:{port}", CancellationToken.None));
        // A rejected download leaves the installed pack as it was and no temporary file beside it,
        // so the folder holds only the pack.
        Assert.NotEqual(File.ReadAllBytes(packSource), File.ReadAllBytes(DalrivikModEngine.PackPath));
        Assert.Single(Directory.GetFiles(DalrivikModEngine.ProgramDirectory));
    }

    /// <summary>Zips the stand-in engine, node launcher and one mod file into the program folder.</summary>
    private string WritePack()
    {
        var staging = Path.Combine(_root, "pack-staging");
        Directory.CreateDirectory(Path.Combine(staging, "mods", "Species"));
        File.Copy(StandInScript(), Path.Combine(staging, "dalrivik-mods.cjs"), true);
        File.WriteAllText(Path.Combine(staging, "mods", "Species", "rex.pak"), "skin");
        WriteNodeLauncher(staging);
        var pack = Path.Combine(DalrivikModEngine.ProgramDirectory, DalrivikModEngine.PackFileName);
        // ZipFile.CreateFromDirectory throws if the target file exists, so any earlier pack is
        // deleted first.
        File.Delete(pack);
        ZipFile.CreateFromDirectory(staging, pack);
        return pack;
    }

    private void WriteLoose(string script)
    {
        // No pack is written in the tests that use this, so RunAsync runs the script in this loose
        // folder.
        var loose = Path.Combine(DalrivikModEngine.ProgramDirectory, DalrivikModEngine.LooseDirectoryName);
        Directory.CreateDirectory(loose);
        File.WriteAllText(Path.Combine(loose, "dalrivik-mods.cjs"), script);
        WriteNodeLauncher(loose);
    }

    private static void WriteNodeLauncher(string engineDirectory)
    {
        var launcher = Path.Combine(engineDirectory, "runtime", "node.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(launcher)!);
        // node.exe is a shell script that runs node from PATH; outside Windows it needs the
        // owner's execute bit to start.
        File.WriteAllText(launcher, "#!/bin/sh\nexec node \"$@\"\n");
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(launcher, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    private static string StandInScript()
    {
        // Walks up from the test output folder until a stubs/mod-engine/dalrivik-mods.cjs is
        // found.
        for (var directory = new DirectoryInfo(AppContext.BaseDirectory); directory is not null; directory = directory.Parent)
        {
            var script = Path.Combine(directory.FullName, "stubs", "mod-engine", "dalrivik-mods.cjs");
            if (File.Exists(script)) return script;
        }
        throw new FileNotFoundException("stubs/mod-engine/dalrivik-mods.cjs not found above the test output.");
    }

    /// <summary>
    /// Binding port 0 lets the system choose a free port, which is then released for the
    /// HttpListener.
    /// </summary>
    private static int FreePort()
    {
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
