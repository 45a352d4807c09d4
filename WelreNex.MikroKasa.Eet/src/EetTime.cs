using System;
using WelreNex.EET.Validation;

namespace WelreNex.MikroKasa.Eet
{
    /// <summary>
    /// Time handling for EET: times are converted to Prague local time (CET/CEST) and truncated
    /// to whole seconds.
    /// </summary>
    public static class EetTime
    {
        /// <summary>
        /// Lazy looks the zone up once, in a thread-safe way. If the lookup fails, the exception is
        /// cached and thrown on every access.
        /// </summary>
        private static readonly Lazy<TimeZoneInfo> s_pragueZone = new Lazy<TimeZoneInfo>(FindPragueZone);

        public static TimeZoneInfo PragueZone
        {
            get { return s_pragueZone.Value; }
        }

        /// <summary>
        /// Převede lokální čas pokladny na pražský čas.
        /// Čas s DateTimeKind.Local nebo Unspecified se bere v systémovém pásmu,
        /// u DateTimeKind.Utc se před převodem přepočítá na lokální systémový čas.
        /// </summary>
        public static DateTimeOffset FromLocal(DateTime localTime)
        {
            // An Unspecified kind is treated like Local, meaning the system zone.
            DateTime local = localTime.Kind == DateTimeKind.Utc
                ? localTime.ToLocalTime()
                : DateTime.SpecifyKind(localTime, DateTimeKind.Local);
            return ToPrague(new DateTimeOffset(local));
        }

        /// <summary>
        /// Převede čas do pražského časového pásma (CET +01:00 / CEST +02:00) a ořízne ho
        /// na celé sekundy.
        /// </summary>
        public static DateTimeOffset ToPrague(DateTimeOffset time)
        {
            DateTimeOffset prague = TimeZoneInfo.ConvertTime(time, PragueZone);
            // Drops the sub-second ticks and keeps the Prague offset. Example: 12:00:00.999 +02:00
            // becomes 12:00:00 +02:00.
            return new DateTimeOffset(prague.Ticks - prague.Ticks % TimeSpan.TicksPerSecond, prague.Offset);
        }

        private static TimeZoneInfo FindPragueZone()
        {
            try
            {
                // Windows zone id first. The IANA id covers systems without Windows ids, and if
                // neither exists the exception propagates.
                return TimeZoneInfo.FindSystemTimeZoneById("Central Europe Standard Time"); // Windows
            }
            catch (TimeZoneNotFoundException)
            {
                return TimeZoneInfo.FindSystemTimeZoneById("Europe/Prague"); // IANA
            }
        }
    }
}
