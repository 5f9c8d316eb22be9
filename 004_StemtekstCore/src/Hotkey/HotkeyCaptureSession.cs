/*
 * Tracks the keys held during a rebind and the largest chord seen since the last reset. Observe
 * folds each key down into the held snapshot. The first key up returns the largest chord with
 * CommitRequested set and clears both snapshots. Cancel also clears both and returns an empty
 * snapshot flagged Cancelled.
 */
namespace Stemtekst.Core.Hotkey;

/// <summary>
/// Builds the chord the user presses while rebinding. The first key up commits the largest chord of
/// the press, so releasing keys one at a time does not shrink it.
/// </summary>
public sealed class HotkeyCaptureSession
{
    private HotkeyCaptureSnapshot held;
    private HotkeyCaptureSnapshot largest;

    public void Reset()
    {
        this.held = default;
        this.largest = default;
    }

    public HotkeyCaptureSnapshot Cancel()
    {
        this.Reset();
        return new HotkeyCaptureSnapshot(false, false, false, false, null, CommitRequested: false, Cancelled: true);
    }

    public bool Observe(string token, bool isDown, out HotkeyCaptureSnapshot snapshot)
    {
        if (!isDown)
        {
            snapshot = default;
            // A key up with nothing held reports nothing. The releases of the remaining keys after
            // a commit arrive this way.
            if (Count(this.held) == 0)
            {
                return false;
            }

            snapshot = this.largest with { CommitRequested = true };
            this.Reset();
            return true;
        }

        HotkeyCaptureSnapshot next = token switch
        {
            "Ctrl" => this.held with { Ctrl = true },
            "Shift" => this.held with { Shift = true },
            "Alt" => this.held with { Alt = true },
            "Win" => this.held with { Win = true },
            _ => this.held with { NonModifier = token },
        };
        snapshot = next;
        // Auto-repeat, or pressing the second Ctrl while one is already held, gives an identical
        // snapshot, so no change is reported.
        if (next == this.held)
        {
            return false;
        }

        this.held = next;
        // The >= lets an equal-sized chord replace the earlier one: holding Ctrl+A and then
        // pressing B gives Ctrl+B, count 2, which becomes the largest.
        if (Count(next) >= Count(this.largest))
        {
            this.largest = next;
        }

        return true;
    }

    private static int Count(HotkeyCaptureSnapshot s) =>
        (s.Ctrl ? 1 : 0) + (s.Shift ? 1 : 0) + (s.Alt ? 1 : 0) + (s.Win ? 1 : 0) + (s.NonModifier is null ? 0 : 1);
}
