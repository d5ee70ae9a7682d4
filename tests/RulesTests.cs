// The rules the jobs rest on: schedule math, movement shapes, languages and the pause texts.
using System;
using System.Collections.Generic;
using System.Linq;
using Jigglr.Core;
using Jigglr.UI;
using Xunit;

namespace Jigglr.Tests
{
    public class RulesTests
    {
        /// <summary>
        /// Tests depend on this day being a Monday, since Schedule lists Monday as its only
        /// schedule day and one case expects the next day to fall outside it.
        /// </summary>
        static readonly DateTime Monday = new DateTime(2026, 12, 14);
        /// <summary>
        /// This is a 1920 by 1080 screen at the origin, so path tests expect X within 0 to 1919 and
        /// Y within 0 to 1079.
        /// </summary>
        static readonly RectD Desktop = new RectD(0, 0, 1920, 1080);

        /// <summary>
        /// Start and end are minutes after midnight; for example, 540 is 9:00 and 1020 is 17:00.
        /// </summary>
        static Settings Schedule(int start, int end, bool offset = false) => new Settings
        {
            ScheduleDays = new List<int> { (int)DayOfWeek.Monday },
            ScheduleStart = start,
            ScheduleEnd = end,
            ScheduleRandomOffset = offset,
        };

        [Fact]
        public void WindowCoversItsDaysFromStartUntilEnd()
        {
            // Inside the window, Window returns the start and end as date-times. The start is
            // inclusive: one second earlier gives null. The end is exclusive. A day not in
            // ScheduleDays gives null.
            var s = Schedule(540, 1020);
            Assert.Equal((Monday.AddHours(9), Monday.AddHours(17)), ScheduleLogic.Window(s, Monday.AddHours(9)));
            Assert.Null(ScheduleLogic.Window(s, Monday.AddHours(9).AddSeconds(-1)));
            Assert.Null(ScheduleLogic.Window(s, Monday.AddHours(17)));
            Assert.Null(ScheduleLogic.Window(s, Monday.AddDays(1).AddHours(12)));
            // A start after the end, such as 17:00 to 9:00, is not read as an overnight window; at
            // 20:00 it gives null. An empty span, such as 10:00 to 10:00, also gives null.
            Assert.Null(ScheduleLogic.Window(Schedule(1020, 540), Monday.AddHours(20)));
            Assert.Null(ScheduleLogic.Window(Schedule(600, 600), Monday.AddHours(10)));
        }

        [Fact]
        public void OffsetsAreOneToFiveMinutesAndTheSameAllDay()
        {
            // With the offset off, RandomOffset is zero whatever the seed.
            Assert.Equal(TimeSpan.Zero, ScheduleLogic.RandomOffset(false, 123));
            // Over 500 seeds, every offset is between 1 and 5 minutes in size, and both earlier
            // and later shifts occur.
            var minutes = Enumerable.Range(0, 500).Select(seed => ScheduleLogic.RandomOffset(true, seed).TotalMinutes).ToList();
            Assert.All(minutes, m => Assert.InRange(Math.Abs(m), 1, 5));
            Assert.Contains(minutes, m => m < 0);
            Assert.Contains(minutes, m => m > 0);

            // This window runs from 0:00 to 23:59. Equal results at noon and at 18:00 show the
            // offset is fixed for the day, not drawn again on each call. A start other than
            // midnight shows the offset was applied.
            var s = Schedule(0, 1439, offset: true);
            var atNoon = ScheduleLogic.Window(s, Monday.AddHours(12));
            Assert.Equal(atNoon, ScheduleLogic.Window(s, Monday.AddHours(18)));
            Assert.NotEqual(Monday, atNoon.Value.start);
            Assert.Equal(ScheduleLogic.DailyStop(s, Monday.AddHours(1)), ScheduleLogic.DailyStop(s, Monday.AddHours(23)));
        }

        [Fact]
        public void NextIntervalStaysWithinItsBounds()
        {
            // A fixed seed makes the 200 draws repeatable. With variation on, 60 seconds stays
            // within 45 to 75, which is plus or minus 25 percent.
            var rng = new Random(3);
            var natural = new Settings { MoveInterval = 60, NaturalVariation = true };
            Assert.All(Enumerable.Range(0, 200).Select(_ => ScheduleLogic.NextInterval(natural, rng)), i => Assert.InRange(i, 45, 75));
            // Without variation the interval is returned as set, except that 1 is raised to the
            // minimum of 5.
            Assert.Equal(60, ScheduleLogic.NextInterval(new Settings { MoveInterval = 60, NaturalVariation = false }, rng));
            Assert.Equal(5, ScheduleLogic.NextInterval(new Settings { MoveInterval = 1, NaturalVariation = false }, rng));
        }

        [Fact]
        public void TimesAreFormattedForPeople()
        {
            // 3725 seconds is 1 h 2 min 5 s, so the result is "1:02:05". Under an hour, the hours
            // are dropped. A negative span shows as "0:00".
            Assert.Equal("1:02:05", ScheduleLogic.FormatRemaining(TimeSpan.FromSeconds(3725)));
            Assert.Equal("2:05", ScheduleLogic.FormatRemaining(TimeSpan.FromSeconds(125)));
            Assert.Equal("0:00", ScheduleLogic.FormatRemaining(TimeSpan.FromSeconds(-3)));
            // FormatClock takes minutes after midnight, so 545 becomes 9 h 5 min, with the hour
            // zero-padded.
            Assert.Equal("09:05", ScheduleLogic.FormatClock(545));
        }

        /// <summary>
        /// Uses seed 5 and the test desktop, so each pattern's points are repeatable.
        /// </summary>
        static List<PointD> Path(MovePattern pattern, MoveRange range, PointD start) =>
            Patterns.Path(start, pattern, range, false, Desktop, new Random(5));

        [Fact]
        public void EachPatternHasItsShape()
        {
            var s = new PointD(500, 500);
            var nudge = Path(MovePattern.Nudge, MoveRange.Small, s);
            // Nudge on Small moves 2 px right, then returns to the start.
            Assert.Equal(new[] { new PointD(502, 500), s }, nudge);

            // Circle on Medium gives 16 points, all 30 px from a centre 30 px above the start, and
            // ends back on the start.
            var circle = Path(MovePattern.Circle, MoveRange.Medium, s);
            Assert.Equal(16, circle.Count);
            Assert.All(circle, p => Assert.Equal(30, PointD.Distance(p, new PointD(500, 470)), 6));
            Assert.Equal(s.X, circle.Last().X, 6);
            Assert.Equal(s.Y, circle.Last().Y, 6);

            var zigzag = Path(MovePattern.Zigzag, MoveRange.Medium, s);
            // Zigzag on Medium alternates 20 px below the start and the start's own Y, then
            // finishes on the start point.
            Assert.Equal(new[] { 520.0, 500, 520, 500, 520, 500, 500 }, zigzag.Select(p => p.Y));
            Assert.Equal(s, zigzag.Last());

            var wander = Path(MovePattern.Wander, MoveRange.Medium, s);
            // Wander on Medium ends 60 px from where it began.
            Assert.Equal(60, PointD.Distance(s, wander.Last()), 6);
        }

        [Fact]
        public void PathsStayOnTheDesktop()
        {
            // This start sits on the right and top edges, so every pattern's points must be kept
            // inside the desktop.
            var corner = new PointD(1919, 0);
            foreach (MovePattern pattern in Enum.GetValues(typeof(MovePattern)))
                Assert.All(Path(pattern, MoveRange.Medium, corner), p =>
                {
                    Assert.InRange(p.X, 0, 1919);
                    Assert.InRange(p.Y, 0, 1079);
                });
            // Full range carries Wander farther than Medium's 60 px. Clamp leaving the end point
            // unchanged shows it is already on screen.
            var full = Path(MovePattern.Wander, MoveRange.Full, new PointD(10, 10));
            Assert.True(PointD.Distance(new PointD(10, 10), full.Last()) > 60);
            Assert.Equal(full.Last(), Desktop.Clamp(full.Last()));
        }

        [Fact]
        public void LanguageChoosesTextsAndLinks()
        {
            // Localization is shared global state, so the finally block puts English back for the
            // other tests.
            try
            {
                Localization.Apply(AppLanguage.Dutch);
                // Translate returns whichever of its two texts matches the current language.
                Assert.Equal("nl", Localization.Translate("en", "nl"));
                // For Dutch, the website gets a trailing slash and the privacy link is unchanged.
                // English pages sit under "/en/".
                Assert.Equal(AppInfo.Website + "/", AppInfo.WebsiteLocalized);
                Assert.Equal(AppInfo.Privacy, AppInfo.PrivacyLocalized);
                Localization.Apply(AppLanguage.English);
                Assert.Equal("en", Localization.Translate("en", "nl"));
                Assert.Equal(AppInfo.Website + "/en/support/", AppInfo.SupportLocalized);
                Assert.Equal(AppInfo.Website + "/en/#download", AppInfo.DownloadLocalized);
            }
            finally { Localization.Apply(AppLanguage.English); }
        }

        [Fact]
        public void EachPauseKindHasItsText()
        {
            // English is set here so the expected texts hold whatever language an earlier test
            // left behind.
            Localization.Apply(AppLanguage.English);
            // A text is built for every PauseKind, with "zoom" as the app name that only
            // AppFrontmost puts into its text.
            var texts = Enum.GetValues(typeof(PauseKind)).Cast<PauseKind>().ToDictionary(k => k, k => TrayApp.PauseText(k, "zoom"));
            Assert.Equal("", texts[PauseKind.None]);
            Assert.Equal("Paused: on battery", texts[PauseKind.Battery]);
            Assert.Equal("Paused: battery low", texts[PauseKind.LowBattery]);
            Assert.Equal("Paused: screen locked", texts[PauseKind.Locked]);
            Assert.Equal("Paused: other user active", texts[PauseKind.UserSwitched]);
            Assert.Equal("Waiting for an external display", texts[PauseKind.NoExternalDisplay]);
            Assert.Equal("Waiting for a chosen app", texts[PauseKind.AppNotRunning]);
            Assert.Equal("Paused: zoom is in front", texts[PauseKind.AppFrontmost]);
        }
    }
}
