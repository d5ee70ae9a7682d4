// The settings file: what is saved comes back, and old, broken or out-of-range files still load.
using System.Collections.Generic;
using System.IO;
using Jigglr.Core;
using Xunit;
using static Jigglr.Tests.Harness;

namespace Jigglr.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void SaveThenLoadGivesTheSameValues()
        {
            var saved = Prefs();
            saved.Pattern = MovePattern.Zigzag;
            saved.Scroll = ScrollDirection.Both;
            saved.ClickPoints.Add(new ClickPoint(10, 20));
            saved.ScheduleDays = new List<int> { 0, 6 };
            saved.PauseWhenAppsFrontmost.Add("game");
            saved.Save();
            // Comparing the JSON covers every field, including the lists and the click point added
            // above.
            Assert.Equal(saved.ToJson(), Settings.Load().ToJson());
        }

        [Fact]
        public void OlderOrBrokenFilesLoadDefaults()
        {
            // Prefs is called here only for its side effects; its return value is not used.
            Prefs();
            string defaults = new Settings().ToJson();
            Directory.CreateDirectory(Path.GetDirectoryName(Settings.DefaultPath));

            // A file with one field loads that field and defaults for the rest. Setting
            // MoveInterval back to 60 then matches a new Settings, so 60 is the default.
            File.WriteAllText(Settings.DefaultPath, "{\"MoveInterval\":120}");
            var old = Settings.Load();
            Assert.Equal(120, old.MoveInterval);
            old.MoveInterval = 60;
            Assert.Equal(defaults, old.ToJson());

            // Truncated JSON does not throw; Load falls back to defaults.
            File.WriteAllText(Settings.DefaultPath, "{\"MoveInterval\":");
            Assert.Equal(defaults, Settings.Load().ToJson());
        }

        [Fact]
        public void NormalizeBringsValuesBackIntoRange()
        {
            // Every value here is out of range, and both lists are null.
            var s = Settings.FromJson("{\"MoveInterval\":1,\"StartDelay\":-5,\"LowBatteryThreshold\":100,\"StopAtMinutes\":2000," +
                "\"ScheduleStart\":-1,\"ScheduleEnd\":1440,\"ScheduleDays\":[1,1,7,-1,3],\"ClickPoints\":null,\"OnlyWhileAppsRunning\":null}");
            s.Normalize();
            // Normalize clamps each value: 1 becomes 5, -5 becomes 0, 100 becomes 95, 2000 becomes
            // 1439, -1 becomes 0 and 1440 becomes 1439.
            Assert.Equal(new[] { 5, 0, 95, 1439, 0, 1439 },
                new[] { s.MoveInterval, s.StartDelay, s.LowBatteryThreshold, s.StopAtMinutes, s.ScheduleStart, s.ScheduleEnd });
            // Days outside 0 to 6 and repeats are dropped, in the original order, so [1,1,7,-1,3]
            // becomes [1,3]. Null lists become empty.
            Assert.Equal(new List<int> { 1, 3 }, s.ScheduleDays);
            Assert.Empty(s.ClickPoints);
            Assert.Empty(s.OnlyWhileAppsRunning);
        }
    }
}
