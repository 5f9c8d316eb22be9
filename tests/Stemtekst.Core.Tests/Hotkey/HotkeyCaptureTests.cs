/*
 * Feeds HotkeyCaptureSession key events one at a time and checks the snapshots it reports. Also
 * checks the mapping between virtual-key codes and HotkeyKeyToken names, and
 * SilentUnhookHeuristic's tick arithmetic across the 32-bit wrap.
 */
using Stemtekst.Core.Hotkey;

namespace Stemtekst.Core.Tests.Hotkey;

public class HotkeyCaptureTests
{
    [Fact]
    public void SessionCommitsLargestChordOnFirstKeyUp()
    {
        var session = new HotkeyCaptureSession();

        // Observe returns true only when the snapshot changes, so a key up with nothing held
        // reports nothing.
        Assert.False(session.Observe("A", false, out _)); // stray key up
        Assert.True(session.Observe("Ctrl", true, out _));
        Assert.False(session.Observe("Ctrl", true, out _)); // auto-repeat
        Assert.True(session.Observe("Alt", true, out _));
        Assert.True(session.Observe("F9", true, out var live));
        Assert.Equal(new HotkeyCaptureSnapshot(true, false, true, false, "F9", false, false), live);

        // The first key up commits the largest chord held, Ctrl+Alt+F9. It stays the same even
        // though Alt's release is what triggers the commit; only the sixth field turns true.
        Assert.True(session.Observe("Alt", false, out var commit));
        Assert.Equal(new HotkeyCaptureSnapshot(true, false, true, false, "F9", true, false), commit);
        // After the commit the remaining key ups are ignored.
        Assert.False(session.Observe("F9", false, out _));
    }

    [Fact]
    public void CancelReportsCancelledAndResets()
    {
        var session = new HotkeyCaptureSession();
        session.Observe("Ctrl", true, out _);

        Assert.True(session.Cancel().Cancelled);
        // Cancel resets the session, so Ctrl's later key up no longer counts.
        Assert.False(session.Observe("Ctrl", false, out _));
    }

    [Fact]
    public void KeyTokensMapBothWays()
    {
        (int Vk, string Token)[] pairs = [(0xA3, "Ctrl"), (0x10, "Shift"), (0x12, "Alt"), (0x5C, "Win"), (0x20, "Space"), ('K', "K"), (0x87, "F24")];
        foreach (var (vk, token) in pairs)
        {
            Assert.True(HotkeyKeyToken.TryFromVirtualKey(vk, out var got));
            Assert.Equal(token, got);
        }

        Assert.False(HotkeyKeyToken.TryFromVirtualKey(0x1B, out _));
        // One token can stand for more than one code; TryFromVirtualKey maps each of those codes
        // back to the same token.
        Assert.Equal([0xA2, 0xA3], HotkeyKeyToken.VirtualKeysFor("Ctrl"));
        Assert.Equal(['K'], HotkeyKeyToken.VirtualKeysFor("K"));
        Assert.Equal([0x78], HotkeyKeyToken.VirtualKeysFor("F9"));
    }

    [Fact]
    public void SilentUnhookSurvivesTickWrap()
    {
        // lastInput sits 999 below uint.MaxValue. In unsigned arithmetic, 1000 minus it wraps to
        // 1000 + 2^32 − 4294966296 = 2000.
        uint lastInput = uint.MaxValue - 999;
        uint nowTick = 1000;

        Assert.Equal(2000u, SilentUnhookHeuristic.InputAgeMs(lastInput, nowTick));
        // Each of these cases changes one argument from the true one. With the last argument at
        // 1000, the 2000 ms input age is no longer below it; with the second at exactly 300_000,
        // it is no longer past the fifth. Either change gives false.
        Assert.True(SilentUnhookHeuristic.ShouldSuspect(0, 300_001, lastInput, nowTick, 300_000, 5000));
        Assert.False(SilentUnhookHeuristic.ShouldSuspect(0, 300_001, lastInput, nowTick, 300_000, 1000));
        Assert.False(SilentUnhookHeuristic.ShouldSuspect(0, 300_000, lastInput, nowTick, 300_000, 5000));
    }
}
