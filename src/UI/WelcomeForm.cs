/*
 * Shows the first-run wizard as a two-page modal dialog. One Next button drives it: on page 0 it
 * moves to page 1, and on page 1 it closes the dialog, while Back returns to page 0. Each move
 * calls ShowPage(int), which throws away the body's controls and builds the page again from the
 * current settings. Choices take effect the moment they are made, the mode through
 * TrayApp.SettingsChanged and sign-in start through Autostart, so closing the window by its title
 * bar keeps them too.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Jigglr.Core;
using Jigglr.Platform;

namespace Jigglr.UI
{
    internal sealed class WelcomeForm : Form
    {
        readonly TrayApp app;
        readonly Panel body;
        readonly Button next, back;
        /// <summary>
        /// Index of the page on screen, 0 or 1; the Next handler reads it to choose between paging
        /// and finishing.
        /// </summary>
        int page;

        public WelcomeForm(TrayApp app)
        {
            this.app = app;
            Text = Localization.Translate("Welcome to Jigglr", "Welkom bij Jigglr");
            Icon = TrayApp.LoadIcon("jigglr.ico");
            Font = SystemFonts.MessageBoxFont;
            // Scaling by DPI keeps the fixed 500 × 500 client area and the pixel margins in
            // proportion on high-DPI screens.
            AutoScaleMode = AutoScaleMode.Dpi;
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ClientSize = new Size(500, 500);
            BackColor = Color.FromArgb(247, 246, 255);

            // The side padding of 28 leaves 444 of the 500 client pixels, which is why the page
            // labels wrap at 440.
            body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(28, 20, 28, 0) };

            // RightToLeft puts the first control added at the right edge, so Next sits rightmost
            // with Back to its left.
            var footer = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 58,
                FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(16, 12, 16, 12),
            };
            next = new Button
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(12, 4, 12, 4),
                FlatStyle = FlatStyle.Flat,
                BackColor = Ui.Accent,
                ForeColor = Color.White,
            };
            next.FlatAppearance.BorderSize = 0;
            // The same button moves on from page 0 and finishes on page 1.
            next.Click += (_, __) => { if (page == 0) ShowPage(1); else Finish(); };
            back = new Button
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(8, 4, 8, 4),
                Text = Localization.Translate("Back", "Terug"),
            };
            back.Click += (_, __) => ShowPage(0);
            footer.Controls.Add(next);
            footer.Controls.Add(back);

            // Enter presses Next, so the wizard can be run from the keyboard alone.
            AcceptButton = next;
            // The Fill panel is added before the docked footer: docking lays out the later control
            // first, so the footer takes the bottom strip and the body fills what remains.
            Controls.Add(body);
            Controls.Add(footer);

            // Builds page 0 right away; the form itself is not displayed here.
            ShowPage(0);
        }

        /// <summary>
        /// Rebuilds the contents for page p; it never shows the window.
        /// </summary>
        void ShowPage(int p)
        {
            page = p;
            // Clearing and refilling means a revisited page shows the settings as they are now,
            // not as first drawn. The old column is disposed with the logo and the fonts its
            // controls were given; inherited fonts are the form's own and stay.
            var old = body.Controls.Cast<Control>().ToList();
            for (int i = 0; i < old.Count; i++) old.AddRange(old[i].Controls.Cast<Control>());
            var fonts = old.Select(c => c.Font).Where(f => !ReferenceEquals(f, Font)).ToList();
            body.Controls.Clear();
            foreach (var box in old.OfType<PictureBox>()) box.Image?.Dispose();
            old.ForEach(c => c.Dispose());
            fonts.ForEach(f => f.Dispose());
            var column = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false };
            body.Controls.Add(column);
            // Back exists only on page 1, and the Next label changes to tell the user that the
            // next click ends the wizard.
            back.Visible = p == 1;
            next.Text = p == 0 ? Localization.Translate("Continue", "Verder") : Localization.Translate("Start using Jigglr", "Jigglr gebruiken");

            if (p == 0)
            {
                column.Controls.Add(new PictureBox
                {
                    Image = TrayApp.LoadImage("logo.png"),
                    SizeMode = PictureBoxSizeMode.Zoom,
                    Size = new Size(88, 88),
                    Margin = new Padding(0, 4, 0, 8),
                });
                column.Controls.Add(Title(Localization.Translate("Welcome to Jigglr", "Welkom bij Jigglr")));
                column.Controls.Add(Subtitle(Localization.Translate("Jigglr keeps your PC awake and your status active, right from the system tray.",
                    "Jigglr houdt je pc wakker en je status actief, gewoon vanuit het systeemvak.")));
                column.Controls.Add(Feature(Localization.Translate("Lives in the system tray", "Woont in het systeemvak"),
                    Localization.Translate("Click the pointer icon at the bottom right to start or stop. Right-click for more options.",
                        "Klik op het cursor-icoon rechtsonder om te starten of te stoppen. Rechtsklik voor meer opties.")));
                column.Controls.Add(Feature(Localization.Translate("Timers and schedules", "Timers en planning"),
                    Localization.Translate("Stay awake for a while, until a set time or during your work hours.", "Blijf een tijdje wakker, tot een vaste tijd of tijdens je werkuren.")));
                // The shortcut text comes from the stored modifiers and key, so it matches what is
                // actually set.
                column.Controls.Add(Feature(Localization.Translate("Keyboard shortcut", "Sneltoets"),
                    Localization.Translate("Toggle Jigglr anywhere with " + HotKey.Describe(app.Prefs.HotkeyModifiers, app.Prefs.HotkeyKey) + ".",
                        "Zet Jigglr overal aan of uit met " + HotKey.Describe(app.Prefs.HotkeyModifiers, app.Prefs.HotkeyKey) + ".")));
            }
            else
            {
                column.Controls.Add(Title(Localization.Translate("How should Jigglr keep you awake?", "Hoe moet Jigglr je wakker houden?")));
                column.Controls.Add(Subtitle(Localization.Translate("You can change this any time in the menu.", "Je kunt dit altijd aanpassen in het menu.")));
                // Both radio buttons share the column, so Windows Forms keeps only one checked;
                // choosing one saves the mode and passes it to the engine at once.
                column.Controls.Add(Ui.Radio(Localization.Translate("Invisible: only prevent sleep", "Onzichtbaar: alleen slaapstand voorkomen"),
                    app.Prefs.Mode == KeepAwakeMode.Invisible, () => { app.Prefs.Mode = KeepAwakeMode.Invisible; app.SettingsChanged(); }));
                // An indent of 18 places the hint under its radio button.
                column.Controls.Add(Ui.HintLabel(Localization.Translate("The cursor stays still. Your PC won't sleep or lock.", "De cursor blijft stil. Je pc gaat niet slapen of vergrendelen."), 18));
                column.Controls.Add(Ui.Radio(Localization.Translate("Move the mouse now and then", "Af en toe de muis bewegen"),
                    app.Prefs.Mode == KeepAwakeMode.Move, () => { app.Prefs.Mode = KeepAwakeMode.Move; app.SettingsChanged(); }));
                column.Controls.Add(Ui.HintLabel(Localization.Translate("Also keeps Teams, Slack and similar apps on 'available'.", "Houdt ook Teams, Slack en dergelijke op 'beschikbaar'."), 18));
                // The box starts from whether sign-in start is on now, and each click turns it on
                // or off at once rather than when the wizard ends.
                var autostart = Ui.Check(Localization.Translate("Start Jigglr when I sign in to Windows", "Jigglr starten als ik inlog bij Windows"),
                    Autostart.IsEnabled, v => Autostart.SetEnabled(v));
                // A larger top margin separates the check box from the mode choice.
                autostart.Margin = new Padding(0, 14, 0, 0);
                column.Controls.Add(autostart);
                column.Controls.Add(Ui.HintLabel(Localization.Translate("Tip: Windows may hide new tray icons behind the ^ arrow. Drag Jigglr to the taskbar to keep it visible.",
                    "Tip: Windows verstopt nieuwe icoontjes soms achter het pijltje ^. Sleep Jigglr naar de taakbalk, dan blijft hij zichtbaar.")));
            }
        }

        void Finish()
        {
            // Marks the dialog as completed before closing; TrayApp discards ShowDialog's result,
            // so the wizard ends the same way however it is closed.
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Title and Subtitle build on the form's own font, so they follow it; the 440 width keeps
        /// them inside the padded body.
        /// </summary>
        Label Title(string t) => new Label
        {
            Text = t, AutoSize = true, MaximumSize = new Size(440, 0),
            Font = new Font(Font.FontFamily, 17f, FontStyle.Bold),
            Margin = new Padding(0, 4, 0, 6),
        };

        Label Subtitle(string t) => new Label
        {
            Text = t, AutoSize = true, MaximumSize = new Size(440, 0),
            Font = new Font(Font.FontFamily, 10.5f), ForeColor = Ui.Hint,
            Margin = new Padding(0, 0, 0, 14),
        };

        /// <summary>
        /// Being static, it uses the system message-box font directly rather than the form's; it
        /// stacks a bold title above a wrapping description.
        /// </summary>
        static Control Feature(string title, string text)
        {
            var panel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Margin = new Padding(0, 4, 0, 6) };
            panel.Controls.Add(new Label { Text = title, AutoSize = true, Font = new Font(SystemFonts.MessageBoxFont, FontStyle.Bold), ForeColor = Ui.Accent });
            panel.Controls.Add(new Label { Text = text, AutoSize = true, MaximumSize = new Size(440, 0) });
            return panel;
        }
    }
}
