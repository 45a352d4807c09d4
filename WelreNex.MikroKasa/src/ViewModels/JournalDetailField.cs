namespace WelreNex.MikroKasa.ViewModels
{
    /// <summary>
    /// Popisek a hodnota položky v detailu seznamu tržeb.
    /// </summary>
    public sealed class JournalDetailField
    {
        /// <summary>
        /// Postaví položku detailu; prázdná hodnota se změní na pomlčku.
        /// </summary>
        public JournalDetailField(string label, string value)
        {
            this.Label = label ?? string.Empty;
            // Both null and empty values become a dash. Null labels become empty, so a field with
            // neither prints as ": —".
            this.Value = string.IsNullOrEmpty(value) ? "—" : value;
        }

        /// <summary>
        /// Popisek pole.
        /// </summary>
        public string Label { get; }

        /// <summary>
        /// Hodnota pole.
        /// </summary>
        public string Value { get; }

        /// <summary>
        /// Text položky ve tvaru „popisek: hodnota“.
        /// </summary>
        public override string ToString()
        {
            return Label + ": " + Value;
        }
    }
}
