/*
 * Installs Jigglr for the current user only, without administrator rights: the exe goes to
 * %LOCALAPPDATA%\Programs\Jigglr, an entry under the user's Uninstall key lists it in Apps &
 * Features, and a Start menu entry opens it. Uninstall takes all of that away again.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Jigglr.Core;
using Microsoft.Win32;

namespace Jigglr.Platform
{
    internal static class Installer
    {
        const string UninstallKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\Jigglr";

        public static string InstalledExe => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Jigglr", "Jigglr.exe");

        public static bool IsRunningInstalled => string.Equals(
            Path.GetFullPath(Application.ExecutablePath), Path.GetFullPath(InstalledExe), StringComparison.OrdinalIgnoreCase);

        public static bool InstalledCopyExists => File.Exists(InstalledExe);

        /// <summary>
        /// The Start menu entry: an Internet Shortcut to the installed exe, which the Start menu
        /// lists and opens like a link.
        /// </summary>
        public static string ShortcutPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Microsoft", "Windows", "Start Menu", "Programs", "Jigglr.url");

        /// <summary>Returns the installed exe, or null when any step failed.</summary>
        public static string? Install()
        {
            try
            {
                string exe = InstalledExe;
                Directory.CreateDirectory(Path.GetDirectoryName(exe)!);
                if (!IsRunningInstalled) File.Copy(Application.ExecutablePath, exe, true);

                using (var key = Registry.CurrentUser.CreateSubKey(UninstallKey))
                {
                    key.SetValue("DisplayName", AppInfo.Name);
                    key.SetValue("DisplayVersion", AppInfo.Version);
                    key.SetValue("Publisher", "Example Studio");
                    key.SetValue("DisplayIcon", exe);
                    key.SetValue("InstallLocation", Path.GetDirectoryName(exe)!);
                    key.SetValue("UninstallString", "\"" + exe + "\" --uninstall");
                    key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                }

                Directory.CreateDirectory(Path.GetDirectoryName(ShortcutPath)!);
                File.WriteAllText(ShortcutPath,
                    "[InternetShortcut]\r\nURL=" + new Uri(exe).AbsoluteUri + "\r\nIconFile=" + exe + "\r\nIconIndex=0\r\n");
                return exe;
            }
            catch (Exception) { return null; }
        }

        public static void Uninstall(bool removeSettings)
        {
            Autostart.SetEnabled(false);
            try { File.Delete(ShortcutPath); } catch (Exception) { }
            try { Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false); } catch (Exception) { }
            if (removeSettings)
                try { Directory.Delete(Path.GetDirectoryName(Settings.DefaultPath)!, true); } catch (Exception) { }

            string folder = Path.GetDirectoryName(InstalledExe)!;
            try
            {
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
            }
            catch (Exception)
            {
                // Windows keeps the running exe: a hidden cmd.exe retries every second, up to 30
                // times, until this process has ended and the folder is gone.
                string quoted = "\"" + folder + "\"";
                Process.Start(new ProcessStartInfo("cmd.exe",
                    "/c for /l %i in (1,1,30) do (ping -n 2 localhost >nul & rmdir /s /q " + quoted + " 2>nul & if not exist " + quoted + " exit)")
                { CreateNoWindow = true, UseShellExecute = false });
            }
        }

        public static void Launch(string exe, string args) => Process.Start(exe, args);
    }
}
