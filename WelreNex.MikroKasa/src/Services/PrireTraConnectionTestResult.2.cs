namespace WelreNex.MikroKasa.Services
{
    /// <summary>
    /// Výsledek zkoušky spojení se službou PrireTra.
    /// </summary>
    public sealed class PrireTraConnectionTestResult
    {
        /// <summary>
        /// Message accompanies the result whether the test succeeded or failed.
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
