namespace WelreNex.MikroKasa.Model
{
    /// <summary>
    /// Výsledek pokusu o tisk účtenky.
    /// </summary>
    public sealed class PrintResult
    {
        /// <summary>
        /// Výsledek bez chybového hlášení.
        /// </summary>
        public static readonly PrintResult Printed = new PrintResult(PrintStatus.Printed, message: null);

        /// <summary>
        /// Private, so a result is only ever Printed (no message) or one made by Failed.
        /// </summary>
        private PrintResult(PrintStatus status, string message)
        {
            Status = status;
            Message = message;
        }

        /// <summary>Stav tisku.</summary>
        public PrintStatus Status { get; }

        /// <summary>Chybové hlášení, jde-li o <see cref="PrintStatus.Failed"/>.</summary>
        public string Message { get; }

        /// <summary>Vytvoří výsledek selhání tisku s daným hlášením.</summary>
        public static PrintResult Failed(string message)
            => new PrintResult(PrintStatus.Failed, message);
    }
}
