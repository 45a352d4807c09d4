using System;
using System.Globalization;

namespace WelreNex.MikroKasa.PrireTra
{
    /// <summary>
    /// Převod času na text v UTC s přesností na celé sekundy, jak ho posílá prireTra.
    /// </summary>
    public static class PrireTraTime
    {
        public const string FORMAT = "yyyy-MM-ddTHH:mm:ss'Z'";

        /// <summary>
        /// Převede <c>DateTime</c> na UTC a zkrátí ho (dolů) na celé sekundy.
        /// </summary>
        public static string ToUtcText(DateTime value, TimeZoneInfo zone = null)
        {
            DateTime utc = ToUtc(value, zone ?? TimeZoneInfo.Local);
            // Subtracting the tick remainder truncates toward earlier time. For example,
            // 12:00:05.999Z becomes 12:00:05Z.
            utc = new DateTime(utc.Ticks - (utc.Ticks % TimeSpan.TicksPerSecond), DateTimeKind.Utc);
            return utc.ToString(FORMAT, CultureInfo.InvariantCulture);
        }

        private static DateTime ToUtc(DateTime value, TimeZoneInfo zone)
        {
            switch (value.Kind)
            {
                // The zone is used only for Unspecified values. Utc and Local ignore it.
                case DateTimeKind.Utc:   return value;
                case DateTimeKind.Local: return value.ToUniversalTime();
            }
            // ConvertTimeToUtc throws ArgumentException for an invalid time, hence this check.
            // With a base offset of +1 h, a skipped 02:30 becomes 01:30Z.
            if (zone.IsInvalidTime(value))
            {
                // Čas, který neexistuje (přeskok jarního přechodu), se posune o základní posun zóny.
                return DateTime.SpecifyKind(value - zone.BaseUtcOffset, DateTimeKind.Utc);
            }
            return TimeZoneInfo.ConvertTimeToUtc(value, zone);
        }
    }
}
