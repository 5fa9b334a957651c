using System.IO;

namespace IxtaVik
{
    public static class TzFileUtils
    {
        /// <summary>
        /// Copies the shared language files into a folder named after the version, once, so the
        /// state before that version first touched them can be restored.
        /// </summary>
        public static void BackupLocalization(string version)
        {
            string source = TzTypesSettings.CommonLocalizationPath;
            string backup = Path.Combine(source, version);
            if (!Directory.Exists(source) || Directory.Exists(backup))
            {
                return;
            }
            TzUtils.CreateDirectory(backup, true);
            foreach (var file in Directory.GetFiles(source, "*.json", SearchOption.TopDirectoryOnly))
            {
                File.Copy(file, Path.Combine(backup, Path.GetFileName(file)));
            }
        }
    }
}
