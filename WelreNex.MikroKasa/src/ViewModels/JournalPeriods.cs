using System;
using WelreNex.MikroKasa.Model;

namespace WelreNex.MikroKasa.ViewModels
{
    /// <summary>
    /// Předvolená období okna se záznamy.
    /// </summary>
    public static class JournalPeriods
    {
        /// <summary>
        /// Popisek období tak, jak se ukazuje v okně se záznamy.
        /// </summary>
        public static string GetText(JournalPeriod period)
        {
            // Custom has a text here but no range in GetRange. An undefined value throws.
            return period switch
            {
                JournalPeriod.Today => "Dnes",
                JournalPeriod.ThisMonth => "Tento měsíc",
                JournalPeriod.LastMonth => "Minulý měsíc",
                JournalPeriod.ThisYear => "Tento rok",
                JournalPeriod.All => "Vše",
                JournalPeriod.Custom => "Vlastní",
                _ => throw new ArgumentOutOfRangeException(nameof(period), period, null),
            };
        }

        /// <summary>
        /// Předvolené období <paramref name="period"/> převedené na začátek (<paramref name="from"/>) a konec
        /// (<paramref name="to"/>) do dotazu okna se záznamy (<see cref="Contracts.JournalQuery"/>).
        /// Chybí-li některá hodnota, mez se nepoužije. Vlastní období pevný rozsah nemá.
        /// </summary>
        public static void GetRange(JournalPeriod period, DateTime today, out DateTime? from, out DateTime? to)
        {
            // Dropping the time of day puts every bound at midnight.
            today = today.Date;
            // The first day of the current month is the base for both month periods.
            var firstOfMonth = new DateTime(today.Year, today.Month, 1);

            switch (period)
            {
                case JournalPeriod.Today:
                    from = today;
                    // Ranges are half-open, so to is the first moment after the period. Today runs
                    // up to the next midnight.
                    to = today.AddDays(1);
                    break;

                case JournalPeriod.ThisMonth:
                    from = firstOfMonth;
                    to = firstOfMonth.AddMonths(1);
                    break;

                case JournalPeriod.LastMonth:
                    // For January, AddMonths(-1) gives December of the previous year.
                    from = firstOfMonth.AddMonths(-1);
                    to = firstOfMonth;
                    break;

                case JournalPeriod.ThisYear:
                    from = new DateTime(today.Year, 1, 1);
                    // from is always set just above, so reading Value cannot fail.
                    to = from.Value.AddYears(1);
                    break;

                case JournalPeriod.All:
                    from = null;
                    to = null;
                    break;

                // Custom ends up here. Its bounds come from GetCustomRange instead.
                default:
                    throw new ArgumentOutOfRangeException(nameof(period), period, "Vlastní období nemá pevný rozsah.");
            }
        }

        /// <summary>
        /// Vlastní období z polí <em>Od</em> a <em>Do</em> okna se záznamy převedená na začátek
        /// (<paramref name="from"/>) a konec (<paramref name="to"/>) do dotazu okna se záznamy (<see cref="Contracts.JournalQuery"/>).
        /// Chybí-li některá hodnota, mez se nepoužije.
        /// </summary>
        public static void GetCustomRange(DateTime? dateFrom, DateTime? dateTo, out DateTime? from, out DateTime? to)
        {
            // Datum do je uzavřené (den patří do rozsahu), zatímco dotaz počítá s polootevřeným
            // rozsahem, v němž je konec první moment za ním – proto se k datu do přičte jeden den.
            from = dateFrom == null ? (DateTime?)null : dateFrom.Value.Date;
            // A Do date of the 15th gives midnight of the 16th. DescribePeriod then turns that
            // midnight back into the 15th.
            to = dateTo == null ? (DateTime?)null : dateTo.Value.Date.AddDays(1);
        }
    }
}
