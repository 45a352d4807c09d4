namespace WelreNex.MikroKasa.Contracts
{
    /// <summary>
    /// Druh pohybu hotovosti mimo doklady.
    /// </summary>
    public enum CashMovementType
    {
        /// <summary>
        /// Vklad do penězenky.
        /// </summary>
        Deposit = 0,

        /// <summary>
        /// Výběr nebo výdaj.
        /// </summary>
        Withdrawal = 1,

        /// <summary>
        /// Oprava stavu hotovosti.
        /// </summary>
        Correction = 2,
    }
}
