/*
 * Turns text like "Win+A" into one SendInput batch that presses each named key in order and
 * releases them in reverse, returning success or a reason.
 */
using System.Runtime.InteropServices;

namespace SysaLor.App;

/// <summary>Key combinations typed on the user's behalf, for the tray buttons the shell would not press.</summary>
internal static class Input
{
    /// <summary>
    /// Offsets and the 40-byte size follow the 64-bit INPUT layout: keyboard fields start at 8, and
    /// dwExtraInfo is pointer-aligned at 24.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 40)]
    private struct INPUT
    {
        [FieldOffset(0)] public uint type;
        [FieldOffset(8)] public ushort wVk;
        [FieldOffset(10)] public ushort wScan;
        [FieldOffset(12)] public uint dwFlags;
        [FieldOffset(16)] public uint time;
        [FieldOffset(24)] public nint dwExtraInfo;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, INPUT[] inputs, int size);

    /// <summary>"Win", "Win+A" and the like: every key goes down in order and comes up in reverse.</summary>
    public static (bool, string) SendCombo(string combo)
    {
        var keys = new List<ushort>();
        foreach (var part in combo.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Single letters and digits are their own virtual-key codes once uppercased: "a"
            // becomes 0x41.
            ushort vk = part.ToUpperInvariant() switch
            {
                "WIN" => 0x5B,      // VK_LWIN
                "TAB" => 0x09,
                "CTRL" => 0x11,
                "SHIFT" => 0x10,
                "ALT" => 0x12,
                { Length: 1 } k when char.IsLetterOrDigit(k[0]) => k[0],
                _ => 0,
            };
            if (vk == 0) return (false, "Unknown key " + part + ".");
            keys.Add(vk);
        }
        if (keys.Count == 0) return (false, "No keys to press.");
        var inputs = new List<INPUT>();
        // Type 1 is INPUT_KEYBOARD; "Win+A" yields Win down, A down, A up, Win up.
        foreach (var k in keys) inputs.Add(new INPUT { type = 1, wVk = k });
        // 2 is KEYEVENTF_KEYUP.
        for (int i = keys.Count - 1; i >= 0; i--) inputs.Add(new INPUT { type = 1, wVk = keys[i], dwFlags = 2 });
        try
        {
            // SendInput returns how many events it inserted, so anything short of all of them
            // counts as refused.
            return SendInput((uint)inputs.Count, inputs.ToArray(), Marshal.SizeOf<INPUT>()) == inputs.Count
                ? (true, "")
                : (false, "Windows did not take the key press.");
        }
        catch (Exception e) { return (false, e.Message); }
    }
}
