using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using Stemtekst.Core.Hotkey;
using Stemtekst.Core.TextInjection;

namespace Stemtekst.App.TextInjection;

/// <summary>Types Ctrl+V into the focused window.</summary>
internal sealed class SendInputPasteKeySender(ILogger<SendInputPasteKeySender> log) : IPasteKeySender
{
    private const uint INPUT_KEYBOARD = 1;
    private const uint KEYEVENTF_KEYUP = 0x0002;
    private const ushort VK_CONTROL = 0x11;
    private const ushort VK_V = 0x56;
    private static readonly int[] HeldModifiers = [.. new[] { "Win", "Alt", "Shift" }.SelectMany(HotkeyKeyToken.VirtualKeysFor)];

    public void SendPaste()
    {
        // The hotkey's release fires on its first key-up; a Win, Alt or Shift still held would turn
        // Ctrl+V into another shortcut.
        for (var waited = 0; waited < 500 && HeldModifiers.Any(vk => GetAsyncKeyState(vk) < 0); waited += 10)
        {
            Thread.Sleep(10);
        }

        Input[] inputs =
        [
            Key(VK_CONTROL, 0),
            Key(VK_V, 0),
            Key(VK_V, KEYEVENTF_KEYUP),
            Key(VK_CONTROL, KEYEVENTF_KEYUP),
        ];
        // One call keeps the four events together, so real typing cannot land between them.
        var sent = SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<Input>());
        if (sent != inputs.Length)
        {
            // UIPI blocks input into windows of higher integrity, e.g. an elevated app.
            log.LogWarning("SendInput sent {Sent} of {Count} paste key events (error {Error})", sent, inputs.Length, Marshal.GetLastPInvokeError());
        }
    }

    private static Input Key(ushort vk, uint flags) =>
        new() { Type = INPUT_KEYBOARD, U = new InputUnion { Keyboard = new KeybdInput { WVk = vk, DwFlags = flags } } };

    [DllImport("user32.dll", ExactSpelling = true)]
    private static extern short GetAsyncKeyState(int vKey);

    [DllImport("user32.dll", ExactSpelling = true, SetLastError = true)]
    private static extern uint SendInput(uint nInputs, Input[] pInputs, int cbSize);

    [StructLayout(LayoutKind.Sequential)]
    private struct Input
    {
        public uint Type;
        public InputUnion U;
    }

    // The union is as large as its largest member, MOUSEINPUT; without it cbSize is wrong
    // (40 bytes on x64) and SendInput rejects every event.
    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion
    {
        [FieldOffset(0)]
        public MouseInput Mouse;

        [FieldOffset(0)]
        public KeybdInput Keyboard;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MouseInput
    {
        public int Dx;
        public int Dy;
        public uint MouseData;
        public uint DwFlags;
        public uint Time;
        public IntPtr DwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct KeybdInput
    {
        public ushort WVk;
        public ushort WScan;
        public uint DwFlags;
        public uint Time;
        public IntPtr DwExtraInfo;
    }
}
