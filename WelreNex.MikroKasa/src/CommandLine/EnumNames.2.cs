/*
 * Looks up enum values by their declared names, ignoring case, and lists those names
 * comma-separated for messages.
 */
#nullable enable

using System;
using System.Linq;

namespace WelreNex.MikroKasa.CommandLine
{
    public static class EnumNames
    {
        public static Boolean TryParse<TEnum>(String? text, out TEnum value) where TEnum : struct
        {
            value = default;

            if (String.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            // Only declared names match the trimmed text, so numeric text such as "1" is rejected;
            // the found name, in its declared casing, is what Enum.Parse receives.
            var match = Enum.GetNames(typeof(TEnum)).FirstOrDefault(n => String.Equals(n, text!.Trim(), StringComparison.OrdinalIgnoreCase));

            if (match == null)
            {
                return false;
            }

            value = (TEnum)Enum.Parse(typeof(TEnum), match);
            return true;
        }

        public static String Join<TEnum>() where TEnum : struct => String.Join(", ", Enum.GetNames(typeof(TEnum)));
    }
}
