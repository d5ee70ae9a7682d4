/*
 * Holds the app's fixed name, identifier and links, chooses the Dutch or English variant of each
 * link and reports the version. Localization keeps one shared Dutch flag that these links and
 * Translate read; Apply can change it at run time.
 */
using System;
using System.Reflection;

namespace Jigglr.Core
{
    public static class AppInfo
    {
        public const string Name = "Jigglr";
        public const string Id = "app.example.jigglr";
        public const string Website = "https://jigglr.example";
        public const string Privacy = "https://jigglr.example/privacy/";
        public const string Support = "https://jigglr.example/support/";
        public const string SupportEmail = "support@jigglr.example";
        public const string Donate = "https://apps.example/donate";
        public const string MoreApps = "https://apps.example";
        public const string DownloadFile = "https://jigglr.example/download/Jigglr.exe";

        /// <summary>
        /// Each localized property reads the flag on every access, so a later Apply changes the
        /// links returned from then on.
        /// </summary>
        public static string WebsiteLocalized => Localization.Dutch ? Website + "/" : Website + "/en/";
        public static string PrivacyLocalized => Localization.Dutch ? Privacy : Website + "/en/privacy/";
        public static string DownloadLocalized => Localization.Dutch ? Website + "/#download" : Website + "/en/#download";
        public static string SupportLocalized => Localization.Dutch ? Support : Website + "/en/support/";

        /// <summary>Version from the assembly, without the build revision.</summary>
        public static string Version
        {
            get
            {
                var v = Assembly.GetExecutingAssembly().GetName().Version;
                // Only major, minor and build are shown; a missing version falls back to "1.0.0".
                return v == null ? "1.0.0" : $"{v.Major}.{v.Minor}.{v.Build}";
            }
        }
    }

    /// <summary>
    /// Interface language. The app picks automatically (Dutch when the Windows display
    /// language is Dutch, otherwise English); the preference can force one language.
    /// </summary>
    public static class Localization
    {
        /// <summary>
        /// Initialized from the UI culture the first time the class is used, and replaced only by
        /// Apply.
        /// </summary>
        public static bool Dutch { get; private set; } = DetectSystemDutch();

        public static bool DetectSystemDutch()
        {
            return System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "nl";
        }

        public static void Apply(AppLanguage lang)
        {
            // Any value other than Dutch or English falls back to detecting the Windows display
            // language again.
            Dutch = lang switch
            {
                AppLanguage.Dutch => true,
                AppLanguage.English => false,
                _ => DetectSystemDutch()
            };
        }

        public static string Translate(string en, string nl) => Dutch ? nl : en;
    }
}
