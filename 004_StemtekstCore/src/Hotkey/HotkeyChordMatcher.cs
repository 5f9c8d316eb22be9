/*
 * Keeps the set of held key tokens, each with the time it was last seen down, and after every
 * change picks the first configured chord whose keys equal that set exactly. Key events, chord
 * replacement and the stale sweep each return the action that began and the action that ended, if
 * any. Key events also say whether the key itself should be swallowed.
 */
using Microsoft.Extensions.Logging;

namespace Stemtekst.Core.Hotkey;

/// <summary>
/// Turns key events into chord presses and releases. Called from the hook thread and the sweep
/// timer, so all state sits behind one lock.
/// </summary>
public sealed class HotkeyChordMatcher(
    IReadOnlyList<HotkeyChord> chords,
    Func<long> nowMs,
    ILogger log,
    long staleKeyMs,
    Func<string, bool> isKeyPhysicallyDown)
{
    private readonly Lock gate = new();
    /// <summary>
    /// Each token maps to nowMs of its latest key down. Auto-repeat refreshes that time, so a key
    /// held steadily does not look stale to the sweep.
    /// </summary>
    private readonly Dictionary<string, long> held = new(StringComparer.Ordinal);
    private IReadOnlyList<HotkeyChord> chords = chords;
    /// <summary>
    /// The chord that exactly matches the held keys, or null when none does.
    /// </summary>
    private HotkeyChord? matched;

    public HotkeyAction? MatchedAction
    {
        get { using (this.gate.EnterScope()) { return this.matched?.Action; } }
    }

    public HotkeyChordUpdate Observe(string token, bool isDown)
    {
        using (this.gate.EnterScope())
        {
            if (isDown)
            {
                bool repeat = this.held.ContainsKey(token);
                this.held[token] = nowMs();
                if (repeat)
                {
                    // Auto-repeat of the chord's key is still swallowed, or the app would get it.
                    return new HotkeyChordUpdate(null, null, IsSuppressedKey(this.matched, token));
                }

                var (pressed, released) = this.Evaluate();
                // Checked against the match just computed, so the key that completes a chord is
                // itself swallowed.
                return new HotkeyChordUpdate(pressed, released, IsSuppressedKey(this.matched, token));
            }

            // The key up belongs with the key down we swallowed, even though it ends the match.
            HotkeyChord? before = this.matched;
            // Removing a token that was never held is harmless. If the match is unchanged,
            // Evaluate then reports neither a press nor a release.
            this.held.Remove(token);
            var (p, r) = this.Evaluate();
            return new HotkeyChordUpdate(p, r, IsSuppressedKey(before, token));
        }
    }

    public HotkeyChordUpdate SetChords(IReadOnlyList<HotkeyChord> chords)
    {
        using (this.gate.EnterScope())
        {
            this.chords = chords;
            var (pressed, released) = this.Evaluate();
            return new HotkeyChordUpdate(pressed, released, false);
        }
    }

    /// <summary>Forgets keys whose key up was lost (the hook stalled), unless they really are still down.</summary>
    public HotkeyChordUpdate SweepStaleAndEvaluate()
    {
        using (this.gate.EnterScope())
        {
            long now = nowMs();
            foreach (var (token, lastSeen) in this.held.ToArray())
            {
                // Example: with staleKeyMs 5000, a key last seen 6000 ms ago is dropped if it is
                // reported up. A key that is still physically down is kept with its old time, so
                // it is probed again on each sweep.
                if (now - lastSeen >= staleKeyMs && !isKeyPhysicallyDown(token))
                {
                    this.held.Remove(token);
                    log.LogWarning("hotkey.stale_key_dropped key={Key} age_ms={AgeMs}", token, now - lastSeen);
                }
            }

            var (pressed, released) = this.Evaluate();
            return new HotkeyChordUpdate(pressed, released, false);
        }
    }

    public void Reset()
    {
        using (this.gate.EnterScope())
        {
            this.held.Clear();
            this.matched = null;
        }
    }

    private (HotkeyAction? Pressed, HotkeyAction? Released) Evaluate()
    {
        HotkeyChord? next = null;
        if (this.held.Count > 0)
        {
            // The match is exact set equality: holding Shift as well as Ctrl+Win matches no chord
            // bound to Ctrl+Win.
            var keys = this.held.Keys.ToHashSet(StringComparer.Ordinal);
            // When two bindings hold the same keys, the chord earlier in the list wins.
            foreach (var chord in this.chords)
            {
                if (keys.SetEquals(chord.Binding.Keys))
                {
                    next = chord;
                    break;
                }
            }
        }

        HotkeyChord? before = this.matched;
        this.matched = next;
        // Actions are compared, not chords, so switching to another chord of the same action
        // reports nothing.
        if (before?.Action == next?.Action)
        {
            return (null, null);
        }

        // When one chord replaces another, the new action is reported as pressed and the old one
        // as released.
        return (next?.Action, before?.Action);
    }

    /// <summary>
    /// Modifiers are never swallowed, only the chord's other keys, and only while that chord is
    /// matched.
    /// </summary>
    private static bool IsSuppressedKey(HotkeyChord? chord, string token) =>
        chord is not null && !IsModifier(token) && chord.Binding.Keys.Contains(token, StringComparer.Ordinal);

    private static bool IsModifier(string token) => token is "Ctrl" or "Shift" or "Alt" or "Win";
}
