/*
 * Entry point that picks one of several modes from the command-line flags: the self-tests,
 * uninstall, or a normal tray run. A normal run takes a per-session named mutex so only one copy
 * is active at a time. A second copy either asks the running one to show its settings, or makes it
 * quit and takes over when it is a newer portable copy replacing an installed one. After that, a
 * portable copy may offer to install or update itself into the user profile and hand off to that
 * copy. Two named auto-reset events let later copies reach the tray app, and their callbacks are
 * posted back onto the UI thread.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Jigglr.Core;
using Jigglr.Platform;
using Jigglr.UI;

namespace Jigglr {
    internal static class Program {
        /// <summary>
        /// The Local prefix scopes these names to the current logon session, so copies in other
        /// user sessions never see each other. The two event names are how a second copy reaches
        /// the one holding the mutex.
        /// </summary>
        private const string MutexName = "Local\\app.velvolor.jigglr";
        private const string ShowEventName = "Local\\app.velvolor.jigglr.show";
        private const string QuitEventName = "Local\\app.velvolor.jigglr.quit";

        // Voor AbandonedMutexException: WaitOne retourneert met die exception als de
        // vorige eigenaar de mutex niet netjes vrijgaf (een eerdere runner is gecrasht).
        // Een abandoned mutex is dan gewoon van ons — vangen dus.
        private static bool Acquire(Mutex m, int timeoutMs) {
            try {
                return m.WaitOne(timeoutMs);
            } catch (AbandonedMutexException) {
                return true;
            }
        }

        /// <summary>
        /// Each event is auto-reset, so one Set wakes the single registered wait in the running
        /// copy and then resets itself.
        /// </summary>
        private static void Signal(string name) {
            try {
                using (var h = EventWaitHandle.OpenExisting(name)) h.Set();
            } catch { /* er draait niemand */ }
        }

        // ---- deinstallatie ----

        private static bool Ask(string text) =>
            MessageBox.Show(text, "Jigglr", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;

        /// <summary>
        /// The confirmation is asked before the mutex is touched, so declining leaves a running
        /// copy alone. Returns 0 in every path.
        /// </summary>
        private static int Uninstall() {
            Application.EnableVisualStyles();
            Localization.Apply(Settings.Load().Language);

            if (!Ask(Localization.Translate("Remove Jigglr from this PC?", "Jigglr van deze pc verwijderen?"))) return 0;

            // De bevestigingsvraag staat buiten de single-instance scope: zolang de
            // vraag openstaat houden we de mutex niet vast.
            using (var mutex = new Mutex(false, MutexName)) {
                if (!Acquire(mutex, 0)) {
                    // Er draait al iets. De draaiende instantie luistert naar deze
                    // event (zie Main) — zo sluit die netjes af in plaats van hard
                    // te worden beëindigd.
                    Signal(QuitEventName);
                    // The result is not checked; removal goes ahead after at most 10 seconds.
                    Acquire(mutex, 10_000);
                }
                // The answer to the second question becomes the argument for whether settings are
                // removed too.
                Installer.Uninstall(Ask(
                    Localization.Translate("Also remove your Jigglr settings?", "Ook je Jigglr-instellingen verwijderen?")));
                MessageBox.Show(
                    Localization.Translate("Jigglr has been removed. Thanks for using it!",
                        "Jigglr is verwijderd. Bedankt voor het gebruiken!"), "Jigglr");
                // Het proces eindigt nog even; bij het opnieuw starten van dit EXE is de
                // mutex dan weer vrij. Releasen voorkomt verwarring als je het direct
                // opnieuw opstart.
                try { mutex.ReleaseMutex(); } catch { }
                return 0;
            }
        }

        /// <summary>
        /// The self-test and uninstall flags are checked before the error handlers and the mutex,
        /// so those modes never take the single-instance lock. Returns 0 on a normal exit and 1
        /// when an old copy does not let go in time.
        /// </summary>
        [STAThread]
        private static int Main(string[] args) {
            if (args.Contains("--selftest")) return SelfTest();
            if (args.Contains("--selftest-install")) return SelfTestInstall();
            if (args.Contains("--uninstall")) return Uninstall();

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // ThreadException covers exceptions on the UI message loop. UnhandledException covers
            // other threads, where ExceptionObject may not be an Exception and becomes null.
            Application.ThreadException += (_, e) => Log(e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (_, e) => Log(e.ExceptionObject as Exception);

            var settings = Settings.Load();
            Localization.Apply(settings.Language);

            using (var mutex = new Mutex(false, MutexName)) {
                bool wait = args.Contains("--wait");
                // Without --wait a busy mutex means another copy is active right now. With it this
                // copy allows the previous owner up to 10 seconds to release.
                bool owns = Acquire(mutex, wait ? 10_000 : 0);

                if (!owns) {
                    // Al een instantie: deze kopie mag de draaiende vervangen, mits
                    // deze kopie zelf niet de geïnstalleerde is en er een
                    // geïnstalleerde kopie bestaat.
                    bool replace = !Installer.IsRunningInstalled && Installer.InstalledCopyExists
                        && Ask(Localization.Translate(
                            "Jigglr is already running. Replace the installed version with this version (" + AppInfo.Version + ")?",
                            "Jigglr draait al. Wil je de geïnstalleerde versie vervangen door deze versie (" + AppInfo.Version + ")?"));
                    if (!replace) {
                        Signal(ShowEventName); // <- Jigglr toont zijn instellingen-venster
                        return 0;
                    }
                    Signal(QuitEventName);
                    // If the old copy has not released within 10 seconds, this one gives up with
                    // exit code 1.
                    if (!Acquire(mutex, 10_000)) return 1;
                }

                try {
                    // Zelf-installatie/-sync gebeurt hier, na de mutex-check: die beslist
                    // of we vragen ("al een instantie — vervangen?") voordat we iets
                    // kopiëren, in plaats van eerst de zojuist geïnstalleerde kopie te
                    // starten zonder vraag.
                    if (!Installer.IsRunningInstalled && !args.Contains("--portable")) {
                        // Example: a portable copy with nothing installed and DeclinedInstall
                        // already true skips the question entirely. Once an installed copy exists,
                        // the update question is always asked.
                        if (Installer.InstalledCopyExists || !settings.DeclinedInstall) {
                            bool isUpdate = Installer.InstalledCopyExists;
                            // Eerste keer: uitgebreide vraag. Bij een update een korte.
                            if (Ask(isUpdate
                                ? Localization.Translate("Update the installed Jigglr to version " + AppInfo.Version + "?",
                                      "De geïnstalleerde Jigglr bijwerken naar versie " + AppInfo.Version + "?")
                                : Localization.Translate("Install Jigglr for you?\n\nJigglr is placed in your own user folder and Start menu. No administrator rights are needed.\n\nChoose No to just use it from here (portable).",
                                      "Jigglr voor jou installeren?\n\nJigglr komt in je eigen gebruikersmap en Startmenu. Er zijn geen beheerdersrechten nodig.\n\nKies Nee om hem gewoon vanaf hier te gebruiken (portable)."))) {
                                // A null return means installing failed, and the code falls
                                // through to running from the current location.
                                string target = Installer.Install();
                                if (target != null) {
                                    Autostart.RefreshPathIfEnabled(target);
                                    // Vrijgeven vóór het starten van de geïnstalleerde
                                    // kopie, die verwacht dezelfde mutex vrij te vinden.
                                    mutex.ReleaseMutex();
                                    // Only a first install passes --installed; the installed copy
                                    // then runs Install once more.
                                    Installer.Launch(target, isUpdate ? "" : "--installed");
                                    return 0;
                                }
                                MessageBox.Show(
                                    Localization.Translate("Installing failed. Jigglr will run from its current location.",
                                        "Installeren is mislukt. Jigglr draait gewoon vanaf de huidige plek."), "Jigglr");
                            } else if (!isUpdate) {
                                // Only a refused first install is remembered; a refused update is
                                // asked again next time.
                                settings.DeclinedInstall = true;
                                settings.Save();
                            }
                        }
                    }
                    // Gestart als geïnstalleerde kopie met --installed: installatie
                    // nog eens uitvoeren.
                    if (Installer.IsRunningInstalled && args.Contains("--installed"))
                        Installer.Install();

                    // The using declaration disposes the tray app when Main returns, after
                    // Application.Run ends.
                    using var app = new TrayApp(settings, args.Contains("--autostart"));
                    // Before Application.Run there may be no current context, so a WinForms one is
                    // created here. Posting through it moves the thread-pool callbacks onto the UI
                    // thread.
                    var ctx = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();

                    // De tweede instantie signaleert hier om de draaiende te openen
                    // of om te vervangen.
                    using (var show = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName))
                    using (var quit = new EventWaitHandle(false, EventResetMode.AutoReset, QuitEventName)) {
                        // The show wait stays registered (executeOnlyOnce false) and fires for
                        // every later start, while the quit wait fires only once. A timeout of -1
                        // means the waits never time out.
                        ThreadPool.RegisterWaitForSingleObject(show, (state, timedOut) => ctx.Post(s => app.ShowSettings(), null), null, -1, false);
                        ThreadPool.RegisterWaitForSingleObject(quit, (state, timedOut) => ctx.Post(s => app.ExitThread(), null), null, -1, true);
                        if (args.Contains("--settings")) app.ShowSettings();
                        Application.Run(app);
                        return 0;
                    }
                } finally {
                    // The mutex may already be released on the install hand-off path, and
                    // releasing an unowned mutex throws, hence the empty catch.
                    try { mutex.ReleaseMutex(); } catch { }
                }
            }
        }

        /// <summary>Headless instellingen+paden check. Geen UI — bewust, zodat dit in CI kan draaien.</summary>
        private static int SelfTest() {
            // Writes OK to standard output and returns 0, or writes the exception to standard
            // error and returns 1.
            try {
                // Settings-roundtrip met de echte serializer.
                Settings.FromJson(new Settings().ToJson());
                using (TrayApp.LoadIcon("tray-on.ico")) { }
                using (var image = TrayApp.LoadImage("logo.png")) if (image == null) throw new Exception("logo.png ontbreekt");
                // The fixed seed and a 1920×1080 area make the generated path repeatable between
                // runs. An empty path counts as a failure.
                var path = Patterns.Path(new PointD(100, 100), MovePattern.Wander, MoveRange.Medium,
                    true, new RectD(0, 0, 1920, 1080), new Random(1));
                if (path.Count == 0) throw new Exception("leeg pad");
                Console.WriteLine("Jigglr " + AppInfo.Version + " selftest OK");
                return 0;
            } catch (Exception ex) { Console.Error.WriteLine(ex); return 1; }
        }

        /// <summary>Echte installatie → check → deinstallatie, op deze machine.</summary>
        private static int SelfTestInstall() {
            // Works on the real profile of the current user: the program is installed, the result
            // is checked, then it is removed again.
            try {
                var target = Installer.Install();
                if (target == null || !File.Exists(target)) throw new Exception("exe niet gekopieerd");
                // The uninstall entry lives under HKEY_CURRENT_USER, which matches installing
                // without admin rights.
                using (var key = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\Jigglr"))
                    if (key?.GetValue("UninstallString") as string == null) throw new Exception("geen uninstall-registratie");
                if (!File.Exists(Installer.ShortcutPath)) throw new Exception("geen Startmenu-snelkoppeling");
                if (!Autostart.SetEnabled(true) || !Autostart.IsEnabled) throw new Exception("autostart aanzetten mislukt");
                // Passing false keeps the settings; afterwards the checks confirm that autostart
                // and the shortcut are gone.
                Installer.Uninstall(false);
                if (Autostart.IsEnabled) throw new Exception("autostart niet verwijderd");
                if (File.Exists(Installer.ShortcutPath)) throw new Exception("snelkoppeling niet verwijderd");
                return 0;
            } catch (Exception ex) {
                // Unlike SelfTest, failures go to the error log next to the settings rather than
                // to the console.
                Log(ex);
                return 1;
            }
        }

        /// <summary>
        /// Appends to error.log in the settings folder, creating the folder first. A null exception
        /// is ignored, and any write failure is swallowed so logging inside the global handlers can
        /// never throw again.
        /// </summary>
        private static void Log(Exception? e) {
            if (e == null) return;
            try {
                var dir = Path.GetDirectoryName(Settings.DefaultPath)!;
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "error.log"), $"{DateTime.Now:u} {e}\r\n\r\n");
            } catch { }
        }
    }
}
