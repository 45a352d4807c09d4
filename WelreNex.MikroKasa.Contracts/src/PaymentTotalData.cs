namespace WelreNex.MikroKasa.Contracts
{
    /// <summary>
    /// Souhrn jednoho druhu plateb v období.
    /// </summary>
    public sealed class PaymentTotalData
    {
        /// <summary>
        /// Druh platby.
        /// </summary>
        public PaymentMethod Method { get; set; }

        /// <summary>
        /// Počet záznamů o příjmu tohoto druhu platby.
        /// </summary>
        public int IncomeCount { get; set; }

        /// <summary>
        /// Částka příjmů tohoto druhu platby.
        /// </summary>
        public decimal IncomeAmount { get; set; }

        /// <summary>
        /// Počet záznamů o výdeji tohoto druhu platby.
        /// </summary>
        public int ExpenseCount { get; set; }

        /// <summary>
        /// Částka výdeje tohoto druhu platby.
        /// </summary>
        public decimal ExpenseAmount { get; set; }

        /// <summary>
        /// Počet plateb.
        /// </summary>
        public int Count
        {
            // Counts income and expense records together.
            get { return IncomeCount + ExpenseCount; }
        }

        /// <summary>
        /// Zaplacená částka.
        /// </summary>
        public decimal Amount
        {
            // Expense is added, not subtracted, so ExpenseAmount must already be negative for the
            // sum to give a net amount. Income 500 with expense -100 gives 400.
            get { return IncomeAmount + ExpenseAmount; }
        }
    }
}
