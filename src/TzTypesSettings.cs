using System;
using System.Diagnostics;
using System.IO;

namespace IxtaVik
{
    /// <summary>
    /// The program's settings. The host sets the paths before LocLanguage is first touched,
    /// because LocLanguage reads CommonLocalizationPath when its type loads.
    /// </summary>
    public static class TzTypesSettings
    {
        public const string localizationFilePrefix = "Localization";

        /// <summary>
        /// The install copies, which ship beside the program.
        /// </summary>
        public static string LocalizationPath { get; set; } = Path.Combine(AppContext.BaseDirectory, localizationFilePrefix);
        /// <summary>
        /// The shared copies, which every running instance reads, merges, saves and watches.
        /// </summary>
        public static string CommonLocalizationPath { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "IxtaVik", localizationFilePrefix);
        /// <summary>
        /// The id of the product's language; English, 1, unless the host sets another.
        /// </summary>
        public static int ProductLanguageFID { get; set; } = 1;

        /// <summary>
        /// A new unique path in the temp folder. With create false the file is not made, so a
        /// copy or a move may put one there.
        /// </summary>
        public static string GetTempFileName(bool create)
        {
            return create ? Path.GetTempFileName() : Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".tmp");
        }

        public static void LogException(string source, Exception ex)
        {
            Trace.WriteLine(ex.ToString(), source);
        }

        public static void LogMessage(string source, string message)
        {
            Trace.WriteLine(message, source);
        }
    }
}
