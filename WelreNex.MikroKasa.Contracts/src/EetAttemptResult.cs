namespace WelreNex.MikroKasa.Contracts
{
    /// <summary>
    /// The outcome of one EET attempt, stored in EetDeliveryData.Attempts.
    /// </summary>
    public enum EetAttemptResult
    {
        Confirmed,
        Verified,
        Rejected,
        NetworkFailure,
        InvalidData
    }
}
