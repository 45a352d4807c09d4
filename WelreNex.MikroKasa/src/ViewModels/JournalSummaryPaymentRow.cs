using System.Collections.Generic;
using System.Linq;
using WelreNex.MikroKasa.Contracts;

namespace WelreNex.MikroKasa.ViewModels
{
    /// <summary>
    /// Jeden typ úhrady v souhrnu tržeb za období: počty a součty rozdělené na příjmy a výdaje.
    /// </summary>
    public sealed class JournalSummaryPaymentRow
    {
        /// <summary>
        /// Sečte úhrady <paramref name="totals"/> do řádky s názvem <paramref name="name"/>.
        /// </summary>
        public JournalSummaryPaymentRow(string name, IEnumerable<PaymentTotalData> totals)
        {
            // A null name becomes empty so the text output never shows "null".
            Name = name ?? string.Empty;

            // A null sequence yields a row with all zeros.
            foreach (var total in totals ?? Enumerable.Empty<PaymentTotalData>())
            {
                IncomeCount += total.IncomeCount;
                IncomeAmount += total.IncomeAmount;
                ExpenseCount += total.ExpenseCount;
                // The journal's expense amount is subtracted, which flips its sign, and Amount
                // then subtracts ExpenseAmount again. For example, income 100 and a journal
                // expense of -30 give ExpenseAmount 30 and Amount 70.
                ExpenseAmount -= total.ExpenseAmount;
            }
        }

        /// <summary>
        /// Název typu platby (kód, pokud jej aplikace nezná).
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Počet příjmových úhrad.
        /// </summary>
        public int IncomeCount { get; }

        /// <summary>
        /// Částka příjmových úhrad.
        /// </summary>
        public decimal IncomeAmount { get; }

        /// <summary>
        /// Počet výdajových úhrad.
        /// </summary>
        public int ExpenseCount { get; }

        /// <summary>
        /// Částka výdajových úhrad.
        /// </summary>
        public decimal ExpenseAmount { get; }

        /// <summary>
        /// Počet úhrad celkem (příjmy i výdaje).
        /// </summary>
        public int Count => IncomeCount + ExpenseCount;

        /// <summary>
        /// Výsledná částka za řádku (<see cref="IncomeAmount"/> – <see cref="ExpenseAmount"/>).
        /// </summary>
        public decimal Amount => IncomeAmount - ExpenseAmount;
    }
}
