/*
 * Drives the keep-awake state from a one-second Windows Forms timer. Each Tick ends an expired
 * session, applies the daily stop and the schedule window, works out the current pause reason,
 * updates SetThreadExecutionState and, once the next action time has passed, performs a mouse
 * action. Start, Stop, Toggle and the system event handlers only change shared fields and then
 * call Tick, so all the rules run in one place and in one order. Changed is raised at the end of
 * every Tick so listeners can redraw, including the countdown.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Jigglr.Core;
using Jigglr.Platform;
using static Jigglr.Platform.Native;
using Microsoft.Win32;

namespace Jigglr.Engine
{
    /// <summary>
    /// The awake engine. Keeps the PC awake with SetThreadExecutionState, simulates small mouse
    /// movements, reacts to idleness/Windows-lock/battery, evaluates schedules, and tracks timers.
    /// </summary>
    internal sealed class AwakeEngine : IDisposable
    {
        public event Action Changed;

        public bool IsOn { get; private set; }
        public DateTime? EndDate { get; private set; }
        public bool StartedBySchedule { get; private set; }
        public PauseKind Pause { get; private set; }
        public string PauseApp { get; private set; }
        public DateTime? LastAction { get; private set; }

        /// <summary>Whether the engine is on and not paused.</summary>
        public bool IsRunning => IsOn && Pause == PauseKind.None;

        /// <summary>
        /// Can be slightly negative for up to a second, between the end passing and the next Tick
        /// clearing EndDate.
        /// </summary>
        public TimeSpan? Remaining => EndDate is { } end ? end - DateTime.Now : null;

        private readonly Settings prefs;
        private readonly Timer timer;
        private readonly Random rng = new Random();

        /// <summary>
        /// The first two flags are set by session-switch events and read by CurrentPause;
        /// actionBusy keeps a slow motion from overlapping the next one while PerformAction awaits.
        /// </summary>
        private bool screenLocked, sessionInactive, actionBusy;
        private DateTime sessionStart = DateTime.Now;
        /// <summary>
        /// MaxValue means no action is due until BeginSession sets a real time.
        /// </summary>
        private DateTime nextActionAt = DateTime.MaxValue;
        /// <summary>
        /// When false, the next ApplyExecutionState calls the API even if the computed state equals
        /// appliedState.
        /// </summary>
        private bool stateApplied;
        private ExecutionState appliedState;
        /// <summary>
        /// Set by Stop and the daily stop to the end of the current window, so ApplySchedule does
        /// not switch the engine straight back on during that window.
        /// </summary>
        private DateTime? scheduleSkipUntil;
        private long? lastAutoStopDay;
        /// <summary>
        /// MinValue makes the first running-apps check happen on the first Tick.
        /// </summary>
        private DateTime lastProcessCheck = DateTime.MinValue;
        private bool cachedAppRunning = true;

        public AwakeEngine(Settings prefs)
        {
            this.prefs = prefs;
            // SystemEvents are static and hold a reference to this engine until Dispose
            // unsubscribes.
            SystemEvents.SessionSwitch += OnSessionSwitch;
            SystemEvents.PowerModeChanged += OnPowerModeChanged;

            // A Forms timer ticks on the UI thread, so every SetThreadExecutionState call comes
            // from one thread; that matters because the state belongs to the calling thread.
            timer = new Timer { Interval = 1_000 };
            timer.Tick += (_, _) => Tick();
            timer.Start();

            if (prefs.ActivateOnLaunch) Start(null);
            Tick();
        }

        // ---- Manual controls ----

        public void Start(TimeSpan? duration)
        {
            IsOn = true;
            // A manual session is never ended by the schedule window closing, because
            // ApplySchedule only stops sessions it started.
            StartedBySchedule = false;
            // Clearing the skip lets the schedule take over again after a later manual Stop.
            scheduleSkipUntil = null;
            EndDate = duration is { } d ? DateTime.Now + d : null;
            BeginSession();
            Tick();
        }

        /// <summary>
        /// At 21:30, for example, the duration is 2 h 30 min, up to the next midnight.
        /// </summary>
        public void StartUntilEndOfDay() => Start(ScheduleLogic.EndOfDay(DateTime.Now) - DateTime.Now);

        public void Stop()
        {
            // With a 9:00–17:00 window, stopping at 11:00 sets the skip until 17:00.
            if (prefs.ScheduleEnabled && ScheduleLogic.Window(prefs, DateTime.Now) is { } w)
                scheduleSkipUntil = w.end;
            IsOn = false;
            EndDate = null;
            StartedBySchedule = false;
            Tick();
        }

        public void Toggle()
        {
            if (IsOn) Stop();
            else Start(null);
        }

        /// <summary>Call after changing preferences, to apply immediately.</summary>
        public void SettingsChanged()
        {
            stateApplied = false;
            // Forces a fresh process check, so changes to the app list take effect on this Tick.
            lastProcessCheck = DateTime.MinValue;
            Tick();
        }

        // ---- Core ----

        private void BeginSession()
        {
            sessionStart = DateTime.Now;
            // A positive StartDelay sets the first action's delay; otherwise the normal random
            // interval is used.
            double delay = prefs.StartDelay > 0 ? prefs.StartDelay : ScheduleLogic.NextInterval(prefs, rng);
            nextActionAt = DateTime.Now.AddSeconds(delay);
        }

        private void Tick()
        {
            DateTime now = DateTime.Now;

            if (EndDate is { } end && now >= end)
            {
                IsOn = false;
                EndDate = null;
                StartedBySchedule = false;
            }

            // The daily stop and the schedule run after the end check, so the pause reason and
            // execution state below see the final on/off value.
            ApplyDailyStop(now);
            ApplySchedule(now);

            if (!IsOn)
            {
                Pause = PauseKind.None;
                PauseApp = null;
            }
            else
            {
                (Pause, PauseApp) = CurrentPause(now);
            }

            // Paused or off, only Continuous is set, which releases the system and display
            // requirements.
            ApplyExecutionState();

            if (IsRunning && now >= nextActionAt)
                PerformAction(now);

            Changed?.Invoke();
        }

        private void ApplyDailyStop(DateTime now)
        {
            // The stop happens at most once per calendar day, and only when the session began
            // before the stop time; with an 18:00 stop, a session started at 19:00 keeps running.
            if (!prefs.StopAtTimeEnabled || !IsOn) return;
            long day = ScheduleLogic.DayNumber(now);
            if (lastAutoStopDay == day) return;
            var stop = ScheduleLogic.DailyStop(prefs, now);
            if (now >= stop && sessionStart < stop)
            {
                lastAutoStopDay = day;
                // As with Stop, the schedule waits for the current window to end.
                if (prefs.ScheduleEnabled && ScheduleLogic.Window(prefs, now) is { } w) scheduleSkipUntil = w.end;
                IsOn = false;
                EndDate = null;
                StartedBySchedule = false;
            }
        }

        private void ApplySchedule(DateTime now)
        {
            // Disabling the schedule ends only sessions it started; manual sessions are left
            // alone.
            if (!prefs.ScheduleEnabled)
            {
                if (StartedBySchedule)
                {
                    IsOn = false;
                    EndDate = null;
                    StartedBySchedule = false;
                }
                scheduleSkipUntil = null;
                return;
            }
            if (scheduleSkipUntil is { } skip && now >= skip) scheduleSkipUntil = null;

            if (ScheduleLogic.Window(prefs, now) is { } w)
            {
                // The schedule starts the engine only when it is off and not skipped; EndDate is
                // the window end, so the end check in Tick also stops it.
                if (!IsOn && scheduleSkipUntil is null)
                {
                    IsOn = true;
                    StartedBySchedule = true;
                    EndDate = w.end;
                    BeginSession();
                }
            }
            else if (StartedBySchedule)
            {
                // Outside any window, for example after the schedule days change, a
                // schedule-started session is ended.
                IsOn = false;
                EndDate = null;
                StartedBySchedule = false;
            }
        }

        private (PauseKind, string) CurrentPause(DateTime now)
        {
            // Reasons are checked in order and the first match wins, so a locked screen is
            // reported even while on battery.
            if (prefs.PauseWhenLocked && screenLocked) return (PauseKind.Locked, null);
            if (sessionInactive) return (PauseKind.UserSwitched, null);

            var power = SystemInformation.PowerStatus;
            if (power.PowerLineStatus == PowerLineStatus.Offline)
            {
                if (prefs.PauseOnBattery) return (PauseKind.Battery, null);
                float pct = power.BatteryLifePercent;
                // BatteryLifePercent is a fraction here; with a threshold of 20, a reading of 0.15
                // gives 15 < 20 and pauses, while readings above 1 never match.
                if (prefs.PauseOnLowBattery && pct <= 1f && pct * 100f < prefs.LowBatteryThreshold)
                    return (PauseKind.LowBattery, null);
            }

            if (prefs.OnlyWithExternalDisplay && Screen.AllScreens.Length < 2)
                return (PauseKind.NoExternalDisplay, null);

            if (prefs.OnlyWhileAppsRunning.Count > 0)
            {
                // Listing processes is costly, so the result is cached and refreshed at most every
                // five seconds; between refreshes cachedAppRunning decides.
                if ((now - lastProcessCheck).TotalSeconds >= 5)
                {
                    lastProcessCheck = now;
                    cachedAppRunning = prefs.OnlyWhileAppsRunning.Any(IsProcessRunning);
                }
                if (!cachedAppRunning) return (PauseKind.AppNotRunning, null);
            }

            if (prefs.PauseWhenAppsFrontmost.Count > 0)
            {
                var front = InputSimulator.ForegroundProcessName();
                // Names are compared ignoring case, and the configured spelling is what is
                // reported as PauseApp.
                var match = front is null ? null
                    : prefs.PauseWhenAppsFrontmost.FirstOrDefault(a => string.Equals(a, front, StringComparison.OrdinalIgnoreCase));
                if (match != null) return (PauseKind.AppFrontmost, match);
            }

            return (PauseKind.None, null);
        }

        private static bool IsProcessRunning(string name)
        {
            try
            {
                var procs = System.Diagnostics.Process.GetProcessesByName(name);
                bool any = procs.Length > 0;
                // Each Process object is disposed once it has been counted.
                foreach (var p in procs) p.Dispose();
                return any;
            }
            catch { return false; }
        }

        private void ApplyExecutionState()
        {
            ExecutionState state = ExecutionState.Continuous;
            if (IsRunning)
            {
                state |= ExecutionState.SystemRequired;
                if (prefs.KeepDisplayOn) state |= ExecutionState.DisplayRequired;
            }
            // The API is called only when the state changes or stateApplied was cleared.
            if (stateApplied && state == appliedState) return;
            Native.SetThreadExecutionState(state);
            appliedState = state;
            stateApplied = true;
        }

        private async void PerformAction(DateTime now)
        {
            double idle = InputSimulator.UserIdleSeconds;
            // If the user was active in the last three seconds, the action is postponed by the
            // interval minus the idle time, at least three seconds; interval 60 and idle 1 give 59
            // s.
            if (prefs.OnlyWhenIdle && idle < 3)
            {
                nextActionAt = now.AddSeconds(Math.Max(3, ScheduleLogic.NextInterval(prefs, rng) - idle));
                return;
            }
            nextActionAt = now.AddSeconds(ScheduleLogic.NextInterval(prefs, rng));
            LastAction = now;

            // This runs in every mode, so the non-Move modes still re-assert SystemRequired on
            // each action.
            Native.SetThreadExecutionState(appliedState | ExecutionState.SystemRequired);

            // Only Move mode plays a motion, and a motion still playing from an earlier Tick makes
            // this one skip.
            if (prefs.Mode != KeepAwakeMode.Move || actionBusy) return;
            actionBusy = true;
            try { await MotionPlayer.Play(prefs, rng); }
            catch (Exception) { /* never let a failed motion break the app */ }
            finally { actionBusy = false; }
        }

        private void OnSessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            switch (e.Reason)
            {
                case SessionSwitchReason.SessionLock: screenLocked = true; break;
                case SessionSwitchReason.SessionUnlock: screenLocked = false; break;
                case SessionSwitchReason.ConsoleDisconnect:
                case SessionSwitchReason.RemoteDisconnect: sessionInactive = true; break;
                case SessionSwitchReason.ConsoleConnect:
                case SessionSwitchReason.RemoteConnect:
                case SessionSwitchReason.SessionLogon: sessionInactive = false; break;
            }
            // Ticking at once updates the pause state without waiting for the timer.
            Tick();
        }

        private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            if (e.Mode == PowerModes.Resume)
            {
                stateApplied = false; // re-assert after sleep
                // After resume the execution state is re-asserted on the next Tick, and the first
                // action waits five seconds.
                nextActionAt = DateTime.Now.AddSeconds(5);
            }
        }

        public void Dispose()
        {
            timer.Stop();
            timer.Dispose();
            SystemEvents.SessionSwitch -= OnSessionSwitch;
            SystemEvents.PowerModeChanged -= OnPowerModeChanged;
            // Continuous alone clears any requirement this thread set.
            Native.SetThreadExecutionState(ExecutionState.Continuous);
        }
    }
}
