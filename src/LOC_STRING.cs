using System.Reflection;

namespace IxtaVik
{
    /// <summary>
    /// The program's own strings: each field's name is the string ID and its value the English
    /// default, replaced by the translation once Localize has run.
    /// </summary>
    public static class LOC_STRING
    {
        public static string LanguageTitle = "Language";
        public static string RestartNotice = "Restart the program to apply the language.";

        public static void Localize()
        {
            ObbenixLocalizer localizer = new ObbenixLocalizer();
            foreach (var field in typeof(LOC_STRING).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                field.SetValue(null, localizer.Localize(field.Name, (string)field.GetValue(null)));
            }
        }
    }
}
