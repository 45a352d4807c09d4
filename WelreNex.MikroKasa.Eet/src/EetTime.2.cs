using System;

namespace WelreNex.MikroKasa.Eet
{
    /// <summary>
    /// Časy v EET zprávách se uvádějí v časovém pásmu České republiky včetně offsetu, zkrácené na celé sekundy.
    /// Windows zná Prahu pod ID <c>Central Europe Standard Time</c>, jiné systémy pod <c>Europe/Prague</c>.
    /// </summary>
    public static class EetTime
    {
        public static TimeZoneInfo PragueZone => s_pragueZone.Value;

        /// <summary>
        /// Převede čas účtenky v místním čase počítače na pražský čas s offsetem.
        /// </summary>
        public static DateTimeOffset FromLocal(DateTime localTime)
        {
            // UTC times are turned into local time; Local and Unspecified are both treated as
            // local machine time.
            return ToPrague(new DateTimeOffset(localTime.Kind == DateTimeKind.Utc
                ? localTime.ToLocalTime()
                : DateTime.SpecifyKind(localTime, DateTimeKind.Local)));
        }

        /// <summary>
        /// Převede libovolný čas na pražský čas s offsetem s přesností na celé sekundy.
        /// </summary>
        public static DateTimeOffset ToPrague(DateTimeOffset time)
        {
            var converted = TimeZoneInfo.ConvertTime(time, PragueZone);
            var ticks = converted.Ticks;
            // Drops sub-second ticks but keeps the offset, so 10:15:30.750 +01:00 becomes 10:15:30
            // +01:00.
            return new DateTimeOffset(ticks - ticks % TimeSpan.TicksPerSecond, converted.Offset);
        }

        private static TimeZoneInfo FindPragueZone()
        {
            // Nejprve ID z Windows, pak ID z tzdata; neúspěch se propaguje jako TimeZoneNotFoundException.
            try
            {
                return TimeZoneInfo.FindSystemTimeZoneById("Central Europe Standard Time");
            }
            catch (TimeZoneNotFoundException)
            {
                return TimeZoneInfo.FindSystemTimeZoneById("Europe/Prague");
            }
        }

        /// <summary>
        /// Looked up once on first use; a lookup failure is cached and rethrown by Lazy on every
        /// later access.
        /// </summary>
        private static readonly Lazy<TimeZoneInfo> s_pragueZone = new Lazy<TimeZoneInfo>(FindPragueZone);
    }
}
