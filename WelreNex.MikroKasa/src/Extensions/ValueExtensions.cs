using System;
using System.Globalization;
using System.Linq;
using System.Text;
using WelreNex.MikroKasa.Model;

namespace WelreNex.MikroKasa.Extensions
{
    /// <summary>
    /// Převody hodnot na texty a kódování (procenta, údaje SPAYD, kódování souborů, sazby DPH).
    /// </summary>
    public static class ValueExtensions
    {
        /// <summary>Procento bez zbytečných desetinných míst: 21 → "21", 10,5 → "10,5".</summary>
        public static string ToPercentString(this decimal percent)
        {
            return percent.ToString("0.##", AppCulture.Czech);
        }

        /// <summary>Sazba DPH pro řádek účtenky ("21 %"); bez sazby prázdný text.</summary>
        public static string ToDisplayString(this VatRate? vatRate)
        {
            return vatRate.HasValue ? VatRateTable.Default.GetPercent(vatRate.Value).ToPercentString() + " %" : string.Empty;
        }

        public static VatRate ToVatRate(this DefaultVatRateOption option)
        {
            switch (option)
            {
                case DefaultVatRateOption.Reduced:
                    return VatRate.Reduced;
                case DefaultVatRateOption.Zero:
                    return VatRate.Zero;
                default:
                    return VatRate.Basic;
            }
        }

        /// <summary>Kódování souboru; 852 a 1250 dává poskytovatel kódových stránek registrovaný při startu (App).</summary>
        public static Encoding ToEncoding(this FileEncoding encoding)
        {
            switch (encoding)
            {
                case FileEncoding.Windows1250:
                    return Encoding.GetEncoding(1250);
                case FileEncoding.Cp852:
                    return Encoding.GetEncoding(852);
                default:
                    return new UTF8Encoding(false);
            }
        }

        /// <summary>Částka SPAYD: desetinná tečka, dvě desetinná místa ("123.50").</summary>
        public static string ToSpayd(this decimal amount)
        {
            return amount.ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>Text pole SPAYD: bez hvězdiček (oddělovač polí), oříznutý na délku pole.</summary>
        public static string ToSpayd(this string value, int maxLength)
        {
            string text = (value ?? string.Empty).Replace("*", string.Empty).Trim();
            return text.Length <= maxLength ? text : text.Substring(0, maxLength).TrimEnd();
        }

        public static string ToSpaydWithoutSpaces(this string value)
        {
            return new string((value ?? string.Empty).Where(c => !char.IsWhiteSpace(c)).ToArray());
        }

        /// <summary>Jen číslice (variabilní a specifický symbol).</summary>
        public static string ToSpaydWithoutChars(this string value)
        {
            return new string((value ?? string.Empty).Where(c => c >= '0' && c <= '9').ToArray());
        }
    }
}
