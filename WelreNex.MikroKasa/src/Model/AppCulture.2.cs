/*
 * Holds the cs-CZ culture and parses decimals read from files, accepting a comma or a dot as
 * separator and ignoring spaces.
 */
using System.Globalization;
namespace WelreNex.MikroKasa.Model;
/// <summary>
/// Konvence českého locale pro zápis čísel a částek s desetinnou čárkou.
/// </summary>
public static class AppCulture
{
    public static CultureInfo Czech { get; } = CultureInfo.GetCultureInfo("cs-CZ");

    public static bool TryParseFileDecimal(string? text, out decimal value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // "1 234,50" becomes "1234.50" and parses as 1234.50, but "1.234,50" becomes "1.234.50"
        // and fails.
        string normalized = text
            .Replace(" ", string.Empty)
            .Replace("\u00A0", string.Empty)
            .Replace(',', '.');
        return decimal.TryParse(
            normalized,
            NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture,
            out value);
    }
}
