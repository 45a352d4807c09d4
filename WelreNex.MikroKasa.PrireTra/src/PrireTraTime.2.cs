using System;
using System.Globalization;
using WelreNex.MikroKasa.PrireTra.Api;

namespace WelreNex.MikroKasa.PrireTra
{
    /// <summary>
    /// Převod časových razítek účtenky na tvar prireTra <see cref="FORMAT"/> (UTC, přesnost
    /// na sekundy).
    /// </summary>
    public static class PrireTraTime
    {
        /// <summary>Formát časového razítka prireTra.</summary>
        public const string FORMAT = "yyyy-MM-ddTHH:mm:ss'Z'";

        /// <summary>Čas v UTC jako text ve formátu <see cref="FORMAT"/>; čas bez zóny se bere v zadané (jinak místní) zóně.</summary>
        public static string ToUtcText(DateTime value, TimeZoneInfo zone = null)
        {
            DateTime utc = ToUtc(value, zone ?? TimeZoneInfo.Local);
            // Zlomky sekundy se odříznou.
            utc = new DateTime(utc.Ticks - (utc.Ticks % TimeSpan.TicksPerSecond), DateTimeKind.Utc);
            return utc.ToString(FORMAT, CultureInfo.InvariantCulture);
        }

        static DateTime ToUtc(DateTime value, TimeZoneInfo zone)
        {
            switch (value.Kind)
            {
                case DateTimeKind.Utc: return value;
                case DateTimeKind.Local: return value.ToUniversalTime();
                // Unspecified time is read in the given zone. Times in the spring-forward gap
                // would make ConvertTimeToUtc throw, so they are shifted by the zone's standard
                // offset instead.
                default:
                    // Neexistující čas (přechod na letní čas) se převede se základním posunem zóny.
                    if (zone.IsInvalidTime(value))
                    {
                        return DateTime.SpecifyKind(value - zone.BaseUtcOffset, DateTimeKind.Utc);
                    }
                    return TimeZoneInfo.ConvertTimeToUtc(value, zone);
            }
        }
    }
}
