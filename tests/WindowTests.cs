// The settings window, the welcome wizard and the shortcut, driven through their own controls.
using System;
using System.Linq;
using System.Windows.Forms;
using Jigglr.Core;
using Jigglr.Platform;
using Jigglr.UI;
using Xunit;
using static Jigglr.Tests.Harness;

namespace Jigglr.Tests
{
    public class WindowTests
    {
        [Fact]
        public void SettingsWindowSavesEditsAndSwitchesLanguage()
        {
            var prefs = Prefs();
            // Starting with this off lets the checkbox click show up as a saved change.
            prefs.KeepDisplayOn = false;
            WithApp(prefs, app =>
            {
                var form = OpenSettings(app);
                // The window has five tabs. A larger index such as 9 is clamped to the last one,
                // tab 4.
                for (int tab = 0; tab < 5; tab++) { form.SelectedTab = tab; Assert.Equal(tab, form.SelectedTab); }
                form.SelectedTab = 9;
                Assert.Equal(4, form.SelectedTab);

                // Ticking the box saves at once: Settings.Load sees it with no save step.
                Find<CheckBox>(form, "Keep the display on").Checked = true;
                Assert.True(Settings.Load().KeepDisplayOn);

                // Choosing Dutch replaces the open window. Pump waits until the app's settingsForm
                // field points to a new form, and that form keeps the selected tab.
                All(form).OfType<ComboBox>().First(c => c.Items.Contains("Nederlands")).SelectedItem = "Nederlands";
                Pump(() => Field<SettingsForm>(app, "settingsForm") != form);
                var dutch = Field<SettingsForm>(app, "settingsForm");
                Assert.Equal("Jigglr-instellingen", dutch.Text);
                Assert.Equal(4, dutch.SelectedTab);
                Assert.Equal(AppLanguage.Dutch, Settings.Load().Language);
                // The tray menu is rebuilt in the new language too.
                Assert.Contains("Instellingen…", MenuTexts(app));
            });
        }

        [Fact]
        public void AppListsStoreBareNamesOnce()
        {
            var prefs = Prefs();
            WithApp(prefs, app =>
            {
                var form = OpenSettings(app);
                form.SelectedTab = 3;
                // The editable drop-down is the box for typing app names; its Add button shares
                // the same parent.
                var pick = All(form).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown);
                var add = Find<Button>(pick.Parent, "Add");
                // Names are trimmed and lose a ".exe" ending in any case. "NOTEPAD" then counts as
                // a repeat, and " .exe" leaves nothing, so neither is added.
                foreach (var typed in new[] { "  notepad.EXE ", "NOTEPAD", " .exe" }) { pick.Text = typed; add.PerformClick(); }
                // The same prefs object that the app edits is checked, as well as the saved file.
                Assert.Equal(new[] { "notepad" }, prefs.OnlyWhileAppsRunning);
                Assert.Equal(new[] { "notepad" }, Settings.Load().OnlyWhileAppsRunning);
            });
        }

        [Fact]
        public void WelcomeWizardSavesTheModeAndCloses()
        {
            var prefs = Prefs();
            // Starting in Move makes choosing Invisible an observable change.
            prefs.Mode = KeepAwakeMode.Move;
            WithApp(prefs, app =>
            {
                var welcome = new WelcomeForm(app);
                welcome.Show();
                // Continue leaves the first page. The mode radio button saves as soon as it is
                // checked, before the wizard finishes.
                Find<Button>(welcome, "Continue").PerformClick();
                Find<RadioButton>(welcome, "Invisible: only prevent sleep").Checked = true;
                Assert.Equal(KeepAwakeMode.Invisible, Settings.Load().Mode);
                // Finishing sets the dialog result to OK and disposes the form.
                Find<Button>(welcome, "Start using Jigglr").PerformClick();
                Assert.Equal(DialogResult.OK, welcome.DialogResult);
                Assert.True(welcome.IsDisposed);
            });
        }

        [Fact]
        public void ShortcutIsDescribedAndARefusalShows()
        {
            // The modifier mask 3 reads as Ctrl+Alt. ModifiersFrom turns the Keys flags into that
            // same mask format.
            Assert.Equal("Ctrl+Alt+J", HotKey.Describe(3, (int)Keys.J));
            int typed = HotKey.ModifiersFrom(Keys.Control | Keys.Shift);
            Assert.Equal("Ctrl+Shift+F5", HotKey.Describe(typed, (int)Keys.F5));

            var prefs = Prefs();
            prefs.HotkeyKey = (int)Keys.Delete; // Ctrl+Alt+Delete belongs to Windows
            WithApp(prefs, app =>
            {
                // Registration already failed while the app started, so the flag is set before the
                // window opens.
                Assert.True(app.HotkeyFailed);
                var error = Find<Label>(OpenSettings(app), "This shortcut is already used by another app. Choose another one.");
                Assert.True(error.Visible);
                // Reset clears the failure and hides the error label.
                Find<Button>(error.Parent, "Reset").PerformClick();
                Assert.False(app.HotkeyFailed);
                Assert.False(error.Visible);
            });
        }

        [Fact]
        public void AutostartWritesMovesAndRemovesTheRunValue()
        {
            // Reads the "Jigglr" value from the current user's Run key; if the key is missing, the
            // result is null.
            static object Run()
            {
                using (var run = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run"))
                    return run?.GetValue("Jigglr");
            }
            Assert.True(Autostart.SetEnabled(true));
            // The value stored is the quoted executable path followed by "--autostart".
            Assert.Equal("\"" + Application.ExecutablePath + "\" --autostart", Run());
            // While autostart is on, RefreshPathIfEnabled rewrites the value to the new path.
            Autostart.RefreshPathIfEnabled("/elsewhere/Jigglr.exe");
            Assert.Equal("\"/elsewhere/Jigglr.exe\" --autostart", Run());
            Assert.True(Autostart.SetEnabled(false));
            Assert.False(Autostart.IsEnabled);
        }
    }
}
