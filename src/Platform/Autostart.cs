/*
 * Sign-in start for the current user: a value under the Run key that Windows starts at sign-in,
 * with --autostart so the tray app stays quiet.
 */
using System;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Jigglr.Platform
{
    internal static class Autostart
    {
        const string RunKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
        const string ValueName = "Jigglr";

        public static bool IsEnabled
        {
            get
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RunKey))
                    return key?.GetValue(ValueName) != null;
            }
        }

        /// <summary>Points sign-in start at the running exe, or removes it; false when that fails.</summary>
        public static bool SetEnabled(bool on) => Write(on ? Application.ExecutablePath : null);

        /// <summary>When sign-in start is on, points it at exe, or at the running exe.</summary>
        public static void RefreshPathIfEnabled(string? exe = null)
        {
            if (IsEnabled) Write(exe ?? Application.ExecutablePath);
        }

        /// <summary>Writes the value for exe, or deletes it when exe is null.</summary>
        static bool Write(string? exe)
        {
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(RunKey))
                {
                    if (exe != null) key.SetValue(ValueName, "\"" + exe + "\" --autostart");
                    else key.DeleteValue(ValueName, false);
                }
                return true;
            }
            catch (Exception) { return false; }
        }
    }
}
