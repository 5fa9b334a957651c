namespace IxtaVik
{
    /// <summary>
    /// A localized string as the program shows it: its text and the tooltip beside it.
    /// </summary>
    public class LocalizationString
    {
        public string text { get; }
        public string tooltip { get; }

        public LocalizationString(string text, string tooltip)
        {
            this.text = text;
            this.tooltip = tooltip;
        }
    }
}
