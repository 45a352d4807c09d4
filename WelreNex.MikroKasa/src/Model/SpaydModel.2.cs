namespace WelreNex.MikroKasa.Model
{

    /// <summary>
    /// Data potřebná k sestavení QR platby v SPAYD formátu.
    /// </summary>
    public class SpaydModel
    {
        /// <summary>
        /// Goes into AM unchanged; the currency is always CZK.
        /// </summary>
        public decimal TotalPrice { get; set; }
        /// <summary>
        /// Also used for RF. Non-digits are removed before length limits apply.
        /// </summary>
        public string VariableSymbol { get; set; } = string.Empty;
        public string SpecificSymbol { get; set; } = string.Empty;
        public string Iban { get; set; } = string.Empty;
        public string Swift { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
    }
}
