/*
 * Tests ThirdPartyHudPolicy and HudGuardRules. It covers when a process counts as a known HUD
 * rather than this launcher, how session rules normalise and merge names and hashes, when loaded
 * libraries mean packet capture, and when a window counts as an overlay that persists over the
 * game. Self stands for this launcher: pid 100, a path and a hash.
 */
using System.Windows;
using TheIsleOverlay.App;
using static TheIsleOverlay.App.ThirdPartyHudPolicy;

namespace TheIsleOverlay.Tests;

public sealed class HudGuardTests
{
    private static readonly HudGuardRules Default = HudGuardRules.Default;
    private static readonly LauncherSelfIdentity Self = new(100, "/opt/dalrivik/launcher.exe", Hash('s'));

    /// <summary>
    /// 64 copies of one character, the length of a hex SHA-256.
    /// </summary>
    private static string Hash(char c) => new(c, 64);

    /// <summary>
    /// Only the name, hash and pid are set; the other fields are placeholders.
    /// </summary>
    private static LauncherProcessIdentity Process(string name, int pid, string? sha = null) =>
        new(name, sha!, "unknown", null!, pid, null);

    private static LauncherSecuritySession Session() =>
        new("s", "n", 1, DateTimeOffset.UtcNow.AddMinutes(5), "ed25519", "d", [], [], [], [], []);

    [Fact]
    public void KnownHudIsFlaggedByNameOrRuleHashButNeverThisLauncher()
    {
        var radar = Process("TheIsleRadar", 7, Hash('f'));
        Assert.True(IsKnownHud(radar, Default, Self));
        // The process counts as self, and so never as a HUD, in each of these cases: it has this
        // launcher's pid; its path is this launcher's path once '..' is resolved; its hash equals
        // this launcher's hash when case is ignored; or its file metadata names "cyrovio
        // launcher", even with leading spaces.
        Assert.False(IsKnownHud(radar with { ProcessId = 100 }, Default, Self));
        Assert.False(IsKnownHud(radar with { ProcessPath = "/opt/dalrivik/../dalrivik/launcher.exe" }, Default, Self));
        Assert.False(IsKnownHud(radar with { Sha256 = Hash('S') }, Default, Self));
        var metadata = new ExecutableFileMetadata(default, default, default, 1, null, "  cyrovio launcher");
        Assert.False(IsKnownHud(radar with { FileMetadata = metadata }, Default, Self));

        // "tellelia.exe" is both an own name and a HUD name: the bare name means "self" only while
        // nothing else about the file could be read.
        var tellelia = Process("TelleLia.exe", 8);
        Assert.False(IsKnownHud(tellelia, Default, Self));
        Assert.True(IsKnownHud(tellelia with { Sha256 = Hash('f') }, Default, Self));

        // Session hashes are trimmed and "short" is dropped. Hash A then flags even notepad.exe
        // under these rules, but not under the defaults.
        var rules = HudGuardRules.FromSession(Session() with { Hashes = [" " + Hash('A') + " ", "short"] });
        Assert.True(IsKnownHud(Process("notepad.exe", 9, Hash('A')), rules, Self));
        Assert.False(IsKnownHud(Process("notepad.exe", 9, Hash('A')), Default, Self));
    }

    [Fact]
    public void SessionRulesMergeNormalisedNamesAndNeedBothSwitches()
    {
        var session = Session() with
        {
            ProcessNames = ["Radar2", "dir/Radar2.EXE"],
            Hashes = [Hash('B'), Hash('b'), "short"],
            HudProcessNames = [" ", "HudX"],
            OverlayAllowlist = ["MyOverlay"],
            CaptureAllowlist = ["Sniffer.exe"],
        };
        // Names are lowercased, lose any directory, gain ".exe" and are de-duplicated, and blanks
        // are dropped. ProcessNames and HudProcessNames merge into one list. Hashes are lowercased
        // and de-duplicated, and a wrong length is dropped, so B and b become one entry.
        var rules = HudGuardRules.FromSession(session);

        Assert.True(rules.Enabled);
        Assert.Equal(["radar2.exe", "hudx.exe"], rules.HudProcessNames);
        Assert.Equal([Hash('b')], rules.HudHashes);
        Assert.True(IsHudProcessName("RADAR2", rules));
        Assert.False(IsHudProcessName("RADAR2", Default));
        Assert.True(IsOverlayAllowlisted("myoverlay.exe", rules));
        Assert.True(IsCaptureAllowlisted("SNIFFER", rules));
        // Turning off either switch disables the rules.
        Assert.False(HudGuardRules.FromSession(session with { Enabled = false }).Enabled);
        Assert.False(HudGuardRules.FromSession(session with { HudGuardEnabled = false }).Enabled);
    }

    [Fact]
    public void PacketCaptureIsTheCaptureLibraryOutsideTheAllowlist()
    {
        // Libraries match by file name, ignoring case and directory. A longer name such as
        // "wpcap.dll.bak" does not match.
        Assert.True(LoadsCaptureLibrary(["kernel32.dll", "/npcap/WPCAP.DLL"]));
        Assert.True(LoadsCaptureLibrary(["Packet.dll"]));
        Assert.False(LoadsCaptureLibrary(["wpcap.dll.bak", "kernel32.dll"]));
        Assert.True(IsCaptureAllowlisted("NpcapHelper", Default));
        Assert.False(IsCaptureAllowlisted("wireshark.exe", Default));

        // The server files each kind under its own detection type; a nameless process still reads.
        var nameless = Process(null!, 5);
        var now = DateTimeOffset.UtcNow;
        Assert.Equal("packet_capture", new HudGuardSignal("k", HudGuardSignalKind.PacketCapture, nameless, now).DetectionType);
        Assert.Equal("second_hud", new HudGuardSignal("k", HudGuardSignalKind.KnownHud, nameless, now).DetectionType);
        var overlay = new HudGuardSignal("k", HudGuardSignalKind.OverlayWindow, nameless, now);
        Assert.Equal(("overlay_window", "Another overlay is drawn over the game window: unknown.exe"), (overlay.DetectionType, overlay.ReasonEn));
    }

    [Fact]
    public void OverlayCountsOnlyWhenTopmostClickThroughOverTheGameAndPersisted()
    {
        const int overlay = 0x8 | 0x20 | 0x80000;
        var game = new Rect(0, 0, 1920, 1080);
        var window = new Rect(100, 100, 400, 300);

        // The 0x80000 or 0x200000 bit counts only together with both 0x8 and 0x20.
        Assert.True(HasOverlayStyle(0x8 | 0x20 | 0x200000));
        Assert.False(HasOverlayStyle(0x8 | 0x20));
        Assert.False(HasOverlayStyle(0x20 | 0x80000));
        // The same window stops being a candidate when the first flag is false or when either of
        // the next two is true.
        Assert.True(IsOverlayCandidate("radar.exe", overlay, true, false, false, window, game, Default));
        Assert.False(IsOverlayCandidate("radar.exe", overlay, false, false, false, window, game, Default));
        Assert.False(IsOverlayCandidate("radar.exe", overlay, true, true, false, window, game, Default));
        Assert.False(IsOverlayCandidate("radar.exe", overlay, true, false, true, window, game, Default));
        // Discord and the NVIDIA overlay are allowlisted by default, and a window with no process
        // name never counts.
        Assert.False(IsOverlayCandidate("Discord", overlay, true, false, false, window, game, Default));
        Assert.False(IsOverlayCandidate("NVIDIA GeForce Overlay.exe", overlay, true, false, false, window, game, Default));
        Assert.False(IsOverlayCandidate(null, overlay, true, false, false, window, game, Default));

        // Both sides of the overlap must reach 32.
        Assert.True(OverlapsGame(new Rect(1888, 1048, 400, 300), game));
        Assert.False(OverlapsGame(new Rect(1900, 100, 400, 300), game));
        Assert.False(OverlapsGame(new Rect(0, 1070, 400, 300), game));
        Assert.False(OverlapsGame(window, Rect.Empty));

        var seen = DateTimeOffset.UtcNow;
        // Exactly 5 seconds after first being seen counts as persisted; 4.9 seconds does not.
        Assert.True(OverlayPersisted(seen, seen.AddSeconds(5)));
        Assert.False(OverlayPersisted(seen, seen.AddSeconds(4.9)));
    }
}
