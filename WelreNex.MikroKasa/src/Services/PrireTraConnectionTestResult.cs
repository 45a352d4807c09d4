namespace WelreNex.MikroKasa.Services
{
    /// <summary>Výsledek ověření připojení PrireTra: úspěch a zpráva pro uživatele.</summary>
    public sealed class PrireTraConnectionTestResult
    {
        /// <summary>
        /// Both values are stored as given; the message is not checked.
        /// </summary>
        public PrireTraConnectionTestResult(bool isSuccess, string message)
        {
            IsSuccess = isSuccess;
            Message = message;
        }

        public bool IsSuccess { get; }
        public string Message { get; }
    }
}
