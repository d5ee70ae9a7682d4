/*
 * Runs the whole program as an ApplicationContext around one tray icon, with no main window. A
 * left click on the icon, the global hotkey and the right-click menu all lead to Engine.Toggle or
 * Engine.Start. The engine's Changed event drives UpdateTray, which keeps the icon, the tooltip
 * and any open settings window in step. BuildMenu rebuilds the menu each time it opens. Edits to
 * settings go through SettingsChanged, which normalises them, saves them and then tells the
 * engine. ExitThreadCore tears everything down and saves the settings once more.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Jigglr.Core;
using Jigglr.Engine;
using Jigglr.Platform;

namespace Jigglr.UI
{
    // The whole program lives in the system tray: one icon with the pointer,
    // click it to switch Jigglr on or off, or right-click for options.
    internal sealed class TrayApp : ApplicationContext
    {
        public Settings Prefs { get; }
        public AwakeEngine Engine { get; }
        /// <summary>
        /// Set by ApplyHotkey when registering the shortcut did not succeed, so other windows can
        /// read the outcome.
        /// </summary>
        public bool HotkeyFailed { get; private set; }

        readonly NotifyIcon tray;
        readonly ContextMenuStrip menu;
        readonly Icon iconOn, iconOff;
        readonly HotKey hotKey = new HotKey();
        /// <summary>
        /// The one open settings window, or null; the form's FormClosed handler clears it.
        /// </summary>
        SettingsForm settingsForm;
        /// <summary>
        /// Last running state shown by the icon; it is null until the first UpdateTray, so that
        /// first call always sets an icon.
        /// </summary>
        bool? lastRunning;
        /// <summary>
        /// Last text written to the tooltip, kept so unchanged text is not written again;
        /// LanguageChanged clears it to force a rewrite.
        /// </summary>
        string lastTooltip;

        public TrayApp(Settings prefs, bool autostarted)
        {
            Prefs = prefs;
            // The language is applied before any menu or form is built, because each text is
            // chosen when its control is created.
            Localization.Apply(prefs.Language);

            iconOn = LoadIcon("tray-on.ico");
            iconOff = LoadIcon("tray-off.ico");

            Engine = new AwakeEngine(prefs);

            menu = new ContextMenuStrip { ShowImageMargin = false, ShowCheckMargin = true };
            // The menu is rebuilt each time it opens, so the status line and time left are current
            // at that moment.
            menu.Opening += (_, __) => BuildMenu();
            // Building once now also keeps the strip from being empty; an empty ContextMenuStrip
            // raises Opening already cancelled, so it would never show.
            BuildMenu();

            tray = new NotifyIcon
            {
                Icon = iconOff,
                ContextMenuStrip = menu,
                Visible = true,
                Text = "Jigglr",
            };
            // A single click toggles Jigglr, like the menu's first item does.
            // The menu itself stays reachable with a right-click.
            tray.MouseClick += (_, e) =>
            {
                // Only the left button toggles; a right-click falls through to the
                // ContextMenuStrip, which the NotifyIcon shows by itself.
                if (e.Button == MouseButtons.Left) Engine.Toggle();
            };
            // Clicking the hint balloon opens the settings window.
            tray.BalloonTipClicked += (_, __) => ShowSettings();

            hotKey.Pressed += () => Engine.Toggle();
            // Registers the shortcut from the stored settings; a failure only sets HotkeyFailed
            // and does not stop startup.
            ApplyHotkey();

            Engine.Changed += UpdateTray;
            // Called once by hand so the icon and tooltip match the engine's state from the start,
            // before any Changed event.
            UpdateTray();

            // Refresh the autostart path after an update, but don't push installed
            // autostart after removing the installed copy from Apps & Features.
            if (Installer.IsRunningInstalled || !Installer.InstalledCopyExists)
                Autostart.RefreshPathIfEnabled();

            // Counted on every start, including sign-in starts and restarts, and saved at once.
            prefs.LaunchCount++;
            prefs.Save();

            if (!prefs.WelcomeShown)
            {
                // The flag is saved before the wizard opens, so quitting or failing during the
                // wizard never brings it back a second time.
                prefs.WelcomeShown = true;
                prefs.Save();
                // ShowDialog blocks here, inside the constructor, until the wizard closes; the
                // tray icon is already visible behind it.
                ShowWelcome();
            }
            else if (!autostarted && Environment.GetCommandLineArgs().Length <= 1)
            {
                // The hint balloon shows only on a manual start: not at sign-in and not when any
                // argument was passed. Element 0 of GetCommandLineArgs is the program itself, so a
                // length of 1 means no arguments, and a restart through RestartFrom stays silent.
                tray.ShowBalloonTip(4000, "Jigglr",
                    Localization.Translate("Jigglr is running in the system tray. Click the icon to switch it on or off.",
                        "Jigglr draait in het systeemvak. Klik op het icoon om hem aan of uit te zetten."),
                    ToolTipIcon.None);
            }
        }

        // MARK: Menu

        void BuildMenu()
        {
            // Layout is suspended while every item is cleared and added again, so the strip lays
            // out once at the end.
            menu.SuspendLayout();
            // The old items and the heading's bold font are disposed, as each build makes new ones.
            var old = new ToolStripItem[menu.Items.Count];
            menu.Items.CopyTo(old, 0);
            menu.Items.Clear();
            if (old.Length > 0) old[0].Font.Dispose();
            foreach (var item in old) item.Dispose();

            // A disabled, bold item serves as a heading that shows the state but cannot be
            // clicked.
            var status = new ToolStripMenuItem(StatusText())
            {
                Enabled = false,
                Font = new Font(menu.Font, FontStyle.Bold),
            };
            menu.Items.Add(status);

            // The time-left line appears only when the engine is on and Remaining holds a value;
            // with no timer the pattern fails and the line is left out.
            if (Engine.IsOn && Engine.Remaining is TimeSpan remaining)
            {
                var left = new ToolStripMenuItem(Localization.Translate("Time left: ", "Nog: ") + ScheduleLogic.FormatRemaining(remaining)) { Enabled = false };
                menu.Items.Add(left);
            }

            var toggle = new ToolStripMenuItem(Engine.IsOn ? Localization.Translate("Turn off", "Uitzetten") : Localization.Translate("Turn on", "Aanzetten"),
                null, (_, __) => Engine.Toggle());
            // ShortcutKeyDisplayString only shows text beside the item; the key itself is
            // registered through ApplyHotkey.
            if (Prefs.HotkeyEnabled)
                toggle.ShortcutKeyDisplayString = HotKey.Describe(Prefs.HotkeyModifiers, Prefs.HotkeyKey);
            menu.Items.Add(toggle);

            var durations = new ToolStripMenuItem(Localization.Translate("Turn on for", "Aanzetten voor"));
            // Each pair is a minute count and its label; 480 minutes is the eight-hour choice.
            foreach (var (minutes, title) in new[]
            {
                (15, Localization.Translate("15 minutes", "15 minuten")),
                (30, Localization.Translate("30 minutes", "30 minuten")),
                (60, Localization.Translate("1 hour", "1 uur")),
                (120, Localization.Translate("2 hours", "2 uur")),
                (240, Localization.Translate("4 hours", "4 uur")),
                (480, Localization.Translate("8 hours", "8 uur")),
            })
            {
                // Each handler captures its own iteration's minutes, so picking "2 hours" calls Start
                // with TimeSpan.FromMinutes(120).
                durations.DropDownItems.Add(title, null, (_, __) => Engine.Start(TimeSpan.FromMinutes(minutes)));
            }
            durations.DropDownItems.Add(new ToolStripSeparator());
            durations.DropDownItems.Add(Localization.Translate("Until the end of the day", "Tot het einde van de dag"), null, (_, __) => Engine.StartUntilEndOfDay());
            // A null duration is what the Indefinitely item passes to Start, while the timed items
            // pass a TimeSpan.
            durations.DropDownItems.Add(Localization.Translate("Indefinitely", "Onbeperkt"), null, (_, __) => Engine.Start(null));
            menu.Items.Add(durations);

            menu.Items.Add(new ToolStripSeparator());

            var mode = new ToolStripMenuItem(Localization.Translate("Move the mouse", "Muis bewegen"), null, (_, __) =>
            {
                // Flips between the two modes: Move becomes Invisible and any other mode becomes
                // Move; the check mark shows only for Move.
                Prefs.Mode = Prefs.Mode == KeepAwakeMode.Move ? KeepAwakeMode.Invisible : KeepAwakeMode.Move;
                SettingsChanged();
            })
            { Checked = Prefs.Mode == KeepAwakeMode.Move };
            menu.Items.Add(mode);

            var display = new ToolStripMenuItem(Localization.Translate("Keep display on", "Scherm aan houden"), null, (_, __) =>
            {
                Prefs.KeepDisplayOn = !Prefs.KeepDisplayOn;
                // Both toggles go through SettingsChanged, so each change is normalised, saved and
                // passed to the engine in one place.
                SettingsChanged();
            })
            { Checked = Prefs.KeepDisplayOn };
            menu.Items.Add(display);

            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(Localization.Translate("Settings…", "Instellingen…"), null, (_, __) => ShowSettings());
            menu.Items.Add(Localization.Translate("Donate ♥", "Doneren ♥"), null, (_, __) => Open("https://velvolor.example/donate"));
            menu.Items.Add(new ToolStripSeparator());
            // ExitThread ends the application context, which runs ExitThreadCore below to clean
            // up.
            menu.Items.Add(Localization.Translate("Quit Jigglr", "Jigglr afsluiten"), null, (_, __) => ExitThread());

            menu.ResumeLayout();
        }

        public string StatusText()
        {
            // Checks run in priority order: off first, then any pause reason, then whether a
            // schedule started it.
            if (!Engine.IsOn) return Localization.Translate("Jigglr is off", "Jigglr staat uit");
            if (Engine.Pause != PauseKind.None) return PauseText(Engine.Pause, Engine.PauseApp);
            return Engine.StartedBySchedule ? Localization.Translate("Jigglr is on (schedule)", "Jigglr staat aan (planning)") : Localization.Translate("Jigglr is on", "Jigglr staat aan");
        }

        /// <summary>
        /// Maps a pause kind to its status line; only the front-app case inserts the app name, and
        /// an unlisted kind such as None gives an empty string.
        /// </summary>
        public static string PauseText(PauseKind kind, string app)
        {
            switch (kind)
            {
                case PauseKind.Battery: return Localization.Translate("Paused: on battery", "Gepauzeerd: op batterij");
                case PauseKind.LowBattery: return Localization.Translate("Paused: battery low", "Gepauzeerd: batterij bijna leeg");
                case PauseKind.Locked: return Localization.Translate("Paused: screen locked", "Gepauzeerd: scherm vergrendeld");
                case PauseKind.UserSwitched: return Localization.Translate("Paused: other user active", "Gepauzeerd: andere gebruiker actief");
                case PauseKind.NoExternalDisplay: return Localization.Translate("Waiting for an external display", "Wacht op een extern scherm");
                case PauseKind.AppNotRunning: return Localization.Translate("Waiting for a chosen app", "Wacht op een gekozen app");
                case PauseKind.AppFrontmost: return Localization.Translate("Paused: " + app + " is in front", "Gepauzeerd: " + app + " staat vooraan");
                default: return "";
            }
        }

        void UpdateTray()
        {
            // The icon follows IsRunning, while the text below follows IsOn and the pause state;
            // the icon is replaced only when that value changes.
            bool running = Engine.IsRunning;
            if (lastRunning != running)
            {
                tray.Icon = running ? iconOn : iconOff;
                lastRunning = running;
            }
            string text = StatusText();
            if (Prefs.ShowTimeInTooltip && Engine.IsOn && Engine.Remaining is TimeSpan remaining)
                text += " · " + ScheduleLogic.FormatRemaining(remaining);
            // NotifyIcon in .NET Framework rejects tooltip text longer than 63 characters, so a
            // 70-character text becomes its first 62 characters plus an ellipsis, 63 in all.
            if (text.Length > 63) text = text.Substring(0, 62) + "…"; // tooltips are limited in length
            // Skips setting the same text again on every engine change.
            if (text != lastTooltip)
            {
                tray.Text = text;
                lastTooltip = text;
            }
            // An open settings window refreshes its own status display from here.
            settingsForm?.RefreshStatus();
        }

        // MARK: Actions

        public void SettingsChanged()
        {
            // Order matters: values are normalised before saving, so the file holds the normalised
            // values, and the engine reads them only after both steps.
            Prefs.Normalize();
            Prefs.Save();
            Engine.SettingsChanged();
        }

        public bool ApplyHotkey()
        {
            // Register gets the enabled flag, modifiers and key as stored; its result is kept
            // inverted in HotkeyFailed, and the method returns true on success.
            HotkeyFailed = !hotKey.Register(Prefs.HotkeyEnabled, Prefs.HotkeyModifiers, Prefs.HotkeyKey);
            return !HotkeyFailed;
        }

        public void LanguageChanged()
        {
            // Existing controls keep the wording they were built with, so each one is rebuilt
            // after the new language is applied.
            Localization.Apply(Prefs.Language);
            SettingsChanged();
            BuildMenu();
            // Clearing the cache makes UpdateTray write the tooltip even if the text compares
            // equal.
            lastTooltip = null;
            UpdateTray();
            if (settingsForm != null && !settingsForm.IsDisposed)
            {
                // Position and tab are read before Close, because closing clears settingsForm
                // through FormClosed, and ShowSettings then builds a fresh form in the new
                // language.
                var location = settingsForm.Location;
                int tab = settingsForm.SelectedTab;
                settingsForm.Close();
                ShowSettings();
                settingsForm.StartPosition = FormStartPosition.Manual;
                settingsForm.Location = location;
                settingsForm.SelectedTab = tab;
            }
        }

        public void ShowSettings()
        {
            // Only one settings window exists at a time; a closed or disposed form is replaced,
            // and an open one is reused.
            if (settingsForm == null || settingsForm.IsDisposed)
            {
                settingsForm = new SettingsForm(this);
                settingsForm.FormClosed += (_, __) => settingsForm = null;
            }
            settingsForm.Show();
            // A minimised window is restored first, or showing and activating it would leave it on
            // the taskbar.
            if (settingsForm.WindowState == FormWindowState.Minimized)
                settingsForm.WindowState = FormWindowState.Normal;
            settingsForm.Activate();
            // .NET will not bring the form to the foreground by its own on the
            // second click; ask Windows outright.
            Native.SetForegroundWindow(settingsForm.Handle);
        }

        void ShowWelcome()
        {
            // The modal wizard is disposed as soon as it closes.
            using (var welcome = new WelcomeForm(this)) welcome.ShowDialog();
        }

        public void RestartFrom(string exe)
        {
            // The new copy waits until we are really gone.
            Installer.Launch(exe, "--installed --wait");
            // This instance ends only after the new copy is launched, running the same cleanup as
            // Quit.
            ExitThread();
        }

        // MARK: Helpers

        public static void Open(string url)
        {
            // UseShellExecute lets Windows open the address with its default handler; any failure
            // is swallowed, so a bad link does nothing.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception) { }
        }

        public static Icon LoadIcon(string name)
        {
            // Resources are looked up as "Jigglr." plus the file name; a missing one yields the
            // generic application icon instead of an error, and SmallIconSize asks for the
            // tray-sized image.
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Jigglr." + name))
                return stream != null ? new Icon(stream, SystemInformation.SmallIconSize) : SystemIcons.Application;
        }

        public static Image LoadImage(string name)
        {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Jigglr." + name))
            {
                // A missing resource gives null, not an exception.
                if (stream == null) return null;
                // The bytes go to a memory stream that is left open, because GDI+ needs the stream
                // an Image was read from for as long as the image lives, while the resource stream
                // closes at the end of the using block.
                var memory = new MemoryStream();
                stream.CopyTo(memory);
                return Image.FromStream(memory);
            }
        }

        protected override void ExitThreadCore()
        {
            // Hiding the icon before disposing it keeps a stale icon from staying in the
            // notification area.
            tray.Visible = false;
            tray.Dispose();
            hotKey.Dispose();
            Engine.Dispose();
            settingsForm?.Close();
            // Settings are saved once more after the engine has stopped, then the base call ends
            // the message loop.
            Prefs.Save();
            base.ExitThreadCore();
        }
    }
}
