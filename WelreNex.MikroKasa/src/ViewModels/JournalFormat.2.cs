/*
 * Formats journal dates and times with fixed patterns in the Czech culture. A missing value
 * becomes an empty string, not null, and a DateTimeOffset is first converted to the machine's
 * local time.
 */
using System;
using WelreNex.MikroKasa.Model;

namespace WelreNex.MikroKasa.ViewModels
{
    /// <summary>
    /// Formátování data a času v deníku podle české kultury, ne invariantně.
    /// </summary>
    public static class JournalFormat
    {
        public const string DATE_TIME = "d. M. yyyy H:mm:ss";
        public const string DATE = "d. M. yyyy";

        public static string FormatDateTime(DateTime? value)
        {
            return value == null ? string.Empty : value.Value.ToString(DATE_TIME, AppCulture.Czech);
        }

        /// <summary>
        /// LocalDateTime converts to the local time zone, so offsets recorded elsewhere display as
        /// local time.
        /// </summary>
        public static string FormatDateTime(DateTimeOffset? value)
        {
            return value == null ? string.Empty : FormatDateTime(value.Value.LocalDateTime);
        }
    }
}
