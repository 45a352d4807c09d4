namespace WelreNex.MikroKasa.Services
{
    /// <summary>
    /// Výsledek kroku vystavení účtenky (<see cref="IReceiptBeforeRenderStep"/>, <see cref="IReceiptAfterIssueStep"/>).
    /// </summary>
    public sealed class ReceiptStepResult
    {
        /// <summary>Krok proběhl, vystavení pokračuje.</summary>
        public static readonly ReceiptStepResult Continue = new ReceiptStepResult(IssueStatus.Issued, null);

        /// <summary>Obsluha vystavení zrušila.</summary>
        public static readonly ReceiptStepResult Cancelled = new ReceiptStepResult(IssueStatus.Cancelled, null);

        private ReceiptStepResult(IssueStatus status, string message)
        {
            Status = status;
            Message = message;
        }

        /// <summary>Issued = pokračovat; Cancelled a Failed vystavení (před vykreslením) ukončí.</summary>
        public IssueStatus Status { get; }

        /// <summary>Chyba kroku; po vystavení se obsluze ukáže jako varování.</summary>
        public string Message { get; }

        public static ReceiptStepResult Failed(string message)
        {
            return new ReceiptStepResult(IssueStatus.Failed, message);
        }
    }
}
