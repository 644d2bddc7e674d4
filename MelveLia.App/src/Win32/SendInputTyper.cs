using System.Runtime.InteropServices;

namespace MelveLia.App.Win32;

/// <summary>Types Auto-Type's steps into the window in front with SendInput.</summary>
public static class SendInputTyper
{
    private const uint InputKeyboard = 1;
    private const uint KeyUp = 0x0002, Unicode = 0x0004;

    // Shift, Ctrl, Alt and both Win keys: a chord still held would turn typed text into shortcuts.
    private static readonly int[] Modifiers = [0x10, 0x11, 0x12, 0x5B, 0x5C];

    /// <summary>Waits until no modifier key is down; false when one still is after <paramref name="timeoutMs"/>.</summary>
    public static bool WaitForModifiersReleased(int timeoutMs)
    {
        var until = Environment.TickCount64 + timeoutMs;
        while (Modifiers.Any(vk => (GetAsyncKeyState(vk) & 0x8000) != 0))
        {
            if (Environment.TickCount64 >= until)
                return false;
            Thread.Sleep(20);
        }

        return true;
    }

    /// <summary>Types each step, a character or a key at a time, and stops as soon as <paramref name="stop"/> says so.</summary>
    public static void Type(IReadOnlyList<AutoTypeSequence.Step> steps, Func<bool> stop)
    {
        foreach (var step in steps)
        {
            if (step.Text is null)
            {
                if (stop())
                    return;
                Send(Key(step.Key, default, 0), Key(step.Key, default, KeyUp));
                continue;
            }

            foreach (var unit in step.Text)
            {
                if (stop())
                    return;
                Send(Key(0, unit, Unicode), Key(0, unit, Unicode | KeyUp));
            }
        }
    }

    private static Input Key(ushort vk, char scan, uint flags)
        => new() { Type = InputKeyboard, Union = new() { Keyboard = new() { Vk = vk, Scan = scan, Flags = flags } } };

    private static void Send(params Input[] inputs)
    {
        if (SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<Input>()) != inputs.Length)
            throw new InvalidOperationException("SendInput was blocked (error " + Marshal.GetLastWin32Error() + ").");
        // Give the target's message loop a moment, as a person typing would.
        Thread.Sleep(5);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct KeyboardInput
    {
        public ushort Vk;
        public ushort Scan;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
    }

    // Only there to give the union the size of INPUT's largest member.
    [StructLayout(LayoutKind.Sequential)]
    private struct MouseInput
    {
        public int X;
        public int Y;
        public uint Data;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
    }

    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion
    {
        [FieldOffset(0)] public KeyboardInput Keyboard;
        [FieldOffset(0)] public MouseInput Mouse;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Input
    {
        public uint Type;
        public InputUnion Union;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, Input[] inputs, int size);

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vk);
}
