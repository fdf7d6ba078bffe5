/*
 * Checks how screen recorders are recognised and when software rendering switches: a name policy
 * matching known recorder file names, a registry of process ids whose Observe calls return true
 * only when rendering must flip, and the controller's scan of processes already running when it
 * starts.
 */
using System.Diagnostics;
using TheIsleOverlay.App;

namespace TheIsleOverlay.Tests;

public sealed class CaptureCompatibilityTests
{
    [Fact]
    public async Task RecorderAlreadyRunningTurnsSoftwareRenderingOnAtStart()
    {
        // The stand-in recorder is a Linux binary renamed like OBS. WMI is absent here, so this is
        // the start-up enumeration path alone.
        if (!OperatingSystem.IsLinux()) return;
        var folder = Directory.CreateTempSubdirectory();
        var recorder = Path.Combine(folder.FullName, "obs64");
        File.Copy("/bin/sleep", recorder);
        using var process = Process.Start(recorder, "30")!;
        try
        {
            using var controller = new CaptureCompatibilityRenderingController();
            controller.Start();
            // Polls for up to 200 × 50 ms, ten seconds.
            for (var i = 0; i < 200 && !controller.IsActive; i++)
                await Task.Delay(50);
            Assert.True(controller.IsActive);
        }
        finally
        {
            process.Kill();
            process.WaitForExit();
            folder.Delete(true);
        }
    }

    [Fact]
    public void RecordersAreKnownByFileStemInAnyCase()
    {
        Assert.True(CaptureCompatibilityPolicy.IsKnownRecorder("OBS64.EXE"));
        Assert.True(CaptureCompatibilityPolicy.IsKnownRecorder(" Streamlabs Desktop.exe "));
        Assert.True(CaptureCompatibilityPolicy.IsKnownRecorder("tools/bdcam"));
        // A bare "obs" and a name with a trailing ".old" are not recognised, because the whole
        // file stem must match.
        Assert.False(CaptureCompatibilityPolicy.IsKnownRecorder("obs"));
        Assert.False(CaptureCompatibilityPolicy.IsKnownRecorder("obs64.exe.old"));
        Assert.False(CaptureCompatibilityPolicy.IsKnownRecorder(" "));
        Assert.False(CaptureCompatibilityPolicy.IsKnownRecorder(null));
    }

    [Fact]
    public void RenderingFlipsOnlyWithTheFirstRecorderAndTheLast()
    {
        var registry = new CaptureProcessRegistry();
        Assert.True(registry.ObserveStarted(10, "obs64.exe"));
        Assert.False(registry.ObserveStarted(11, "Bandicam.exe"));
        Assert.False(registry.ObserveStarted(13, "OBS64.EXE"));
        Assert.False(registry.ObserveStarted(12, "notepad.exe"));
        // Process id 0 is ignored.
        Assert.False(registry.ObserveStarted(0, "obs64.exe"));
        Assert.Equal(["Bandicam.exe", "obs64.exe"], registry.ActiveNames);

        // Rendering stays on while pids 11 and 13 remain; only the start of game.exe under pid 11
        // removes the last recorder, and that call returns true.
        Assert.False(registry.ObserveStopped(10));
        Assert.False(registry.ObserveStopped(13));
        // Pid 11 now belongs to another program: the stale recorder entry must not keep software
        // rendering on.
        Assert.True(registry.ObserveStarted(11, "game.exe"));
        Assert.False(registry.IsActive);
        Assert.False(registry.ObserveStopped(11));
    }
}
