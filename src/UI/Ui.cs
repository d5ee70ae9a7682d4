/*
 * Builds the settings window's controls from a few factory methods, each returning a styled
 * control already wired to a callback. A value control takes its starting value and a setter, and
 * calls the setter with the new value whenever it changes, so callers never read controls back.
 * Page gives the scrolling, top-down column that a tab fills. Row, Section and HintLabel lay items
 * inside it, capped at ContentWidth so text wraps instead of widening the page.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Jigglr.Core;

namespace Jigglr.UI
{
    // Small helpers to build the settings window out of the same pieces.
    internal static class Ui
    {
        /// <summary>
        /// Shared accent colour, also used by the welcome wizard and by links.
        /// </summary>
        public static readonly Color Accent = Color.FromArgb(95, 80, 230);
        public static readonly Color Hint = Color.FromArgb(107, 107, 120);
        /// <summary>
        /// Width in pixels that labels and check boxes wrap at; HintLabel narrows it by its indent,
        /// so an indent of 18 wraps at 452.
        /// </summary>
        public const int ContentWidth = 470;

        /// <summary>
        /// Each call makes a new panel; with WrapContents off every child sits on its own line, and
        /// AutoScroll adds a scroll bar when they overflow.
        /// </summary>
        public static FlowLayoutPanel Page() => new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            Padding = new Padding(14, 8, 14, 14),
            BackColor = SystemColors.Window,
        };

        public static Label Section(string text) => new Label
        {
            Text = text,
            AutoSize = true,
            ForeColor = Accent,
            Font = new Font(SystemFonts.MessageBoxFont.FontFamily, 10f, FontStyle.Bold),
            Margin = new Padding(0, 14, 0, 4),
        };

        /// <summary>
        /// A MaximumSize height of 0 leaves the height free, so the label grows downwards as it
        /// wraps.
        /// </summary>
        public static Label HintLabel(string text, int indent = 0) => new Label
        {
            Text = text,
            AutoSize = true,
            ForeColor = Hint,
            MaximumSize = new Size(ContentWidth - indent, 0),
            Margin = new Padding(indent, 0, 0, 6),
        };

        public static CheckBox Check(string text, bool value, Action<bool> set)
        {
            var check = new CheckBox
            {
                Text = text,
                Checked = value,
                AutoSize = true,
                Margin = new Padding(0, 3, 0, 2),
                MaximumSize = new Size(ContentWidth, 0),
            };
            // The setter runs on every later change of Checked, including one made from code, but
            // not for the starting value set above.
            check.CheckedChanged += (_, __) => set(check.Checked);
            return check;
        }

        public static RadioButton Radio(string text, bool value, Action set)
        {
            var radio = new RadioButton { Text = text, Checked = value, AutoSize = true, Margin = new Padding(0, 3, 0, 0) };
            // Radio buttons in one container uncheck each other and both raise CheckedChanged;
            // testing Checked calls the setter only for the newly chosen one.
            radio.CheckedChanged += (_, __) => { if (radio.Checked) set(); };
            return radio;
        }

        public static FlowLayoutPanel Row(string label, params Control[] controls)
        {
            var panel = new FlowLayoutPanel
            {
                AutoSize = true,
                WrapContents = false,
                Margin = new Padding(0, 2, 0, 2),
            };
            // With a null label the row holds only the controls; the minimum width of 170 lines up
            // the controls of rows that do have labels.
            if (label != null)
                panel.Controls.Add(new Label
                {
                    Text = label,
                    AutoSize = true,
                    Margin = new Padding(0, 6, 8, 0),
                    MinimumSize = new Size(170, 0),
                });
            foreach (var control in controls) panel.Controls.Add(control);
            return panel;
        }

        public static NumericUpDown Number(int min, int max, int value, Action<int> set, int width = 70)
        {
            // NumericUpDown throws when Value falls outside Minimum and Maximum, so the start
            // value is clamped first: with a range of 1 to 60, a stored 90 shows as 60. The setter
            // is not called for this clamp, because the handler is added afterwards.
            var box = new NumericUpDown { Minimum = min, Maximum = max, Value = Math.Max(min, Math.Min(max, value)), Width = width };
            box.ValueChanged += (_, __) => set((int)box.Value);
            return box;
        }

        public static Label Unit(string text) => new Label { Text = text, AutoSize = true, Margin = new Padding(4, 6, 0, 0) };

        public static ComboBox Combo<T>((T value, string title)[] items, T value, Action<T> set, int width = 190)
        {
            var combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = width };
            foreach (var it in items) combo.Items.Add(it.title);
            // Items are matched with Equals; a value not in the list selects the first entry
            // without calling the setter.
            int selected = Array.FindIndex(items, it => Equals(it.value, value));
            combo.SelectedIndex = selected < 0 ? 0 : selected;
            combo.SelectedIndexChanged += (_, __) =>
            {
                // The guard skips an index of -1, which means no selection.
                if (combo.SelectedIndex >= 0) set(items[combo.SelectedIndex].value);
            };
            return combo;
        }

        public static DateTimePicker Time(int minutes, Action<int> set)
        {
            // Minutes since midnight become a time of day on today's date: 510 shows as 08:30.
            var picker = new DateTimePicker
            {
                Format = DateTimePickerFormat.Custom,
                CustomFormat = "HH:mm",
                ShowUpDown = true,
                Width = 80,
                Value = DateTime.Today.AddMinutes(minutes),
            };
            // The reverse step turns 08:30 into 8 × 60 + 30 = 510; seconds and the date are
            // ignored.
            picker.ValueChanged += (_, __) => set(picker.Value.Hour * 60 + picker.Value.Minute);
            return picker;
        }

        public static LinkLabel Link(string text, string url)
        {
            var link = new LinkLabel { Text = text, AutoSize = true, LinkColor = Accent, ActiveLinkColor = Accent, Margin = new Padding(0, 3, 0, 3) };
            // Opens through TrayApp.Open, so a link that fails to open does nothing.
            link.LinkClicked += (_, __) => TrayApp.Open(url);
            return link;
        }

        // Buttons sized by their own label instead of Windows Forms'
        // fixed default, which clips anything longer than "OK" in Dutch.
        public static Button Button(string text, Action click)
        {
            var b = new Button
            {
                Text = text,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(6, 1, 6, 1),
                Margin = new Padding(0, 3, 6, 3),
            };
            b.Click += (_, __) => click();
            return b;
        }

        /// <summary>
        /// Only exactly 1 takes the singular; 0 and 2 both use the plural.
        /// </summary>
        public static string Seconds(int s) => Localization.Translate(s == 1 ? "second" : "seconds", s == 1 ? "seconde" : "seconden");
    }
}
