using System;
using System.Runtime.InteropServices;
using System.Diagnostics;

internal static class Input
{
    const int VK_ESCAPE = 0x1B, VK_P = 0x50;
    const ushort XINPUT_START = 0x0010;
    // Slots that answered are polled on every call; the others only on a sweep every 2 seconds.
    static readonly bool[] pad = new bool[4];
    static int padScan = 0;
    static readonly uint pid = (uint)Process.GetCurrentProcess().Id;

    [StructLayout(LayoutKind.Sequential)]
    struct XState { public uint Packet; public ushort Buttons; public byte LeftTrigger, RightTrigger; public short LX, LY, RX, RY; }

    [DllImport("user32.dll")] static extern short GetAsyncKeyState(int vKey);
    [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);
    [DllImport("xinput1_4.dll", EntryPoint = "XInputGetState")]
    static extern int XInputGetState(int index, out XState state);

    public static bool GameFocused()
    {
        // Also true when any other window of this process is in front.
        uint p; GetWindowThreadProcessId(GetForegroundWindow(), out p);
        return p == pid;
    }

    // Names the pause key that is down right now - Esc, P or any gamepad's Start - or null when none is.
    public static string PauseKeyDown()
    {
        // Bit 0x8000 means held now and bit 1 means pressed since the last query, so a tap between
        // polls still counts.
        if ((GetAsyncKeyState(VK_ESCAPE) & 0x8001) != 0) return "Esc";
        if ((GetAsyncKeyState(VK_P) & 0x8001) != 0) return "P";
        int now = Environment.TickCount;
        // The subtraction stays correct when TickCount wraps.
        bool sweep = now - padScan > 2000; if (sweep) padScan = now;
        for (int i = 0; i < 4; i++)
        {
            if (!pad[i] && !sweep) continue;
            XState xs;
            // A nonzero result means no pad in that slot. The slot is then skipped until the next
            // sweep.
            try { pad[i] = XInputGetState(i, out xs) == 0; }
            catch { return null; }       // xinput DLL missing: the Start button just can't pause.
            if (pad[i] && (xs.Buttons & XINPUT_START) != 0) return "pad Start";
        }
        return null;
    }
}
