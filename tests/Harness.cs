// Shared setup for the tests: a tray app on the program's own settings file, message pumping, and
// reaching the private parts the program keeps to itself.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Jigglr.Core;
using Jigglr.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Jigglr.Tests
{
    static class Harness
    {
        /// <summary>Settings as a returning English user has them: no welcome wizard.</summary>
        public static Settings Prefs()
        {
            File.Delete(Settings.DefaultPath);
            return new Settings { WelcomeShown = true, Language = AppLanguage.English };
        }

        /// <summary>Runs the test against a tray app, then quits it as the menu's Quit does.</summary>
        public static void WithApp(Settings prefs, Action<TrayApp> test)
        {
            var app = new TrayApp(prefs, false);
            try { test(app); }
            finally { app.ExitThread(); Localization.Apply(AppLanguage.English); }
        }

        public static void Pump(Func<bool> done, int ms = 5000)
        {
            var watch = Stopwatch.StartNew();
            while (!done() && watch.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(5); }
        }

        public static T Field<T>(object owner, string name) =>
            (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);

        public static IEnumerable<Control> All(Control root) =>
            root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

        public static T Find<T>(Control root, string text) where T : Control =>
            All(root).OfType<T>().First(c => c.Text == text);

        public static SettingsForm OpenSettings(TrayApp app)
        {
            app.ShowSettings();
            return Field<SettingsForm>(app, "settingsForm");
        }

        /// <summary>The tray menu's item texts, built as when the menu opens.</summary>
        public static string[] MenuTexts(TrayApp app)
        {
            typeof(TrayApp).GetMethod("BuildMenu", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(app, null);
            return Field<ContextMenuStrip>(app, "menu").Items.Cast<ToolStripItem>().Select(i => i.Text).ToArray();
        }
    }
}
