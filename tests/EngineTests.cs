// The engine's jobs as the tray app drives them: on and off, timers, moving, schedule, daily stop
// and the pause rules.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Jigglr.Core;
using Jigglr.Engine;
using Jigglr.Platform;
using Xunit;
using static Jigglr.Platform.Native;
using static Jigglr.Tests.Harness;

namespace Jigglr.Tests
{
    public class EngineTests
    {
        [Fact]
        public void ToggleSwitchesOnAndOffWithTheExecutionState()
        {
            var prefs = Prefs();
            prefs.KeepDisplayOn = true;
            WithApp(prefs, app =>
            {
                app.Engine.Toggle();
                Assert.True(app.Engine.IsOn && app.Engine.IsRunning);
                Assert.Equal("Jigglr is on", app.StatusText());
                // The stand-in answers with the state in force: what the engine set on this thread.
                Assert.Equal(ExecutionState.Continuous | ExecutionState.SystemRequired | ExecutionState.DisplayRequired,
                    SetThreadExecutionState(ExecutionState.Continuous | ExecutionState.SystemRequired | ExecutionState.DisplayRequired));

                app.Engine.Toggle();
                Assert.False(app.Engine.IsOn || app.Engine.IsRunning);
                Assert.Equal("Jigglr is off", app.StatusText());
                // Passing Continuous alone expects Continuous back: after the second Toggle the
                // engine holds no system or display request.
                Assert.Equal(ExecutionState.Continuous, SetThreadExecutionState(ExecutionState.Continuous));
            });
        }

        [Fact]
        public void ShortcutPressSwitchesOn()
        {
            WithApp(Prefs(), app =>
            {
                // Ctrl, Alt (Keys.Menu) and J make up the default shortcut from SetDefaults:
                // HotkeyModifiers 3 and HotkeyKey 74. The keys are released in reverse order.
                var keys = new[] { Keys.ControlKey, Keys.Menu, Keys.J };
                foreach (var key in keys) keybd_event((byte)key, 0, 0, UIntPtr.Zero);
                foreach (var key in keys.Reverse()) keybd_event((byte)key, 0, KeyUp, UIntPtr.Zero);
                // Pump keeps messages flowing so WM_HOTKEY reaches HotKey's hidden window. It also
                // returns after 5000 ms with the engine still off, hence the assertion.
                Pump(() => app.Engine.IsOn);
                Assert.True(app.Engine.IsOn);
            });
        }

        [Fact]
        public void InputPostponesTheActionUntilTheUserIsIdle()
        {
            var prefs = Prefs();
            prefs.Mode = KeepAwakeMode.Invisible;
            prefs.StartDelay = 1;
            prefs.MoveInterval = 5;
            // Without variation the delays stay exactly 1 s and 5 s, so the two waits below can
            // bracket the first action.
            prefs.NaturalVariation = false;
            WithApp(prefs, app =>
            {
                app.Engine.Start(null);
                InputSimulator.SilentKeyPress(); // reaches the X display as the user's own input
                // This wait is meant to run its full 2.5 s: the key press made the user look busy,
                // so no action may appear yet.
                Pump(() => app.Engine.LastAction != null, 2500);
                Assert.Null(app.Engine.LastAction);
                // A further 6 s, 8.5 s in all, leaves room for the postponed action.
                Pump(() => app.Engine.LastAction != null, 6000);
                Assert.NotNull(app.Engine.LastAction);
            });
        }

        [Fact]
        public void TimedSessionsEndByThemselves()
        {
            WithApp(Prefs(), app =>
            {
                app.Engine.Start(TimeSpan.FromSeconds(1.9));
                // Read right after Start, so between 1 s and 1.9 s remain. The menu shows whole
                // seconds, so any of these reads 0:01.
                Assert.InRange(app.Engine.Remaining.Value.TotalSeconds, 1, 1.9);
                Assert.Contains("Time left: 0:01", MenuTexts(app));
                Pump(() => !app.Engine.IsOn);
                Assert.False(app.Engine.IsOn);
                Assert.Null(app.Engine.Remaining);
                Assert.DoesNotContain(MenuTexts(app), t => t.StartsWith("Time left"));

                app.Engine.StartUntilEndOfDay();
                Assert.True(app.Engine.IsOn);
                // Until end of day means midnight tonight, allowed 2 s either way.
                Assert.Equal(DateTime.Today.AddDays(1), app.Engine.EndDate.Value, TimeSpan.FromSeconds(2));
            });
        }

        [Fact]
        public void MoveActionFollowsThePatternAndComesBack()
        {
            var prefs = Prefs();
            prefs.Mode = KeepAwakeMode.Move;
            prefs.Pattern = MovePattern.Wander;
            prefs.Range = MoveRange.Medium;
            prefs.NaturalVariation = false;
            var start = new PointD(300, 200);
            InputSimulator.MoveTo(start);
            // The same seed 7 goes to Patterns.Path here and to MotionPlayer.Play, so the test
            // expects both to give the same points. They are rounded the way InputSimulator.MoveTo
            // rounds.
            var expected = Patterns.Path(start, prefs.Pattern, prefs.Range, false, InputSimulator.VirtualDesktop, new Random(7))
                .Select(p => new Point((int)Math.Round(p.X), (int)Math.Round(p.Y))).ToList();

            var seen = new List<Point>();
            var play = MotionPlayer.Play(prefs, new Random(7));
            while (!play.IsCompleted)
            {
                Application.DoEvents();
                // Records each new cursor position while the player's task runs. On the empty
                // list, LastOrDefault gives Point.Empty, (0, 0).
                if (seen.LastOrDefault() != Cursor.Position) seen.Add(Cursor.Position);
            }
            Assert.Null(play.Exception);

            // Drops the first and last recordings, the start and the return: with 10 recorded
            // points, items 1 to 8 are checked against the path.
            Assert.All(seen.Skip(1).Take(seen.Count - 2), p => Assert.Contains(p, expected));
            Assert.Contains(expected.Last(), seen);
            // A Medium wander is expected to end about 60 px from the start.
            Assert.InRange(PointD.Distance(start, new PointD(expected.Last().X, expected.Last().Y)), 59, 61);
            Assert.Equal(new Point(300, 200), Cursor.Position);
        }

        [Fact]
        public void ScheduleSwitchesOnAndAManualStopHolds()
        {
            var prefs = Prefs();
            prefs.ScheduleEnabled = true;
            prefs.ScheduleDays = Enumerable.Range(0, 7).ToList();
            // 0 to 1439 covers every minute of every day, so the app is expected to be on from
            // construction, started by the schedule.
            prefs.ScheduleStart = 0;
            prefs.ScheduleEnd = 1439;
            WithApp(prefs, app =>
            {
                Assert.True(app.Engine.IsOn && app.Engine.StartedBySchedule);
                Assert.Equal("Jigglr is on (schedule)", app.StatusText());

                app.Engine.Stop();
                // Re-evaluating the settings inside the schedule window must not undo the manual
                // Stop.
                app.Engine.SettingsChanged();
                Assert.False(app.Engine.IsOn);
            });
        }

        [Fact]
        public void DailyStopEndsOnlySessionsBegunBeforeIt()
        {
            var prefs = Prefs();
            prefs.StopAtTimeEnabled = true;
            // The current minute, so the daily stop is due now.
            prefs.StopAtMinutes = DateTime.Now.Hour * 60 + DateTime.Now.Minute;
            // An all-day schedule window must not switch the engine straight back on.
            prefs.ScheduleEnabled = true;
            prefs.ScheduleDays = Enumerable.Range(0, 7).ToList();
            prefs.ScheduleStart = 0;
            prefs.ScheduleEnd = 1439;
            using var engine = new AwakeEngine(prefs);
            engine.Start(null);
            Assert.True(engine.IsOn);

            // Backdates the private sessionStart by an hour so the session counts as begun before
            // the stop time; SettingsChanged then applies the stop.
            typeof(AwakeEngine).GetField("sessionStart", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(engine, DateTime.Now.AddHours(-1));
            engine.SettingsChanged();
            Assert.False(engine.IsOn);
        }

        [Fact]
        public void PauseRulesGiveTheirKindAndText()
        {
            var prefs = Prefs();
            string self = Process.GetCurrentProcess().ProcessName;
            // The test relies on the app holding this same prefs object, so each change below
            // takes effect at app.SettingsChanged.
            WithApp(prefs, app =>
            {
                void Expect(PauseKind kind, string text)
                {
                    app.SettingsChanged();
                    Assert.Equal(kind, app.Engine.Pause);
                    Assert.Equal(text, app.StatusText());
                }
                app.Engine.Start(null);

                prefs.OnlyWithExternalDisplay = true;
                Expect(PauseKind.NoExternalDisplay, "Waiting for an external display");
                Assert.False(app.Engine.IsRunning);
                prefs.OnlyWithExternalDisplay = false;

                prefs.OnlyWhileAppsRunning.Add("no-such-app");
                Expect(PauseKind.AppNotRunning, "Waiting for a chosen app");
                prefs.OnlyWhileAppsRunning.Add(self);
                // One listed app running is enough: the missing one stops pausing once this
                // process's own name is on the list.
                Expect(PauseKind.None, "Jigglr is on");

                OpenSettings(app); // brings the program's own window to the front
                prefs.PauseWhenAppsFrontmost.Add(self.ToUpperInvariant());
                // The frontmost match ignores case, and the text shows the name as listed.
                Expect(PauseKind.AppFrontmost, "Paused: " + self.ToUpperInvariant() + " is in front");
            });
        }
    }
}
