/*
 * Every Win32 call the program makes, declared in one place. WinForms covers the rest (cursor
 * position, screens); these are the calls it has no managed form for.
 */
using System;
using System.Runtime.InteropServices;

namespace Jigglr.Platform
{
    internal static class Native
    {
        /// <summary>
        /// With Continuous, the requested state holds until the next call; without it, the flags
        /// only reset the idle timers once. The return value is the state in force before the call.
        /// </summary>
        [Flags]
        public enum ExecutionState : uint
        {
            SystemRequired = 0x1,
            DisplayRequired = 0x2,
            Continuous = 0x80000000,
        }

        /// <summary>
        /// Two 32-bit fields make 8 bytes, which is why InputSimulator sets cbSize to 8. dwTime is
        /// the tick count of the last input, in milliseconds.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct LastInputInfo
        {
            public uint cbSize;
            public uint dwTime;
        }

        public const uint MouseLeftDown = 0x0002, MouseLeftUp = 0x0004, MouseWheel = 0x0800, MouseHWheel = 0x1000;
        public const uint KeyUp = 0x0002;
        /// <summary>
        /// One wheel notch; InputSimulator.Scroll sends plus or minus this.
        /// </summary>
        public const int WheelDelta = 120;
        /// <summary>
        /// The message HotKey.WndProc waits for.
        /// </summary>
        public const int WmHotkey = 0x0312;

        [DllImport("kernel32.dll")]
        public static extern ExecutionState SetThreadExecutionState(ExecutionState flags);

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern void mouse_event(uint flags, int dx, int dy, int data, UIntPtr extraInfo);

        [DllImport("user32.dll")]
        public static extern void keybd_event(byte virtualKey, byte scanCode, uint flags, UIntPtr extraInfo);

        [DllImport("user32.dll")]
        public static extern bool GetLastInputInfo(ref LastInputInfo info);

        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

        /// <summary>
        /// Returns false when the combination is already registered elsewhere; the id pairs this
        /// call with UnregisterHotKey.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool RegisterHotKey(IntPtr hWnd, int id, uint modifiers, uint key);

        [DllImport("user32.dll")]
        public static extern bool UnregisterHotKey(IntPtr hWnd, int id);
    }
}
