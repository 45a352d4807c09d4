namespace WelreNex.MikroKasa.Contracts
{
    /// <summary>
    /// Upozornění přijatá od EET příjemce.
    /// </summary>
    public sealed class EetWarningData
    {
        /// <summary>
        /// Prázdné upozornění pro serializaci.
        /// </summary>
        public EetWarningData()
        {
        }

        /// <summary>
        /// Nové upozornění.
        /// </summary>
        public EetWarningData(int code, string text)
        {
            // This constructor is what EetWarningList.Copy uses, so the two fields set here are
            // exactly the ones a copy keeps.
            Code = code;
            Text = text;
        }

        /// <summary>
        /// Číselný kód upozornění.
        /// </summary>
        public int Code { get; set; }

        /// <summary>
        /// Text upozornění.
        /// </summary>
        public string Text { get; set; }

        /// <summary>
        /// Textová podoba upozornění.
        /// </summary>
        public override string ToString()
        {
            // A warning with code 12 and text "x" renders as "[12] x". A null Text leaves only the
            // bracketed code.
            return string.Format("[{0}] {1}", Code, Text);
        }
    }
}
