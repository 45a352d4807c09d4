using System;
using WelreNex.MikroKasa.Model;

namespace WelreNex.MikroKasa.ViewModels
{
    /// <summary>
    /// Zobrazení časů v okně se záznamy.
    /// </summary>
    public static class JournalFormat
    {
        /// <summary>
        /// České datum a čas.
        /// </summary>
        public const string DATE_TIME = "d. M. yyyy H:mm:ss";

        /// <summary>
        /// České datum.
        /// </summary>
        public const string DATE = "d. M. yyyy";

        /// <summary>
        /// Datum a čas v českém tvaru; null se ukáže jako prázdný text.
        /// </summary>
        public static string FormatDateTime(DateTime? value)
        {
            // Always uses Czech culture, and the DateTime Kind is neither converted nor shown.
            return value == null ? string.Empty : value.Value.ToString(DATE_TIME, AppCulture.Czech);
        }

        /// <summary>
        /// Datum a čas v českém tvaru převedené na místní čas; null se ukáže jako prázdný text.
        /// </summary>
        public static string FormatDateTime(DateTimeOffset? value)
        {
            // Converted to the machine's local time before formatting, so the original offset is
            // not shown.
            return value == null ? string.Empty : FormatDateTime(value.Value.LocalDateTime);
        }
    }
}
