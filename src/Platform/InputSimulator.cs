/*
 * The mouse and keyboard as the engine sees them: where the cursor is, moving it, a wheel notch, a
 * click, a key nobody uses, how long the user has been idle and which program is in front.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Jigglr.Core;

namespace Jigglr.Platform
{
    internal static class InputSimulator
    {
        const byte VkF15 = 0x7E;

        public static PointD CursorPosition
        {
            get { var p = Cursor.Position; return new PointD(p.X, p.Y); }
        }

        public static void MoveTo(PointD p) =>
            Cursor.Position = new Point((int)Math.Round(p.X), (int)Math.Round(p.Y));

        /// <summary>All screens together, as left, top, right, bottom.</summary>
        public static RectD VirtualDesktop
        {
            get { var r = SystemInformation.VirtualScreen; return new RectD(r.Left, r.Top, r.Right, r.Bottom); }
        }

        /// <summary>One wheel notch on each axis whose value is not zero, in the direction of its sign.</summary>
        public static void Scroll(int dx, int dy)
        {
            if (dx != 0) Native.mouse_event(Native.MouseHWheel, 0, 0, Math.Sign(dx) * Native.WheelDelta, UIntPtr.Zero);
            if (dy != 0) Native.mouse_event(Native.MouseWheel, 0, 0, Math.Sign(dy) * Native.WheelDelta, UIntPtr.Zero);
        }

        public static void Click()
        {
            Native.mouse_event(Native.MouseLeftDown, 0, 0, 0, UIntPtr.Zero);
            Native.mouse_event(Native.MouseLeftUp, 0, 0, 0, UIntPtr.Zero);
        }

        public static void SilentKeyPress()
        {
            Native.keybd_event(VkF15, 0, 0, UIntPtr.Zero);
            Native.keybd_event(VkF15, 0, Native.KeyUp, UIntPtr.Zero);
        }

        /// <summary>Seconds since the last keyboard or mouse input.</summary>
        public static double UserIdleSeconds
        {
            get
            {
                var info = new Native.LastInputInfo { cbSize = 8 };
                if (!Native.GetLastInputInfo(ref info)) return 0;
                // Both are milliseconds on a 32-bit clock, so the difference survives its wrap.
                return unchecked((uint)Environment.TickCount - info.dwTime) / 1000.0;
            }
        }

        /// <summary>The process name of the window in front, or null.</summary>
        public static string ForegroundProcessName()
        {
            IntPtr window = Native.GetForegroundWindow();
            if (window == IntPtr.Zero) return null;
            Native.GetWindowThreadProcessId(window, out uint pid);
            try
            {
                using (var process = Process.GetProcessById((int)pid)) return process.ProcessName;
            }
            catch (Exception) { return null; }
        }
    }
}
