/*
 * Computes schedule times from preferences and today's date: the daily active window, the daily
 * stop time, the gap between actions and display strings. Optional daily offsets are derived from
 * the day number with fixed seeds, so a given day always produces the same shifted times and every
 * call on that day agrees.
 */
using System;
using System.Runtime.CompilerServices;

namespace Jigglr.Core
{
    /// <summary>
    /// Schedule math: daily window with optional random offset, daily stop time, and
    /// random-interval movement.
    /// </summary>
    public static class ScheduleLogic
    {
        /// <summary>
        /// Deterministic signed offset of 1 to 5 minutes per day: positive = later,
        /// negative = earlier, "varies by one to five minutes each day".
        /// </summary>
        public static TimeSpan RandomOffset(bool enabled, long seed)
        {
            if (!enabled) return TimeSpan.Zero;
            ulong x = (ulong)(seed * -7046029254386353131L); // splitmix64-style mixing
            x ^= x >> 31;
            // The magnitude is 1 to 5 minutes, and bit 8 of the mixed value picks later or
            // earlier.
            double minutes = 1 + (x % 5);
            return TimeSpan.FromMinutes(((x >> 8 & 1) == 0 ? 1 : -1) * minutes);
        }

        public static long DayNumber(DateTime date)
        {
            // Whole days since DateTime.MinValue, ignoring the time of day.
            return (long)(date.Date - DateTime.MinValue).TotalDays;
        }

        public static (DateTime start, DateTime end)? Window(Settings s, DateTime now)
        {
            // Days are stored as DayOfWeek numbers, Sunday being 0; a window whose end is not
            // after its start is never active, so none can run past midnight.
            if (!s.ScheduleDays.Contains((int)now.DayOfWeek)) return null;
            if (s.ScheduleEnd <= s.ScheduleStart) return null;

            long day = DayNumber(now);
            DateTime midnight = now.Date;
            DateTime start = midnight.AddMinutes(s.ScheduleStart) + RandomOffset(s.ScheduleRandomOffset, day);
            // Start, end and daily stop use different seeds (day, day*7+1, day*3), so their
            // offsets vary independently.
            DateTime end = midnight.AddMinutes(s.ScheduleEnd) + RandomOffset(s.ScheduleRandomOffset, day * 7 + 1);
            return (now >= start && now < end) ? (start, end) : null;
        }

        public static DateTime DailyStop(Settings s, DateTime now) =>
            now.Date.AddMinutes(s.StopAtMinutes) + RandomOffset(s.ScheduleRandomOffset, DayNumber(now) * 3);

        public static DateTime EndOfDay(DateTime now) => now.Date.AddDays(1);

        /// <summary>Random gap between movements; always at least the minimum.</summary>
        public static double NextInterval(Settings s, Random rng)
        {
            // Natural variation spreads the interval by ±25%: 60 gives 45 to 75 seconds; anything
            // below 5 is raised to 5 first.
            double baseInterval = Math.Max(5, s.MoveInterval);
            return s.NaturalVariation ? baseInterval * (0.75 + rng.NextDouble() * 0.5) : baseInterval;
        }

        public static string FormatRemaining(TimeSpan t)
        {
            if (t < TimeSpan.Zero) t = TimeSpan.Zero;
            int hours = (int)t.TotalHours;
            // 3725 s shows as "1:02:05", 125 s as "2:05", and negative values as "0:00";
            // FormatClock(545) gives "09:05".
            return hours > 0 ? $"{hours}:{t.Minutes:00}:{t.Seconds:00}" : $"{t.Minutes}:{t.Seconds:00}";
        }

        public static string FormatClock(int minutes) => $"{minutes / 60:00}:{minutes % 60:00}";
    }
}
