namespace WelreNex.MikroKasa.Contracts
{
    /// <summary>
    /// In the cash balance, deposits are added, withdrawals subtracted and corrections added.
    /// </summary>
    public enum CashMovementType
    {
        Deposit,
        Withdrawal,
        Correction
    }
}
