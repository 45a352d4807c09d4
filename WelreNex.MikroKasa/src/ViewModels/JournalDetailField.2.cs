namespace WelreNex.MikroKasa.ViewModels
{
    /// <summary>
    /// Jeden řádek detailu s popiskem a hodnotou; prázdná hodnota se zobrazí jako „—“.
    /// </summary>
    public sealed class JournalDetailField
    {
        public JournalDetailField(string label, string value)
        {
            Label = label ?? string.Empty;
            // Both null and empty text show a dash, so a row is never blank and ToString always
            // has a value after the colon.
            Value = string.IsNullOrEmpty(value) ? "—" : value;
        }

        public string Label { get; }
        public string Value { get; }

        public override string ToString()
        {
            return Label + ": " + Value;
        }
    }
}
