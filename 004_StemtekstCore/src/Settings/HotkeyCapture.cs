using Stemtekst.Core.Persistence;

namespace Stemtekst.Core.Settings;

public enum HotkeyCaptureTarget
{
    Dictate,
    Translate,
}

/// <summary>A captured chord; <see cref="Error"/> is the reason it cannot be a hotkey, or null.</summary>
public sealed record HotkeyCaptureResult(HotkeyBinding Binding, string? Error);

public static class HotkeyCapture
{
    private const string InvalidChord = "Bruk Ctrl, Shift, Alt eller Win sammen med en annen tast, eller en F-tast alene.";

    private static readonly string[] Modifiers = ["Ctrl", "Shift", "Alt", "Win"];

    /// <summary>A lone ordinary key would fire while typing, so it needs a modifier; F-keys are rare enough to stand alone.</summary>
    public static HotkeyCaptureResult Build(bool ctrl, bool shift, bool alt, bool win, string? key)
    {
        IReadOnlyList<string> keys = Keys(ctrl, shift, alt, win, key);
        bool hasModifier = ctrl || shift || alt || win;
        bool valid = hasModifier ? keys.Count >= 2 : keys.Count == 1 && IsFunctionKey(keys[0]);
        return new HotkeyCaptureResult(new HotkeyBinding(keys), valid ? null : InvalidChord);
    }

    public static IReadOnlyList<string> Keys(bool ctrl, bool shift, bool alt, bool win, string? key)
    {
        bool[] held = [ctrl, shift, alt, win];
        List<string> keys = Modifiers.Where((_, i) => held[i]).ToList();
        if (!string.IsNullOrWhiteSpace(key))
        {
            keys.Add(key);
        }

        return keys;
    }

    private static bool IsFunctionKey(string key) =>
        key.Length > 1 && key[0] == 'F' && int.TryParse(key.AsSpan(1), out int number) && number is >= 1 and <= 24;
}
