/*
 * Checks HotkeyChordMatcher, which turns key events into HotkeyChordUpdate values naming the
 * action pressed, the action released, and a third flag. The matcher reads time from the now field
 * and asks physicallyDown whether a key is really held. Tests change both fields to drive the
 * stale-key sweep.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Stemtekst.Core.Hotkey;
using Stemtekst.Core.Persistence;

namespace Stemtekst.Core.Tests.Hotkey;

public class HotkeyChordMatcherTests
{
    private static readonly HotkeyChord Dictate = new(HotkeyAction.Dictate, new HotkeyBinding(["Ctrl", "Space"]));
    private static readonly HotkeyChord Translate = new(HotkeyAction.Translate, new HotkeyBinding(["Ctrl", "Shift", "Space"]));

    private long now;
    private readonly HashSet<string> physicallyDown = [];

    /// <summary>
    /// The 1000 passed here is the value the sweep test moves now to, after which held keys are
    /// swept.
    /// </summary>
    private HotkeyChordMatcher Matcher(params HotkeyChord[] chords) =>
        new(chords, () => this.now, NullLogger.Instance, 1000, this.physicallyDown.Contains);

    [Fact]
    public void ChordPressedAndReleasedSuppressingOnlyItsNonModifier()
    {
        var m = this.Matcher(Dictate, Translate);

        Assert.Equal(new HotkeyChordUpdate(null, null, false), m.Observe("Ctrl", true));
        // The third field is true only for Space's events, the chord's non-modifier key; Ctrl's
        // events pass with false.
        Assert.Equal(new HotkeyChordUpdate(HotkeyAction.Dictate, null, true), m.Observe("Space", true));
        // Auto-repeat presses nothing new but is still marked true.
        Assert.Equal(new HotkeyChordUpdate(null, null, true), m.Observe("Space", true)); // auto-repeat
        Assert.Equal(new HotkeyChordUpdate(null, HotkeyAction.Dictate, true), m.Observe("Space", false));
        Assert.Equal(new HotkeyChordUpdate(null, null, false), m.Observe("Ctrl", false));
        Assert.Null(m.MatchedAction);
    }

    [Fact]
    public void ChordChangingToAnotherReleasesOldAndPressesNew()
    {
        var m = this.Matcher(Dictate, Translate);
        m.Observe("Ctrl", true);
        m.Observe("Space", true);

        var update = m.Observe("Shift", true);

        // Adding Shift turns Ctrl+Space into Ctrl+Shift+Space, so one update releases Dictate and
        // presses Translate. Shift's own event gets false.
        Assert.Equal(new HotkeyChordUpdate(HotkeyAction.Translate, HotkeyAction.Dictate, false), update);
        Assert.Equal(HotkeyAction.Translate, m.MatchedAction);
    }

    [Fact]
    public void SweepDropsStaleKeysOnlyWhenNotPhysicallyDown()
    {
        var m = this.Matcher(Dictate);
        m.Observe("Ctrl", true);
        m.Observe("Space", true);
        // Ctrl is reported as really held, so the sweep keeps it and drops only Space.
        this.physicallyDown.Add("Ctrl");
        this.now = 1000;

        // Space's key up was lost; Ctrl is really still held.
        Assert.Equal(new HotkeyChordUpdate(null, HotkeyAction.Dictate, false), m.SweepStaleAndEvaluate());
        // With Space forgotten, pressing it again presses Dictate anew instead of being treated as
        // auto-repeat.
        Assert.Equal(HotkeyAction.Dictate, m.Observe("Space", true).Pressed);
    }

    [Fact]
    public void SetChordsReevaluatesHeldKeys()
    {
        var m = this.Matcher(Dictate);
        m.Observe("Ctrl", true);
        m.Observe("Shift", true);
        m.Observe("Space", true);

        // SetChords checks the keys already held against the new set: Ctrl+Shift+Space presses
        // Translate and releases nothing.
        var update = m.SetChords([Translate]);

        Assert.Equal(new HotkeyChordUpdate(HotkeyAction.Translate, null, false), update);
    }
}
