/*
 * Builds the tabbed settings window: a status header with a coloured dot, status text and an
 * on/off button, above five tabs whose controls are all created once in the constructor from the
 * current Settings. Every control writes straight into the shared Settings object taken from
 * app.Prefs and then calls Changed, which hands the change on to app.SettingsChanged; the form
 * keeps no copy of the values. The header only changes when RefreshStatus runs, which is once at
 * construction and otherwise whenever a caller invokes it. Hotkey, autostart, language and install
 * actions also call TrayApp or platform helpers directly and show their failures in the window.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Jigglr.Core;
using Jigglr.Platform;

namespace Jigglr.UI
{
    /// <summary>
    /// The settings window. It holds no saved state of its own: every edit goes into the shared
    /// prefs object and is reported through Changed.
    /// </summary>
    sealed class SettingsForm : Form
    {
        /// <summary>
        /// Owner of the engine, the preferences and the hotkey; every page and the header talk to
        /// it.
        /// </summary>
        readonly TrayApp app;
        /// <summary>
        /// The same Settings instance as app.Prefs, not a copy, so each handler's assignment is
        /// live as soon as Changed is called.
        /// </summary>
        readonly Settings p;
        readonly TabControl tabs;
        readonly Label statusLabel;
        readonly Button toggleButton;
        /// <summary>
        /// The small status circle. Its Tag stores the colour that was last drawn, so RefreshStatus
        /// can skip drawing it again.
        /// </summary>
        readonly PictureBox statusDot;

        /// <summary>
        /// Clamps to the valid tab range: with five tabs, setting 9 selects index 4 and setting -1
        /// selects index 0.
        /// </summary>
        public int SelectedTab { get { return tabs.SelectedIndex; } set { tabs.SelectedIndex = Math.Max(0, Math.Min(tabs.TabCount - 1, value)); } }

        public SettingsForm(TrayApp app)
        {
            this.app = app;
            // Each page builder below reads p only while the constructor runs, so the controls
            // show the values from when the window was opened.
            this.p = app.Prefs;
            Text = Localization.Translate("Jigglr settings", "Jigglr-instellingen");
            Icon = TrayApp.LoadIcon("jigglr.ico");
            Font = SystemFonts.MessageBoxFont;
            // Dpi scaling together with the system message-box font lets the fixed pixel sizes
            // below grow on high-DPI screens.
            AutoScaleMode = AutoScaleMode.Dpi;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(540, 620);
            MinimumSize = new Size(500, 450);
            MaximizeBox = false;
            ShowInTaskbar = true;

            // Status header
            var header = new TableLayoutPanel
            {
                Dock = DockStyle.Top, Height = 58, ColumnCount = 3, Padding = new Padding(14, 10, 14, 6),
                BackColor = Color.FromArgb(241, 239, 254),
            };
            // Column 0 is a fixed 22 px slot for the dot, column 1 takes the remaining width for
            // the status text, and column 2 sizes itself to the toggle button.
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 22));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            statusDot = new PictureBox { Size = new Size(12, 12), Margin = new Padding(0, 13, 6, 0) };
            statusLabel = new Label { AutoSize = true, Font = new Font(Font.FontFamily, 10.5f, FontStyle.Bold), Margin = new Padding(0, 9, 0, 0) };
            toggleButton = new Button
            {
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(10, 3, 10, 3),
                FlatStyle = FlatStyle.Flat, ForeColor = Color.White, BackColor = Ui.Accent,
            };
            toggleButton.FlatAppearance.BorderSize = 0;
            // The button only toggles the engine. The label and dot change when RefreshStatus is
            // called next, not from inside this handler.
            toggleButton.Click += (_, __) => app.Engine.Toggle();
            header.Controls.Add(statusDot, 0, 0);
            header.Controls.Add(statusLabel, 1, 0);
            header.Controls.Add(toggleButton, 2, 0);

            // Adding each page in this order fixes the tab indexes that SelectedTab uses: 0
            // General, 1 Movement, 2 Schedule, 3 Pause, 4 About.
            tabs = new TabControl { Dock = DockStyle.Fill, Padding = new Point(12, 4) };
            // GeneralPage also assigns the hotkeyError field, so UpdateHotkeyError does nothing
            // until this call has run.
            tabs.TabPages.Add(Tab(Localization.Translate("General", "Algemeen"), GeneralPage()));
            tabs.TabPages.Add(Tab(Localization.Translate("Movement", "Beweging"), MovementPage()));
            tabs.TabPages.Add(Tab(Localization.Translate("Schedule", "Planning"), SchedulePage()));
            tabs.TabPages.Add(Tab(Localization.Translate("Pause", "Pauzeren"), PausePage()));
            tabs.TabPages.Add(Tab(Localization.Translate("About", "Over"), AboutPage()));

            // WinForms docks controls in reverse order of addition, so the header, added after
            // this, takes the top strip first and the Fill tab control gets the space left.
            // Reversing the two Add calls would put the header over the tabs.
            Controls.Add(tabs);
            Controls.Add(header);
            // Fills in the header once, so the window never shows an empty label or a button
            // without text.
            RefreshStatus();
        }

        /// <summary>
        /// Wraps one page builder's output in a titled tab page.
        /// </summary>
        static TabPage Tab(string title, Control content)
        {
            var tp = new TabPage(title) { UseVisualStyleBackColor = true };
            tp.Controls.Add(content);
            return tp;
        }

        /// <summary>
        /// The single path from any control edit back to the app.
        /// </summary>
        void Changed() { app.SettingsChanged(); }

        /// <summary>
        /// Redraws the header from the engine's current state. It only assigns text or an image
        /// when the value has changed, so it can be called often without flicker.
        /// </summary>
        public void RefreshStatus()
        {
            // Callers may call this after the window has been closed, so it returns early instead
            // of touching disposed controls.
            if (IsDisposed) return;
            string text = app.StatusText();
            // The remaining time is appended only when the engine is on and Remaining holds a
            // value. With no time limit the plain status text is shown.
            if (app.Engine.IsOn && app.Engine.Remaining is TimeSpan rem)
                text += "  ·  " + ScheduleLogic.FormatRemaining(rem);
            if (statusLabel.Text != text) statusLabel.Text = text;

            string toggle = app.Engine.IsOn ? Localization.Translate("Turn off", "Uitzetten") : Localization.Translate("Turn on", "Aanzetten");
            if (toggleButton.Text != toggle) toggleButton.Text = toggle;

            // Colour priority: running beats merely on, and on beats off. So an engine that is on
            // but not running, for example paused, shows the middle colour.
            Color dot = app.Engine.IsRunning ? Color.FromArgb(46, 184, 92)
                       : app.Engine.IsOn ? Color.FromArgb(240, 160, 32)
                       : Color.FromArgb(160, 160, 168);
            // Tag holds the last drawn colour. When it matches, no new bitmap is made.
            if (statusDot.Tag is Color c && c == dot) return;
            var bmp = new Bitmap(12, 12);
            using (var g = Graphics.FromImage(bmp))
            using (var b = new SolidBrush(dot)) { g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias; g.FillEllipse(b, 0, 0, 11, 11); }
            // The old bitmap is disposed before it is replaced, so frequent status changes do not
            // pile up GDI handles.
            statusDot.Image?.Dispose();
            statusDot.Image = bmp;
            statusDot.Tag = dot;
        }

        // MARK: - General page

        Control GeneralPage()
        {
            // Builds the General tab: keep-awake mode, display and launch options, autostart, the
            // shortcut editor, appearance and language.
            var page = Ui.Page();

            page.Controls.Add(Ui.Section(Localization.Translate("Keep awake", "Wakker houden")));
            // Each mode radio writes p.Mode only when it is chosen. The initial Checked state
            // comes from the mode at build time.
            page.Controls.Add(Ui.Radio(Localization.Translate("Invisible: only prevent sleep", "Onzichtbaar: alleen slaapstand voorkomen"),
                p.Mode == KeepAwakeMode.Invisible, () => { p.Mode = KeepAwakeMode.Invisible; Changed(); }));
            page.Controls.Add(Ui.HintLabel(Localization.Translate("Your cursor stays still. Windows won't sleep or lock, but chat apps may still show you as away.",
                                               "Je cursor blijft stil. Windows gaat niet slapen of vergrendelen, maar chat-apps kunnen je nog als afwezig tonen."), 18));

            page.Controls.Add(Ui.Radio(Localization.Translate("Move the mouse now and then", "Af en toe de muis bewegen"),
                p.Mode == KeepAwakeMode.Move, () => { p.Mode = KeepAwakeMode.Move; Changed(); }));
            page.Controls.Add(Ui.HintLabel(Localization.Translate("Also keeps Teams, Slack and similar apps on 'available'. Set the pattern under Movement.",
                                               "Houdt ook Teams, Slack en dergelijke op 'beschikbaar'. Kies het patroon onder Beweging."), 18));

            page.Controls.Add(Ui.Check(Localization.Translate("Keep the display on", "Scherm aan houden"), p.KeepDisplayOn, v => { p.KeepDisplayOn = v; Changed(); }));
            page.Controls.Add(Ui.Check(Localization.Translate("Turn on when Jigglr starts", "Aanzetten zodra Jigglr start"), p.ActivateOnLaunch, v => { p.ActivateOnLaunch = v; Changed(); }));

            page.Controls.Add(Ui.Section(Localization.Translate("Startup", "Opstarten")));
            // The callback passed to Ui.Check is empty on purpose. Autostart lives outside
            // Settings and is handled by the CheckedChanged handler below, so it never goes
            // through Changed.
            var auto = Ui.Check(Localization.Translate("Start Jigglr when I sign in to Windows", "Jigglr starten als ik inlog bij Windows"),
                                Autostart.IsEnabled, _ => { });
            auto.CheckedChanged += (_, __) =>
            {
                // If the change cannot be applied, the box is reset to the real state. That
                // assignment raises CheckedChanged again and calls SetEnabled with the state that
                // is already in effect.
                if (!Autostart.SetEnabled(auto.Checked)) auto.Checked = Autostart.IsEnabled;
            };
            page.Controls.Add(auto);
            page.Controls.Add(Ui.HintLabel(Localization.Translate("Only for your own account; no administrator rights needed.",
                                               "Alleen voor je eigen account; er zijn geen beheerdersrechten nodig."), 18));

            page.Controls.Add(Ui.Section(Localization.Translate("Keyboard shortcut", "Sneltoets")));
            // After the setting is saved, ApplyHotkey's result says whether registration worked,
            // and that result decides whether the red error line shows.
            page.Controls.Add(Ui.Check(Localization.Translate("Turn on/off with a shortcut", "Aan/uit zetten met een sneltoets"),
                                       p.HotkeyEnabled, v => { p.HotkeyEnabled = v; Changed(); UpdateHotkeyError(app.ApplyHotkey()); }));
            // The box is read-only, so its text only changes through the KeyDown handler below or
            // the Reset button. It always shows HotKey.Describe of the stored pair.
            var hk = new TextBox { ReadOnly = true, Width = 190, Text = HotKey.Describe(p.HotkeyModifiers, p.HotkeyKey), BackColor = SystemColors.Window, Cursor = Cursors.Hand };
            hk.KeyDown += (_, e) =>
            {
                // Suppressing the key press keeps the read-only box from beeping and stops the key
                // from reaching the control.
                e.SuppressKeyPress = true; e.Handled = true;
                Keys k = e.KeyCode;
                // A bare modifier press returns early, so the user can hold modifiers while
                // choosing the main key without a half-finished combination being saved.
                if (k is Keys.ShiftKey or Keys.ControlKey or Keys.Menu or Keys.LWin or Keys.RWin) return;
                int mods = HotKey.ModifiersFrom(e.Modifiers);
                if ((mods & 3) == 0) return; // require Ctrl or Alt
                // Both values are stored before ApplyHotkey runs, so it registers the new
                // combination and not the old one.
                p.HotkeyModifiers = mods; p.HotkeyKey = (int)k;
                hk.Text = HotKey.Describe(mods, (int)k);
                Changed(); UpdateHotkeyError(app.ApplyHotkey());
            };
            page.Controls.Add(Ui.Row(Localization.Translate("Shortcut:", "Sneltoets:"), hk,
                Ui.Button(Localization.Translate("Reset", "Standaard"), () =>
                {
                    // Restores the default: modifier mask 3, which meets the Ctrl-or-Alt check
                    // above, together with J. It then updates the text and registers the shortcut
                    // again, just like a typed combination.
                    p.HotkeyModifiers = 3; p.HotkeyKey = (int)Keys.J;
                    hk.Text = HotKey.Describe(p.HotkeyModifiers, p.HotkeyKey);
                    Changed(); UpdateHotkeyError(app.ApplyHotkey());
                })));
            page.Controls.Add(Ui.HintLabel(Localization.Translate("Click the field and press a new combination with Ctrl or Alt.",
                                               "Klik in het veld en druk een nieuwe combinatie met Ctrl of Alt."), 0));
            // Created hidden or shown through UpdateHotkeyError. Its visibility is the only
            // feedback when the shortcut is already taken.
            hotkeyError = Ui.HintLabel(Localization.Translate("This shortcut is already used by another app. Choose another one.",
                                           "Deze sneltoets wordt al door een andere app gebruikt. Kies een andere."), 0);
            hotkeyError.ForeColor = Color.Firebrick;
            page.Controls.Add(hotkeyError);
            // Shows the state from the app's last registration attempt before the user has changed
            // anything.
            UpdateHotkeyError(!app.HotkeyFailed);

            page.Controls.Add(Ui.Section(Localization.Translate("Appearance", "Weergave")));
            page.Controls.Add(Ui.Check(Localization.Translate("Show remaining time in the tray tooltip", "Resterende tijd tonen bij het icoon"),
                                       p.ShowTimeInTooltip, v => { p.ShowTimeInTooltip = v; Changed(); }));

            // Combo items pair each AppLanguage value with its display text. The native names for
            // Dutch and English are not translated, so a user can always find their own language.
            page.Controls.Add(Ui.Row(Localization.Translate("Language:", "Taal:"),
                Ui.Combo(new[] { (AppLanguage.System, Localization.Translate("System", "Systeem")), (AppLanguage.Dutch, "Nederlands"), (AppLanguage.English, "English") },
                         p.Language, v => { p.Language = v; BeginInvoke(new Action(app.LanguageChanged)); }, 150)));

            page.Controls.Add(Ui.HintLabel(Localization.Translate("Tip: drag the Jigglr icon from the hidden icons (^) to the taskbar so it is always visible.",
                                               "Tip: sleep het Jigglr-icoon uit de verborgen pictogrammen (^) naar de taakbalk, dan zie je hem altijd."), 0));
            return page;
        }
        /// <summary>
        /// Assigned inside GeneralPage and null before then, which is why UpdateHotkeyError checks
        /// it.
        /// </summary>
        Label hotkeyError;

        /// <summary>
        /// The warning shows only when registration failed and the shortcut is enabled. Turning the
        /// shortcut off always hides it, whatever ok is.
        /// </summary>
        void UpdateHotkeyError(bool ok) { if (hotkeyError != null) hotkeyError.Visible = !ok && p.HotkeyEnabled; }

        // MARK: - Movement page

        Control MovementPage()
        {
            // Builds the Movement tab: timing, pattern, range, scroll, the F15 key and click
            // positions.
            var page = Ui.Page();
            // The note depends on the mode at the moment the page is built. Choosing a different
            // mode later on the General tab does not add or remove it.
            if (p.Mode != KeepAwakeMode.Move)
            {
                var note = Ui.HintLabel(Localization.Translate("These settings are used when 'Move the mouse now and then' is on (General tab or tray menu).",
                                            "Deze instellingen gelden als 'Af en toe de muis bewegen' aan staat (tab Algemeen of het menu bij het icoon)."), 0);
                note.Margin = new Padding(0, 8, 0, 4);
                page.Controls.Add(note);
            }

            page.Controls.Add(Ui.Section(Localization.Translate("Timing", "Timing")));
            // The interval is limited to 5 through 3600 seconds, and the first delay to 0 through
            // 3600, where 0 means the interval is used, as the unit label says.
            page.Controls.Add(Ui.Row(Localization.Translate("Every:", "Elke:"), Ui.Number(5, 3600, p.MoveInterval, v => { p.MoveInterval = v; Changed(); }, 70), Ui.Unit(Localization.Translate("seconds", "seconden"))));
            page.Controls.Add(Ui.Row(Localization.Translate("First time after:", "Eerste keer na:"), Ui.Number(0, 3600, p.StartDelay, v => { p.StartDelay = v; Changed(); }, 70), Ui.Unit(Localization.Translate("seconds (0 = same as interval)", "seconden (0 = zelfde als interval)"))));
            page.Controls.Add(Ui.Check(Localization.Translate("Only when I'm not using the mouse or keyboard", "Alleen als ik muis en toetsenbord niet gebruik"), p.OnlyWhenIdle, v => { p.OnlyWhenIdle = v; Changed(); }));
            page.Controls.Add(Ui.Check(Localization.Translate("Natural variation (timing and path vary slightly)", "Natuurlijke variatie (tijd en pad wisselen een beetje)"), p.NaturalVariation, v => { p.NaturalVariation = v; Changed(); }));

            page.Controls.Add(Ui.Section(Localization.Translate("Movement", "Beweging")));
            page.Controls.Add(Ui.Row(Localization.Translate("Pattern:", "Patroon:"), Ui.Combo(new[] { (MovePattern.Nudge, Localization.Translate("Small nudge", "Klein duwtje")), (MovePattern.Circle, Localization.Translate("Circle", "Cirkel")), (MovePattern.Zigzag, Localization.Translate("Zigzag", "Zigzag")), (MovePattern.Wander, Localization.Translate("Wander (like a hand)", "Dwalen (als een hand)")) }, p.Pattern, v => { p.Pattern = v; Changed(); }, 190)));
            page.Controls.Add(Ui.Row(Localization.Translate("Range:", "Bereik:"), Ui.Combo(new[] { (MoveRange.Small, Localization.Translate("Tiny (a few pixels)", "Heel klein (paar pixels)")), (MoveRange.Medium, Localization.Translate("Medium", "Gemiddeld")), (MoveRange.Full, Localization.Translate("Whole screen", "Heel scherm")) }, p.Range, v => { p.Range = v; Changed(); }, 190)));
            page.Controls.Add(Ui.Check(Localization.Translate("Move back to where the cursor was", "Terug naar waar de cursor stond"), p.ReturnToStart, v => { p.ReturnToStart = v; Changed(); }));
            page.Controls.Add(Ui.Row(Localization.Translate("Scroll:", "Scrollen:"), Ui.Combo(new[] { (ScrollDirection.Off, Localization.Translate("Off", "Uit")), (ScrollDirection.Vertical, Localization.Translate("Up and down", "Op en neer")), (ScrollDirection.Horizontal, Localization.Translate("Left and right", "Links en rechts")), (ScrollDirection.Both, Localization.Translate("Both", "Beide")) }, p.Scroll, v => { p.Scroll = v; Changed(); }, 190)));
            page.Controls.Add(Ui.Check(Localization.Translate("Silent key press (F15)", "Stille toetsaanslag (F15)"), p.SilentKeyPress, v => { p.SilentKeyPress = v; Changed(); }));
            page.Controls.Add(Ui.HintLabel(Localization.Translate("F15 does nothing in apps, but counts as keyboard activity.", "F15 doet niets in apps, maar telt wel als toetsenbordactiviteit."), 18));

            page.Controls.Add(Ui.Section(Localization.Translate("Clicks", "Klikken")));
            page.Controls.Add(Ui.Check(Localization.Translate("Click at fixed positions after each movement", "Na elke beweging op vaste plekken klikken"), p.ClickEnabled, v => { p.ClickEnabled = v; Changed(); }));
            // Mirrors p.ClickPoints in the same order, so a list index is also an index into
            // ClickPoints for Remove.
            var list = new ListBox { Width = 200, Height = 70, IntegralHeight = false };
            // Rebuilds the list from scratch after every change, so it cannot drift from the
            // settings list.
            void RefreshList()
            {
                list.Items.Clear();
                foreach (var c in p.ClickPoints) list.Items.Add(c);
            }
            RefreshList();
            // Declared before it is assigned so the click lambda can refer to the button it
            // belongs to.
            Button add = null!;
            add = Ui.Button(Localization.Translate("Add position (3 s)", "Plek toevoegen (3 s)"), () =>
            {
                // Countdown: the button shows 3, then 2 after one second, then 1 after two
                // seconds. On the third tick left reaches 0 and the cursor position is taken,
                // three seconds after the click.
                int left = 3;
                // Disabling the button stops a second click from starting another timer while one
                // is counting down.
                add.Enabled = false; add.Text = $"{left}";
                // A Windows Forms timer, so Tick runs on the UI thread and may change the button
                // and the settings list directly.
                var t = new Timer { Interval = 1000 };
                t.Tick += (_, __) =>
                {
                    left--;
                    if (left > 0) { add.Text = $"{left}"; return; }
                    // The timer stops and disposes itself, so each click leaves nothing running
                    // once its point is recorded.
                    t.Stop(); t.Dispose();
                    var pt = Cursor.Position;
                    p.ClickPoints.Add(new ClickPoint(pt.X, pt.Y));
                    Changed(); RefreshList();
                    add.Text = Localization.Translate("Add position (3 s)", "Plek toevoegen (3 s)"); add.Enabled = true;
                };
                t.Start();
            });
            // Does nothing when no row is selected. Otherwise it removes the same index from
            // ClickPoints, which the list mirrors.
            var remove = Ui.Button(Localization.Translate("Remove", "Verwijderen"), () => { if (list.SelectedIndex >= 0) { p.ClickPoints.RemoveAt(list.SelectedIndex); Changed(); RefreshList(); } });
            var side = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Margin = new Padding(8, 0, 0, 0) };
            side.Controls.Add(add);
            side.Controls.Add(remove);
            page.Controls.Add(Ui.Row(null, list, side));
            page.Controls.Add(Ui.HintLabel(Localization.Translate("Press 'Add position' and put the mouse on the spot within 3 seconds.", "Klik op 'Plek toevoegen' en zet de muis binnen 3 seconden op de juiste plek."), 0));
            return page;
        }

        // MARK: - Schedule page

        Control SchedulePage()
        {
            // Builds the Schedule tab: a daily stop time, weekday selection, the time window and
            // random offsets.
            var page = Ui.Page();
            page.Controls.Add(Ui.Section(Localization.Translate("Stop automatically", "Automatisch stoppen")));
            page.Controls.Add(Ui.Row(null, Ui.Check(Localization.Translate("Turn off every day at", "Elke dag uitzetten om"), p.StopAtTimeEnabled, v => { p.StopAtTimeEnabled = v; Changed(); }),
                                  Ui.Time(p.StopAtMinutes, v => { p.StopAtMinutes = v; Changed(); })));

            page.Controls.Add(Ui.Section(Localization.Translate("Schedule", "Planning")));
            page.Controls.Add(Ui.Check(Localization.Translate("Turn on automatically on these days", "Automatisch aanzetten op deze dagen"), p.ScheduleEnabled, v => { p.ScheduleEnabled = v; Changed(); }));
            var days = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(16, 2, 0, 2) };
            // The culture only supplies the short day names in the chosen language. The days are
            // still stored as DayOfWeek numbers.
            var culture = Localization.Dutch ? new System.Globalization.CultureInfo("nl-NL") : new System.Globalization.CultureInfo("en-GB");
            // Shown Monday first. Each box stores (int)d, where DayOfWeek.Sunday is 0 and Monday
            // is 1.
            foreach (DayOfWeek d in new[] { DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday })
            {
                // Copied into a local so each CheckedChanged handler keeps its own day number.
                int day = (int)d;
                var cb = new CheckBox { Text = culture.DateTimeFormat.GetAbbreviatedDayName(d), Checked = p.ScheduleDays.Contains(day), AutoSize = true, Margin = new Padding(0, 2, 6, 2) };
                // Removing the day first and adding it back only when checked means the day is
                // never stored twice, whatever the box's earlier state.
                cb.CheckedChanged += (_, __) => { p.ScheduleDays.Remove(day); if (cb.Checked) p.ScheduleDays.Add(day); Changed(); };
                days.Controls.Add(cb);
            }
            page.Controls.Add(days);
            var start = Ui.Time(p.ScheduleStart, v => { p.ScheduleStart = v; Changed(); });
            var end = Ui.Time(p.ScheduleEnd, v => { p.ScheduleEnd = v; Changed(); });
            // Start and end are saved separately, and neither handler compares them with the
            // other.
            page.Controls.Add(Ui.Row(Localization.Translate("From:", "Van:"), start, Ui.Unit(Localization.Translate("to", "tot")), end));
            page.Controls.Add(Ui.Check(Localization.Translate("Natural schedule (start and stop vary 1–5 minutes per day)", "Natuurlijke planning (start en stop wisselen 1–5 minuten per dag)"), p.ScheduleRandomOffset, v => { p.ScheduleRandomOffset = v; Changed(); }));
            page.Controls.Add(Ui.HintLabel(Localization.Translate("If you turn Jigglr off during a scheduled period, it stays off until the next one.", "Zet je Jigglr uit tijdens een gepland blok, dan blijft hij uit tot het volgende blok."), 0));
            return page;
        }

        // MARK: - Pause page

        Control PausePage()
        {
            // Builds the Pause tab: lock and battery conditions, an external display requirement
            // and two app-name lists.
            var page = Ui.Page();
            page.Controls.Add(Ui.Section(Localization.Translate("Pause when", "Pauzeren als")));
            page.Controls.Add(Ui.Check(Localization.Translate("The screen is locked (Win + L)", "Het scherm vergrendeld is (Win + L)"), p.PauseWhenLocked, v => { p.PauseWhenLocked = v; Changed(); }));
            page.Controls.Add(Ui.Check(Localization.Translate("The laptop runs on battery", "De laptop op de batterij werkt"), p.PauseOnBattery, v => { p.PauseOnBattery = v; Changed(); }));
            // The threshold is limited to 5 through 95 percent and is saved even while its
            // checkbox is off.
            page.Controls.Add(Ui.Row(null, Ui.Check(Localization.Translate("The battery is below", "De batterij lager is dan"), p.PauseOnLowBattery, v => { p.PauseOnLowBattery = v; Changed(); }),
                                  Ui.Number(5, 95, p.LowBatteryThreshold, v => { p.LowBatteryThreshold = v; Changed(); }, 55), Ui.Unit("%")));

            page.Controls.Add(Ui.Section(Localization.Translate("Only work when", "Alleen werken als")));
            page.Controls.Add(Ui.Check(Localization.Translate("An external display is connected", "Er een extern scherm is aangesloten"), p.OnlyWithExternalDisplay, v => { p.OnlyWithExternalDisplay = v; Changed(); }));
            page.Controls.Add(Ui.HintLabel(Localization.Translate("One of these apps is running:", "Een van deze apps draait:"), 0));
            // The same editor is reused for both lists. Each call edits the List<string> it is
            // given, in place.
            page.Controls.Add(AppList(p.OnlyWhileAppsRunning));

            page.Controls.Add(Ui.Section(Localization.Translate("Pause while in front", "Pauzeren als vooraan staat")));
            page.Controls.Add(Ui.HintLabel(Localization.Translate("For example a game or a video call where you don't want any movement.", "Bijvoorbeeld een game of videogesprek waarin je geen beweging wilt."), 0));
            page.Controls.Add(AppList(p.PauseWhenAppsFrontmost));
            return page;
        }

        /// <summary>
        /// Builds an editor for a list of process names and writes straight into target. The
        /// ListBox mirrors target, so a selected index is also an index into target.
        /// </summary>
        Control AppList(List<string> target)
        {
            var list = new ListBox { Width = 200, Height = 64, IntegralHeight = false };
            void Refresh()
            {
                list.Items.Clear();
                foreach (var a in target) list.Items.Add(a);
            }
            Refresh();
            var pick = new ComboBox { Width = 200, DropDownStyle = ComboBoxStyle.DropDown };
            // The choices are read again each time the drop-down opens, so they show the processes
            // running at that moment. The user may also type a name by hand.
            pick.DropDown += (_, __) =>
            {
                pick.Items.Clear();
                foreach (var a in RunningAppNames()) pick.Items.Add(a);
            };
            var add = Ui.Button(Localization.Translate("Add", "Toevoegen"), () =>
            {
                // The name is normalised before it is stored: "  notepad.EXE " becomes "notepad".
                // An empty result, or a name already in the list in any letter case, is ignored.
                string name = (pick.Text ?? "").Trim();
                if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) name = name.Substring(0, name.Length - 4);
                if (name.Length == 0 || target.Any(a => string.Equals(a, name, StringComparison.OrdinalIgnoreCase))) return;
                // The input box is cleared only after a name has actually been added.
                target.Add(name); pick.Text = ""; Changed(); Refresh();
            });
            var remove = Ui.Button(Localization.Translate("Remove", "Verwijderen"), () => { if (list.SelectedIndex >= 0) { target.RemoveAt(list.SelectedIndex); Changed(); Refresh(); } });
            var panel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Margin = new Padding(0, 2, 0, 4) };
            panel.Controls.Add(Ui.Row(null, pick, add));
            panel.Controls.Add(Ui.Row(null, list, remove));
            return panel;
        }

        /// <summary>
        /// Lists the processes that have a main window, sorted and with duplicates removed without
        /// regard to case, leaving out Jigglr itself.
        /// </summary>
        static IEnumerable<string> RunningAppNames()
        {
            var names = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in System.Diagnostics.Process.GetProcesses())
            {
                // A process can exit or deny access while its properties are read, which throws.
                // That process is skipped, and every Process object is disposed in either case.
                try { if (p.MainWindowHandle != IntPtr.Zero && p.ProcessName != "Jigglr") names.Add(p.ProcessName); }
                catch { } finally { p.Dispose(); }
            }
            return names;
        }

        // MARK: - About page

        Control AboutPage()
        {
            // Builds the About tab: name and version, donation button, links, then either
            // uninstall or install depending on where the program is running from.
            var page = Ui.Page();
            var logo = new PictureBox { Image = TrayApp.LoadImage("logo.png"), SizeMode = PictureBoxSizeMode.Zoom, Size = new Size(72, 72), Margin = new Padding(0, 14, 0, 4) };
            page.Controls.Add(logo);
            page.Controls.Add(new Label { Text = "Jigglr", AutoSize = true, Font = new Font(Font.FontFamily, 16, FontStyle.Bold) });
            page.Controls.Add(Ui.HintLabel(Localization.Translate("Version " + AppInfo.Version + " for Windows", "Versie " + AppInfo.Version + " voor Windows"), 0));
            page.Controls.Add(Ui.HintLabel(Localization.Translate("Keeps your PC awake and you 'available', without administrator rights. Free, no ads, no tracking.",
                                               "Houdt je pc wakker en jou 'beschikbaar', zonder beheerdersrechten. Gratis, zonder advertenties of tracking."), 0));

            page.Controls.Add(Ui.Section(Localization.Translate("Support Jigglr", "Steun Jigglr")));
            page.Controls.Add(Ui.HintLabel(Localization.Translate("Jigglr is free. If it helps you, a small donation is much appreciated.",
                                               "Jigglr is gratis. Heb je er iets aan, dan wordt een kleine donatie erg gewaardeerd."), 0));
            var donate = Ui.Button(Localization.Translate("Donate ♥", "Doneren ♥"), () => TrayApp.Open("https://examplestudio.example/donate"));
            // Styled like the header toggle: flat, accent colour, white text, no border.
            donate.FlatStyle = FlatStyle.Flat; donate.BackColor = Ui.Accent; donate.ForeColor = Color.White; donate.FlatAppearance.BorderSize = 0;
            page.Controls.Add(donate);

            page.Controls.Add(Ui.Section(Localization.Translate("Links", "Links")));
            page.Controls.Add(Ui.Link(Localization.Translate("Website", "Website"), AppInfo.WebsiteLocalized));
            page.Controls.Add(Ui.Link(Localization.Translate("Download the latest version", "Nieuwste versie downloaden"), AppInfo.DownloadLocalized));
            page.Controls.Add(Ui.Link(Localization.Translate("Support", "Support"), AppInfo.SupportLocalized));
            // The mail link's subject line carries AppInfo.Version.
            page.Controls.Add(Ui.Link("hello@examplestudio.example", "mailto:hello@examplestudio.example?subject=Jigglr%20for%20Windows%20" + AppInfo.Version));
            page.Controls.Add(Ui.Link(Localization.Translate("Privacy", "Privacy"), AppInfo.PrivacyLocalized));
            page.Controls.Add(Ui.Link(Localization.Translate("More apps by Example Studio", "Meer apps van Example Studio"), "https://examplestudio.example"));

            page.Controls.Add(Ui.Section(Localization.Translate("Installation", "Installatie")));
            // Only one branch is built: an installed copy offers removal, while a portable copy
            // shows its path and offers installation.
            if (Installer.IsRunningInstalled)
            {
                page.Controls.Add(Ui.HintLabel(Localization.Translate("Jigglr is installed for your account only.", "Jigglr is alleen voor jouw account geïnstalleerd."), 0));
                // Starts the installed executable with the --uninstall argument rather than
                // removing files from inside this process.
                page.Controls.Add(Ui.Button(Localization.Translate("Remove Jigglr…", "Jigglr verwijderen…"), () => Installer.Launch(Installer.InstalledExe, "--uninstall")));
            }
            else
            {
                page.Controls.Add(Ui.HintLabel(Localization.Translate("Jigglr is running portable from: ", "Jigglr draait portable vanaf: ") + Application.ExecutablePath, 0));
                page.Controls.Add(Ui.Button(Localization.Translate("Install in Start menu (no admin)", "Installeren in Startmenu (zonder admin)"), () =>
                {
                    // A null result means installation failed. The message is shown and the
                    // running portable copy carries on unchanged.
                    string? dest = Installer.Install();
                    if (dest == null) { MessageBox.Show(Localization.Translate("Installing failed.", "Installeren is mislukt."), "Jigglr"); return; }
                    // The new location is passed to Autostart before the app restarts from it, so
                    // an enabled sign-in entry is updated while this copy is still running.
                    Autostart.RefreshPathIfEnabled(dest);
                    app.RestartFrom(dest);
                }));
            }
            page.Controls.Add(Ui.HintLabel($"© {DateTime.Now.Year} Jigglr · Example Studio", 0));
            return page;
        }
    }
}
