using System;
using System.Collections.Generic;
using WelreNex.MikroKasa.Contracts;
using WelreNex.MikroKasa.Model;

namespace WelreNex.MikroKasa.Services
{
    /// <summary>Volby pro jedno vystavení účtenky (způsob tisku, platba a údaje pro odeslání k registraci).</summary>
    public sealed class IssueOptions
    {
        /// <summary>null = použije se nastavení subjektu.</summary>
        public PrintMode? PrintMode { get; set; }

        public string ReceiptNumber { get; set; }

        /// <summary>Datum a čas vystavení; null = aktuální čas.</summary>
        public DateTime? IssuedAt { get; set; }

        /// <summary>Původ účtenky; výchozí je běžná účtenka.</summary>
        public ReceiptSource Source { get; set; } = ReceiptSource.Standard;

        /// <summary>null = použije se výchozí z nastavení tisku.</summary>
        public PaymentMethod? PaymentMethod { get; set; }

        /// <summary>Poznámka k platbě, nahrazuje výchozí text z nastavení; prázdný řetězec = bez poznámky.</summary>
        public string PaymentNote { get; set; }

        /// <summary>null = použije se nastavení tisku.</summary>
        public bool? IsRoundAmount { get; set; }

        /// <summary>Identifikátor účtenky z externího systému pro pozdější dohledání záznamu.</summary>
        public string ExternalId { get; set; }

        /// <summary>Kanály, kterým se účtenka odešle; null = podle nastavení subjektu.</summary>
        public IReadOnlyCollection<DeliveryTarget> DeliveryTargets { get; set; }

        /// <summary>Údaje pro jednotlivé odesílací kanály (např. <see cref="EetDeliveryInput"/> pro EET).</summary>
        public IReadOnlyDictionary<DeliveryTarget, object> DeliveryInputs { get; set; }

        public object GetDeliveryInput(DeliveryTarget target)
        {
            // Null when no inputs are set or the target has no entry; callers cast to the expected
            // type.
            return (DeliveryInputs != null && DeliveryInputs.TryGetValue(target, out object value) ? value : null);
        }
    }

    /// <summary>Výsledek vystavení účtenky.</summary>
    public sealed class IssueResult
    {
        private IssueResult(IssueStatus status, Receipt receipt, string message, System.Threading.Tasks.Task delivery)
        {
            Status = status;
            Receipt = receipt;
            Message = message;
            // A null delivery becomes an already completed task, so Delivery is never null.
            Delivery = delivery ?? s_completed;
        }

        public IssueStatus Status { get; }

        /// <summary>Vystavená účtenka; null, pokud vystavení selhalo nebo bylo zrušeno.</summary>
        public Receipt Receipt { get; }

        /// <summary>Identifikátor vystavené účtenky; null, pokud účtenka není.</summary>
        public Nullable<Guid> ReceiptId => Receipt?.Id;

        /// <summary>Varování u issued nebo popis problému u failed.</summary>
        public string Message { get; }

        /// <summary>Dokončení odeslání účtenky k registraci (EET apod.), které běží po vystavení; bez odeslání je již dokončeno.</summary>
        public System.Threading.Tasks.Task Delivery { get; }

        /// <summary>Počká na <see cref="Delivery"/> do času; vrací, zda odeslání k registraci skončilo (úspěšně nebo neúspěšně).</summary>
        public bool WaitForDelivery(TimeSpan timeout)
        {
            try
            {
                // Returns false when the timeout passes first.
                return Delivery.Wait(timeout);
            }
            catch (AggregateException)
            {
                // A cancelled delivery also throws AggregateException here and is likewise counted
                // as finished.
                return true; // Selhání odeslání se počítá jako dokončení – účtenka je vystavena.
            }
        }

        public static IssueResult Issued(Receipt receipt, string warning = null, System.Threading.Tasks.Task delivery = null) => new IssueResult(IssueStatus.Issued, receipt, warning, delivery);
        /// <summary>
        /// A failed result never carries a receipt.
        /// </summary>
        public static IssueResult Failed(string message) => new IssueResult(IssueStatus.Failed, null, message, null);

        /// <summary>
        /// FromResult gives a task that is already complete.
        /// </summary>
        private static readonly System.Threading.Tasks.Task s_completed = System.Threading.Tasks.Task.FromResult(0);

        /// <summary>
        /// One shared instance; all its properties are read-only.
        /// </summary>
        public static readonly IssueResult Cancelled = new IssueResult(IssueStatus.Cancelled, null, null, null);
    }
}
