namespace WelreNex.MikroKasa.Services
{
    /// <summary>
    /// Výsledek kroku vystavení účtenky (<see cref="IReceiptBeforeRenderStep"/>, <see cref="IReceiptAfterIssueStep"/>).
    /// </summary>
    public sealed class ReceiptStepResult
    {
    }
}
