namespace WelreNex.MikroKasa.Model
{
    /// <summary>
    /// The string properties default to empty, so null reaches the builder only when a caller sets
    /// it. TotalPrice always goes into AM, even when it is zero.
    /// </summary>
    public class SpaydModel
    {
        /// <summary>
        /// IBAN s mezerami.
        /// </summary>
        public string Iban { get; set; } = string.Empty;

        /// <summary>
        /// SWIFT / BIC.
        /// </summary>
        public string Swift { get; set; } = string.Empty;

        /// <summary>
        /// Celková cena.
        /// </summary>
        public decimal TotalPrice { get; set; }

        /// <summary>
        /// Variabilní symbol.
        /// </summary>
        public string VariableSymbol { get; set; } = string.Empty;

        /// <summary>
        /// Specifický symbol.
        /// </summary>
        public string SpecificSymbol { get; set; } = string.Empty;

        /// <summary>
        /// Jméno příjemce.
        /// </summary>
        public string Name { get; set; } = string.Empty;
    }
}
