namespace Stemtekst.Core.Hotkey;

/// <summary>Maps Windows virtual-key codes to the key tokens a <see cref="Persistence.HotkeyBinding"/> holds.</summary>
public static class HotkeyKeyToken
{
    private const int VkF1 = 0x70;
    private const int VkF24 = 0x87;

    public static bool TryFromVirtualKey(int vk, out string token)
    {
        token = vk switch
        {
            0x11 or 0xA2 or 0xA3 => "Ctrl",
            0x10 or 0xA0 or 0xA1 => "Shift",
            0x12 or 0xA4 or 0xA5 => "Alt",
            0x5B or 0x5C => "Win",
            0x20 => "Space",
            >= 'A' and <= 'Z' or >= '0' and <= '9' => ((char)vk).ToString(),
            >= VkF1 and <= VkF24 => "F" + (vk - VkF1 + 1),
            _ => string.Empty,
        };
        return token.Length > 0;
    }

    /// <summary>The keys to probe for a token; left and right are asked apart, since either may be the one held.</summary>
    public static IEnumerable<int> VirtualKeysFor(string token)
    {
        switch (token)
        {
            case "Ctrl": return [0xA2, 0xA3];
            case "Shift": return [0xA0, 0xA1];
            case "Alt": return [0xA4, 0xA5];
            case "Win": return [0x5B, 0x5C];
            case "Space": return [0x20];
        }

        if (token.Length == 1 && (char.IsAsciiLetterUpper(token[0]) || char.IsAsciiDigit(token[0])))
        {
            return [token[0]];
        }

        if (token.Length > 1 && token[0] == 'F' && int.TryParse(token.AsSpan(1), out int n) && n is >= 1 and <= 24)
        {
            return [VkF1 + n - 1];
        }

        return [];
    }
}
