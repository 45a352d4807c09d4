using System;
using System.Linq;

namespace WelreNex.MikroKasa.CommandLine {
    /// <summary>
    /// Překlad názvu hodnoty enum na hodnotu.
    /// </summary>
    public static class EnumNames {
        /// <summary>Hodnota se hledá bez rozlišení velikosti písma; nenajde-li se, value je výchozí hodnota
        /// a vrací se false.</summary>
        public static bool TryParse<TEnum>(string text, out TEnum value) where TEnum : struct {
            value = default(TEnum);
            if (string.IsNullOrWhiteSpace(text))
                return false;

            // Matches declared names only, after trimming, so numeric text such as "1" is
            // rejected.
            string name = Enum.GetNames(typeof(TEnum))
                .FirstOrDefault(n => string.Equals(n, text.Trim(), StringComparison.OrdinalIgnoreCase));
            if (name == null)
                return false;

            // Uses the exact declared name found above, so this cannot fail.
            value = (TEnum)Enum.Parse(typeof(TEnum), name);
            return true;
        }

        public static string Join<TEnum>() where TEnum : struct => string.Join(", ", Enum.GetNames(typeof(TEnum)));
    }
}
