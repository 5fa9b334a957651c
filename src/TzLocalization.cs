using System;

namespace IxtaVik
{
    public static class TzLocalization
    {
        public class Language
        {
            public int languageID { get; set; } = TzTypesSettings.ProductLanguageFID;
        }

        /// <summary>
        /// The language on display.
        /// </summary>
        public static Language CurrentLanguage { get; set; } = new Language();

        /// <summary>
        /// Raised when the language on display has changed, so the screens re-read their strings.
        /// </summary>
        public static event EventHandler Refreshed;

        public static void Refresh()
        {
            Refreshed?.Invoke(null, EventArgs.Empty);
        }
    }
}
