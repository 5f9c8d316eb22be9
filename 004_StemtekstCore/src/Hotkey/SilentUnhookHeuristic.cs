namespace Stemtekst.Core.Hotkey;

/// <summary>
/// Windows may drop a low-level hook without telling us (a callback that ran too long). The sign is
/// a hook that has heard nothing for a long time while the user is typing.
/// </summary>
public static class SilentUnhookHeuristic
{
    public static bool ShouldSuspect(long lastCallbackMs, long nowMs, uint lastInputTick, uint nowTick, long staleMs, long freshMs) =>
        nowMs - lastCallbackMs > staleMs && InputAgeMs(lastInputTick, nowTick) <= freshMs;

    /// <summary>The input tick is 32-bit and wraps every ~49.7 days; unsigned subtraction stays right across the wrap.</summary>
    public static uint InputAgeMs(uint lastInputTick, uint nowTick) => unchecked(nowTick - lastInputTick);
}
