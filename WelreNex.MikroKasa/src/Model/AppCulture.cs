using System.Globalization;

namespace WelreNex.MikroKasa.Model
{
    /// <summary>
    /// Kultura aplikace – vždy česká, nezávisle na jazyku systému – a načítání desetinných čísel
    /// zadaných s čárkou i tečkou.
    /// </summary>
    public static class AppCulture
    {
        /// <summary>
        /// Česká kultura pro formátování.
        /// </summary>
        public static CultureInfo Czech { get; } = CultureInfo.GetCultureInfo("cs-CZ");

        /// <summary>
        /// Rozebere zadání čísla s desetinnou čárkou i tečkou; mezery a nezlomitelné mezery
        /// (tisícové oddělovače) se zahodí. <paramref name="value"/>=0 při neplatném zadání.
        /// </summary>
        public static bool TryParseFileDecimal(string? text, out decimal value)
        {
            // value stays 0 whenever false is returned.
            value = 0;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            // Tisícové mezery (běžná i nezlomitelná), desetinná tečka i čárka
            string normalized = text.Replace(" ", string.Empty).Replace("\u00A0", string.Empty).Replace(',', '.');

            // Example: "1 234,50" becomes "1234.50" and parses to 1234.50. Without AllowThousands,
            // "1,234.5" turns into "1.234.5" and fails.
            return decimal.TryParse(normalized,
                NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture, out value);
        }
    }
}
