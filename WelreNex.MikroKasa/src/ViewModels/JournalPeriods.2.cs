using System;

namespace WelreNex.MikroKasa.ViewModels
{
    /// <summary>
    /// Sdílená sada časových období deníku a jejich rozsah od-do.
    /// </summary>
    public static class JournalPeriods
    {
        /// <summary>
        /// Vrací české pojmenování období.
        /// </summary>
        public static string GetText(JournalPeriod period)
        {
            // Every period needs a case here; one added to the enum without a case makes this
            // throw instead of returning a text.
            switch (period)
            {
                case JournalPeriod.Today:
                    return "Dnes";
                case JournalPeriod.ThisMonth:
                    return "Tento měsíc";
                case JournalPeriod.LastMonth:
                    return "Minulý měsíc";
                case JournalPeriod.ThisYear:
                    return "Tento rok";
                case JournalPeriod.All:
                    return "Vše";
                case JournalPeriod.Custom:
                    return "Vlastní";
                default:
                    throw new ArgumentOutOfRangeException(nameof(period), period, null);
            }
        }

        /// <summary>
        /// Vrací rozsah od-do (horní mez je výlučná) pro dané období vůči
        /// dni <paramref name="today"/>; čas dne se nebere v úvahu.
        /// Období „Vše" nemá meze. Vlastní období pevný rozsah nemá — použij
        /// <see cref="GetCustomRange"/>.
        /// </summary>
        public static void GetRange(
            JournalPeriod period,
            DateTime today,
            out DateTime? from,
            out DateTime? to)
        {
            // Dropping the time of day keeps every bound at midnight, so a call at 23:59 returns
            // the same range as one at 00:01.
            today = today.Date;
            var firstOfMonth = new DateTime(today.Year, today.Month, 1);
            switch (period)
                {
                    case JournalPeriod.Today:
                        from = today;
                        to = today.AddDays(1);
                        break;
                    case JournalPeriod.ThisMonth:
                        from = firstOfMonth;
                        to = firstOfMonth.AddMonths(1);
                        break;
                    case JournalPeriod.LastMonth:
                        // AddMonths(-1) on the first of January gives the first of December of the
                        // previous year, so January needs no special case.
                        from = firstOfMonth.AddMonths(-1);
                        to = firstOfMonth;
                        break;
                    case JournalPeriod.ThisYear:
                        from = new DateTime(today.Year, 1, 1);
                        to = from.Value.AddYears(1);
                        break;
                    case JournalPeriod.All:
                        from = null;
                        to = null;
                        break;
                    // Custom lands here on purpose: its range comes from GetCustomRange, and any
                    // value outside the enum throws as well.
                    default:
                        throw new ArgumentOutOfRangeException(nameof(period), period,
                            "Vlastní období nemá pevný rozsah.");
                }
            }

        /// <summary>
        /// Vrací rozsah pro <see cref="JournalPeriod.Custom"/> období —
        /// udaný rozsah dat včetně celého koncového dne.
        /// </summary>
        public static void GetCustomRange(
            DateTime? dateFrom,
            DateTime? dateTo,
            out DateTime? from,
            out DateTime? to)
        {
            // The end date is pushed to the next midnight so the exclusive upper bound still takes
            // in the whole last day; a null end stays null and leaves that side open.
            from = dateFrom?.Date;
            to = dateTo?.Date.AddDays(1);
        }
    }
}
