using System;
using System.Threading.Tasks;
using WelreNex.MikroKasa.Contracts;
using WelreNex.MikroKasa.Model;

namespace WelreNex.MikroKasa.Services
{
    /// <summary>
    /// Výsledek vystavení účtenky. Doručování běží dál na pozadí (<see cref="Delivery"/>).
    /// </summary>
    public sealed class IssueResult
    {
        /// <summary>
        /// A shared completed task, so Delivery is never null for cancelled or failed results.
        /// </summary>
        private static readonly Task s_completed = Task.FromResult(0);

        /// <summary>
        /// A single shared instance with no receipt and no message.
        /// </summary>
        public static readonly IssueResult Cancelled = new IssueResult(IssueStatus.Cancelled, null, null, null);

        private IssueResult(IssueStatus status, Receipt receipt, string message, Task delivery)
        {
            Status = status;
            Receipt = receipt;
            Message = message;
            Delivery = delivery ?? s_completed;
        }

        /// <summary>Stav vystavení.</summary>
        public IssueStatus Status { get; }

        /// <summary>Vystavená účtenka; <c>null</c>, nebyla-li vystavena.</summary>
        public Receipt Receipt { get; }

        /// <summary>Identifikátor vystavené účtenky.</summary>
        public Guid? ReceiptId => Receipt?.Id;

        /// <summary>
        /// Varování nebo chyba zobrazovaná obsluze.
        /// </summary>
        public string Message { get; }

        /// <summary>Doručování účtenky; vždy existuje (u nevystavené účtenky je již dokončeno).</summary>
        public Task Delivery { get; }

        /// <summary>Počká na dokončení doručování a vrátí, zda skončilo v časovém limitu.</summary>
        public bool WaitForDelivery(TimeSpan timeout)
        {
            try
            {
                // Returns false on timeout. Delivery keeps running in the background.
                return Delivery.Wait(timeout);
            }
            catch (AggregateException)
            {
                // A failed delivery counts as finished. The exception is swallowed here, so
                // callers must check the task to see the error.
                return true; // doručování skončilo chybou, není na co čekat
            }
        }

        public static IssueResult Issued(Receipt receipt, string warning = null, Task delivery = null)
        {
            return new IssueResult(IssueStatus.Issued, receipt, warning, delivery);
        }

        /// <summary>
        /// A failed issue has no receipt, and its delivery is already complete.
        /// </summary>
        public static IssueResult Failed(string message)
        {
            return new IssueResult(IssueStatus.Failed, null, message, null);
        }
    }
}
