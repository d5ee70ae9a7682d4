/*
 * One system-wide shortcut. A hidden window receives WM_HOTKEY from Windows and raises Pressed on
 * the UI thread. Modifiers are Windows' MOD_ flags: Alt 1, Ctrl 2, Shift 4, Win 8.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Jigglr.Platform
{
    internal sealed class HotKey : NativeWindow, IDisposable
    {
        const int Id = 1;
        const int ModAlt = 1, ModControl = 2, ModShift = 4, ModWin = 8;
        bool registered;

        public event Action Pressed;

        public HotKey() => CreateHandle(new CreateParams { Caption = "Jigglr hotkey" });

        /// <summary>
        /// Drops the previous shortcut, then registers this one. A disabled shortcut is no
        /// failure; otherwise false means another program holds the combination.
        /// </summary>
        public bool Register(bool enabled, int modifiers, int key)
        {
            Unregister();
            if (!enabled) return true;
            registered = Native.RegisterHotKey(Handle, Id, (uint)modifiers, (uint)key);
            return registered;
        }

        void Unregister()
        {
            if (registered) Native.UnregisterHotKey(Handle, Id);
            registered = false;
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == Native.WmHotkey) Pressed?.Invoke();
            base.WndProc(ref m);
        }

        /// <summary>For example "Ctrl+Alt+J".</summary>
        public static string Describe(int modifiers, int key)
        {
            var parts = new List<string>();
            if ((modifiers & ModControl) != 0) parts.Add("Ctrl");
            if ((modifiers & ModAlt) != 0) parts.Add("Alt");
            if ((modifiers & ModShift) != 0) parts.Add("Shift");
            if ((modifiers & ModWin) != 0) parts.Add("Win");
            parts.Add(((Keys)key).ToString());
            return string.Join("+", parts);
        }

        public static int ModifiersFrom(Keys modifiers) =>
            ((modifiers & Keys.Control) != 0 ? ModControl : 0)
            | ((modifiers & Keys.Alt) != 0 ? ModAlt : 0)
            | ((modifiers & Keys.Shift) != 0 ? ModShift : 0);

        public void Dispose()
        {
            Unregister();
            // Mono's DestroyHandle takes every window for a control's and throws for a plain
            // NativeWindow; the window then stays until the process ends, which follows.
            try { DestroyHandle(); } catch (InvalidCastException) { }
        }
    }
}
