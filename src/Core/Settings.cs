/*
 * The user's preferences and the choices they are made of. Settings is stored as JSON with the
 * data-contract serializer in the user's roaming profile. Data contracts skip constructors, so the
 * defaults are set again before each read: a file from an older version that lacks some members
 * loads with the defaults for those. Normalize keeps every value inside what the settings window
 * offers, whatever the file held.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Jigglr.Core
{
    /// <summary>
    /// The data-contract JSON serializer writes these enums as their numbers, so a saved file holds
    /// 0 for Invisible and 1 for Move. Inserting or reordering members changes what existing files
    /// mean.
    /// </summary>
    public enum KeepAwakeMode { Invisible, Move }
    public enum MovePattern { Nudge, Circle, Zigzag, Wander }
    public enum MoveRange { Small, Medium, Full }
    public enum ScrollDirection { Off, Vertical, Horizontal, Both }
    public enum AppLanguage { System, Dutch, English }
    public enum PauseKind { None, Battery, LowBattery, Locked, UserSwitched, NoExternalDisplay, AppNotRunning, AppFrontmost }

    [DataContract]
    public sealed class Settings
    {
        [DataMember] public KeepAwakeMode Mode { get; set; }
        [DataMember] public bool KeepDisplayOn { get; set; }
        [DataMember] public bool ActivateOnLaunch { get; set; }
        [DataMember] public bool HotkeyEnabled { get; set; }
        /// <summary>Windows' MOD_ flags: Alt 1, Ctrl 2, Shift 4, Win 8.</summary>
        [DataMember] public int HotkeyModifiers { get; set; }
        /// <summary>A System.Windows.Forms.Keys value.</summary>
        [DataMember] public int HotkeyKey { get; set; }
        [DataMember] public bool ShowTimeInTooltip { get; set; }
        [DataMember] public AppLanguage Language { get; set; }

        /// <summary>Seconds between actions.</summary>
        [DataMember] public int MoveInterval { get; set; }
        /// <summary>Seconds before the first action; 0 means the interval.</summary>
        [DataMember] public int StartDelay { get; set; }
        [DataMember] public bool OnlyWhenIdle { get; set; }
        [DataMember] public bool NaturalVariation { get; set; }
        [DataMember] public MovePattern Pattern { get; set; }
        [DataMember] public MoveRange Range { get; set; }
        [DataMember] public bool ReturnToStart { get; set; }
        [DataMember] public ScrollDirection Scroll { get; set; }
        [DataMember] public bool SilentKeyPress { get; set; }
        [DataMember] public bool ClickEnabled { get; set; }
        /// <summary>
        /// SetDefaults makes this an empty list. An explicit null in the file leaves it null until
        /// Normalize replaces it with an empty list.
        /// </summary>
        [DataMember] public List<ClickPoint> ClickPoints { get; set; }

        /// <summary>Times are minutes since midnight.</summary>
        [DataMember] public bool StopAtTimeEnabled { get; set; }
        [DataMember] public int StopAtMinutes { get; set; }
        [DataMember] public bool ScheduleEnabled { get; set; }
        /// <summary>DayOfWeek numbers, Sunday being 0.</summary>
        [DataMember] public List<int> ScheduleDays { get; set; }
        /// <summary>
        /// Normalize clamps ScheduleStart and ScheduleEnd separately and does not order one before
        /// the other. The defaults 540 and 1020 give 09:00 to 17:00.
        /// </summary>
        [DataMember] public int ScheduleStart { get; set; }
        [DataMember] public int ScheduleEnd { get; set; }
        [DataMember] public bool ScheduleRandomOffset { get; set; }

        [DataMember] public bool PauseWhenLocked { get; set; }
        [DataMember] public bool PauseOnBattery { get; set; }
        [DataMember] public bool PauseOnLowBattery { get; set; }
        /// <summary>Percent.</summary>
        [DataMember] public int LowBatteryThreshold { get; set; }
        [DataMember] public bool OnlyWithExternalDisplay { get; set; }
        /// <summary>Process names without ".exe".</summary>
        [DataMember] public List<string> OnlyWhileAppsRunning { get; set; }
        [DataMember] public List<string> PauseWhenAppsFrontmost { get; set; }

        [DataMember] public bool DeclinedInstall { get; set; }
        [DataMember] public bool WelcomeShown { get; set; }
        [DataMember] public int LaunchCount { get; set; }

        /// <summary>
        /// A fresh instance and a deserialized one both start from SetDefaults, so the two paths
        /// agree on every default.
        /// </summary>
        public Settings() => SetDefaults();

        [OnDeserializing]
        void OnDeserializing(StreamingContext context) => SetDefaults();

        /// <summary>
        /// Members not assigned here keep the language defaults: false, 0 or the first enum member.
        /// So Pattern is Nudge, Range is Small, Scroll is Off, Language is System and StartDelay is
        /// 0.
        /// </summary>
        void SetDefaults()
        {
            Mode = KeepAwakeMode.Move;
            KeepDisplayOn = true;
            HotkeyEnabled = true;
            // The char 'J' converts to the int 74, and 3 is Ctrl 2 plus Alt 1 in the MOD_ flags;
            // HotKey.Describe turns this pair into "Ctrl+Alt+J".
            HotkeyModifiers = 3; // Ctrl+Alt
            HotkeyKey = 'J';     // Keys.J
            ShowTimeInTooltip = true;
            MoveInterval = 60;
            OnlyWhenIdle = true;
            NaturalVariation = true;
            ReturnToStart = true;
            ClickPoints = new List<ClickPoint>();
            // 18 * 60 = 1080 minutes after midnight, that is 18:00; Normalize allows 0 to 1439,
            // which is 00:00 to 23:59.
            StopAtMinutes = 18 * 60;
            ScheduleDays = new List<int> { 1, 2, 3, 4, 5 };
            ScheduleStart = 9 * 60;
            ScheduleEnd = 17 * 60;
            PauseWhenLocked = true;
            LowBatteryThreshold = 20;
            OnlyWhileAppsRunning = new List<string>();
            PauseWhenAppsFrontmost = new List<string>();
        }

        /// <summary>
        /// Recomputed on each access under the roaming application-data folder. Save creates its
        /// Jigglr folder, and Installer.Uninstall deletes that folder when told to remove settings.
        /// </summary>
        public static string DefaultPath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Jigglr", "settings.json");

        /// <summary>
        /// Changes this instance in place, and a second call changes nothing more: numbers are
        /// clamped, null lists become empty, and ScheduleDays keeps only distinct values 0 to 6 in
        /// their first order. Load calls it after a read; ToJson, FromJson and Save do not.
        /// </summary>
        public void Normalize()
        {
            // Math.Min caps at max first, then Math.Max lifts to min. Clamp(2, 5, 3600) gives
            // Min(3600, 2) = 2, then Max(5, 2) = 5; Clamp(7200, 5, 3600) gives 3600.
            static int Clamp(int v, int min, int max) => Math.Max(min, Math.Min(max, v));
            MoveInterval = Clamp(MoveInterval, 5, 3600);
            StartDelay = Clamp(StartDelay, 0, 3600);
            LowBatteryThreshold = Clamp(LowBatteryThreshold, 5, 95);
            StopAtMinutes = Clamp(StopAtMinutes, 0, 1439);
            ScheduleStart = Clamp(ScheduleStart, 0, 1439);
            ScheduleEnd = Clamp(ScheduleEnd, 0, 1439);
            ClickPoints ??= new List<ClickPoint>();
            // Example: [1, 1, 7, -1, 3] becomes [1, 3]. A new list is built even when nothing
            // changes.
            ScheduleDays = (ScheduleDays ?? new List<int>()).Where(d => d >= 0 && d <= 6).Distinct().ToList();
            OnlyWhileAppsRunning ??= new List<string>();
            PauseWhenAppsFrontmost ??= new List<string>();
        }

        /// <summary>
        /// Decodes the stream's whole buffer as UTF-8, the encoding this serializer writes by
        /// default. Every data member is written, defaults included.
        /// </summary>
        public string ToJson()
        {
            using (var stream = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(Settings)).WriteObject(stream, this);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        /// <summary>
        /// On malformed JSON, ReadObject throws, and the JSON literal null yields null. Load
        /// handles both; other callers get unclamped values because Normalize is not called here.
        /// </summary>
        public static Settings FromJson(string json)
        {
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                return (Settings)new DataContractJsonSerializer(typeof(Settings)).ReadObject(stream);
        }

        /// <summary>A missing or unreadable file gives the defaults.</summary>
        public static Settings Load()
        {
            try
            {
                // The ?? covers a file holding just null, which reads back as no object.
                var settings = File.Exists(DefaultPath) ? FromJson(File.ReadAllText(DefaultPath)) ?? new Settings() : new Settings();
                settings.Normalize();
                return settings;
            }
            catch (Exception) { return new Settings(); }
        }

        /// <summary>
        /// Unlike Load, failures here are not caught and reach the caller. CreateDirectory does
        /// nothing when the folder exists, and WriteAllText replaces the whole file.
        /// </summary>
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(DefaultPath)!);
            File.WriteAllText(DefaultPath, ToJson());
        }
    }
}
