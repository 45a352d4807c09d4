/*
 * Wraps one issued receipt summary as a journal row and exposes display texts, delivery states and
 * action keys for it. The constructor splits the receipt's delivery records into the EET and
 * PrireTra deliveries and their typed data, and computes the two overdue flags once from the
 * boundaries it is given. All other properties are recomputed from the stored summary and
 * deliveries on every read. The static helpers format payments, revenue types and delivery
 * messages, and can also be called without a row instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelreNex.MikroKasa.Contracts;
using WelreNex.MikroKasa.Model;
using WelreNex.MikroKasa.Services;

namespace WelreNex.MikroKasa.ViewModels
{
    /// <summary>
    /// Položka seznamu vydaných účtenek v žurnálu.
    /// </summary>
    public sealed class JournalReceiptItemViewModel : ViewModelBase
    {
        /// <summary>
        /// Stamped into every DeliveryKey; when null, all three key lists are empty.
        /// </summary>
        private readonly string m_subjectId;
        private bool m_isSelected;

        /// <summary>
        /// Vytvoří řádek účtenky ze souhrnu a načte všechna její doručení
        /// pro pozdější akce (opětovné odeslání, prohlášení za vyřešené).
        /// </summary>
        public JournalReceiptItemViewModel(string subjectId, Contracts.ReceiptSummary summary, IReadOnlyDictionary<Contracts.DeliveryTarget, DateTime> overdueBefore = null)
        {
            Summary = summary ?? throw new ArgumentNullException(nameof(summary));
            m_subjectId = subjectId;

            // A missing delivery array becomes an empty list and null entries are dropped, so the
            // LINQ over Deliveries below never sees null.
            Deliveries = (summary.Deliveries ?? new Contracts.DeliveryRecord[0]).Where(d => d != null).ToList();
            // If several records share a target, only the first one is used by the EET properties;
            // the others still count in Deliveries-wide checks such as IsUnsent.
            EetDelivery = Deliveries.FirstOrDefault(d => d.Target == Contracts.DeliveryTarget.Eet);
            // The "as" cast yields null when the record carries data of another type, so EET
            // detail texts then fall back to empty or null.
            EetData = EetDelivery?.Data as Contracts.EetDeliveryData;
            PrireTraDelivery = Deliveries.FirstOrDefault(d => d.Target == Contracts.DeliveryTarget.PrireTra);
            PrireTraData = PrireTraDelivery?.Data as Contracts.PrireTraDeliveryData;
            // Overdue flags are fixed at construction; a later change of the boundaries needs a
            // new row instance.
            IsEetOverdue = IsOverdueDelivery(EetDelivery, overdueBefore);
            IsPrireTraOverdue = IsOverdueDelivery(PrireTraDelivery, overdueBefore);
        }

        internal Contracts.ReceiptSummary Summary { get; }

        internal IReadOnlyList<Contracts.DeliveryRecord> Deliveries { get; }

        internal Contracts.DeliveryRecord EetDelivery { get; }

        internal Contracts.EetDeliveryData EetData { get; }

        internal Contracts.DeliveryRecord PrireTraDelivery { get; }

        internal Contracts.PrireTraDeliveryData PrireTraData { get; }

        /// <summary>
        /// Each read filters Deliveries again and returns a new list.
        /// </summary>
        internal IReadOnlyList<DeliveryKey> UnsentKeys => GetKeys(IsUnsentDelivery);

        internal IReadOnlyList<DeliveryKey> DismissibleKeys => GetKeys(d => DeliveryService.CanDismiss(d.Status));

        internal IReadOnlyList<DeliveryKey> RestorableKeys => GetKeys(d => DeliveryService.CanRestore(d.Status));

        internal Guid Id => Summary.Id;

        public string Number => Summary.Number;

        public DateTime IssuedAt => Summary.IssuedAt;

        public string IssuedAtText => JournalFormat.FormatDateTime(Summary.IssuedAt);

        public string RevenueTypeText => GetRevenueTypeText(Summary.RevenueType);

        public decimal TotalAmount => Summary.TotalAmount;

        /// <summary>
        /// A zero rounding is reported as null so that no rounding value is shown for the receipt.
        /// </summary>
        public decimal? RoundingAmount =>
            Summary.RoundingAmount == 0m ? (decimal?)null : Summary.RoundingAmount;

        /// <summary>
        /// Text platebního prostředku(ů) vydané účtenky pro sloupec a detail v žurnálu.
        /// </summary>
        public string PaymentText => GetPaymentsText(Summary.Payments);

        public string SourceText => DeliveryTexts.GetSourceText(Summary.Source);

        public string ExternalId => Summary.ExternalId;

        public bool HasEet => EetDelivery != null;

        public string EetStatusText => DeliveryTexts.GetStatusText(EetDelivery);

        public int? EetAttempts => EetDelivery?.Attempts;

        /// <summary>
        /// ReceivedAt is a DateTimeOffset, so LocalDateTime converts it to the machine's local
        /// time.
        /// </summary>
        public DateTime? EetReceivedAt => EetData?.ReceivedAt?.LocalDateTime;

        public string EetReceivedAtText => JournalFormat.FormatDateTime(EetData?.ReceivedAt);

        public string EetEnvironmentText => EetData == null
            ? string.Empty
            : DeliveryTexts.GetEnvironmentText(EetData.Environment, EetData.IsVerification);

        public string Pok => EetData?.Pok;

        public bool HasPok => !string.IsNullOrEmpty(Pok);

        public int? EetErrorCode => EetData?.ErrorCode;

        public string EetMessage => GetMessage(EetDelivery);

        public bool IsEetUnsent => IsUnsentDelivery(EetDelivery);

        /// <summary>
        /// Nevyřešené doručení EET založené nejpozději k hranici zadané pro tento cíl.
        /// </summary>
        public bool IsEetOverdue { get; }

        public bool HasPrireTra => PrireTraDelivery != null;

        public string PrireTraStatusText => DeliveryTexts.GetStatusText(PrireTraDelivery);

        public string PrireTraDraftId => PrireTraData?.DraftId?.ToString("D");

        public string PrireTraMessage => GetMessage(PrireTraDelivery);

        public bool IsPrireTraUnsent => IsUnsentDelivery(PrireTraDelivery);

        public bool IsPrireTraOverdue { get; }

        /// <summary>
        /// Jediná zpráva se zobrazí samostatně, více zpráv se spojí s názvem cíle doručení.
        /// </summary>
        public string Message
        {
            get
            {
                // Sorting by Target keeps the order of joined messages stable, and deliveries
                // without any text are dropped before counting.
                var messages = Deliveries
                    .OrderBy(d => d.Target)
                    .Select(d => new { d.Target, Text = GetMessage(d) })
                    .Where(m => m.Text.Length > 0)
                    .ToList();

                // Example: EET "timeout" only gives "timeout"; EET "timeout" plus PrireTra
                // "Varování: x" gives both prefixed by their target names and joined with a space.
                // With no messages the join yields an empty string.
                return messages.Count == 1
                    ? messages[0].Text
                    : string.Join(" ", messages
                        .Select(m => DeliveryService.GetTargetName(m.Target) + ": " + m.Text));
            }
        }

        public bool IsUnsent => Deliveries.Any(IsUnsentDelivery);

        public bool CanDismiss => Deliveries.Any(d => DeliveryService.CanDismiss(d.Status));

        public bool CanRestore => Deliveries.Any(d => DeliveryService.CanRestore(d.Status));

        /// <summary>
        /// Only Failed and ActionRequired need attention. Deliveries still pending do not.
        /// </summary>
        public bool NeedsAttention => Deliveries.Any(d =>
            d.Status == Contracts.DeliveryStatus.Failed || d.Status == Contracts.DeliveryStatus.ActionRequired);

        /// <summary>
        /// Only the EET and PrireTra flags are combined; overdue deliveries for any other target
        /// are not reflected here.
        /// </summary>
        public bool IsOverdue => IsEetOverdue || IsPrireTraOverdue;

        public bool IsSelected
        {
            get => m_isSelected;
            set => SetField(ref m_isSelected, value);
        }

        /// <summary>
        /// Text platebních prostředků pro detail účtenky.
        /// Částky se doplní, pokud jsou vyžádány nebo pokud je plateb více.
        /// </summary>
        public static string GetPaymentsText(
            IEnumerable<Contracts.PaymentData> payments,
            bool withAmounts = false)
        {
            List<Contracts.PaymentData> items = (payments ?? Enumerable.Empty<Contracts.PaymentData>())
                .Where(payment => payment != null)
                .ToList();

            // Example: one cash payment gives just the method name; two payments give each name
            // followed by its amount in the currency format of AppCulture.Czech, separated by ",
            // ".
            bool showAmounts = withAmounts || items.Count > 1;
            return string.Join(", ", items.Select(payment => showAmounts
                ? string.Format(AppCulture.Czech, "{0} {1:C}", GetPaymentMethodText(payment.Method), payment.Amount)
                : GetPaymentMethodText(payment.Method)));
        }

        public static string GetPaymentMethodText(Contracts.PaymentMethod method)
        {
            // A method with no PaymentMethodInfo entry falls back to the enum member name.
            return PaymentMethodInfo.All.FirstOrDefault(info => info.Method == method)?.DisplayName
                   ?? method.ToString();
        }

        public static string GetRevenueTypeText(string revenueType)
        {
            // Matching is by the enum name as text; an unknown type is returned as given and null
            // becomes an empty string.
            return RevenueTypeInfo.All.FirstOrDefault(info => info.Type.ToString() == revenueType)?.DisplayName
                   ?? revenueType
                   ?? string.Empty;
        }

        public static string GetMessage(Contracts.DeliveryRecord delivery)
        {
            if (delivery == null)
            {
                return string.Empty;
            }

            // LastError is ignored once the delivery is Delivered, so an error from an earlier attempt
            // is not shown. The warning is shown in every status.
            string error = delivery.Status == Contracts.DeliveryStatus.Delivered ? null : delivery.LastError;
            string warning = string.IsNullOrEmpty(delivery.Warning) ? null : "Varování: " + delivery.Warning;
            // Example: status Failed, LastError "A", Warning "B" gives "A Varování: B"; status
            // Delivered with the same values gives "Varování: B".
            return error == null ? warning ?? string.Empty : warning == null ? error : error + " " + warning;
        }

        private static bool IsUnsentDelivery(Contracts.DeliveryRecord delivery)
        {
            // Delivered and Dismissed count as resolved. A missing delivery is never unsent.
            return delivery != null
                   && delivery.Status != Contracts.DeliveryStatus.Delivered
                   && delivery.Status != Contracts.DeliveryStatus.Dismissed;
        }

        /// <summary>
        /// Nevyřešené doručení (ne Delivered, ne Dismissed) založené nejpozději k hranici zadané pro jeho cíl.
        /// </summary>
        private static bool IsOverdueDelivery(Contracts.DeliveryRecord delivery, IReadOnlyDictionary<Contracts.DeliveryTarget, DateTime> overdueBefore)
        {
            // A target missing from the dictionary is never overdue; CreatedAt equal to the
            // boundary already counts as overdue.
            return IsUnsentDelivery(delivery)
                   && overdueBefore != null
                   && overdueBefore.TryGetValue(delivery.Target, out DateTime before)
                   && delivery.CreatedAt <= before;
        }

        /// <summary>
        /// Each key pairs the subject, the receipt Id and the delivery target, so a receipt with
        /// two matching deliveries yields two keys.
        /// </summary>
        private IReadOnlyList<DeliveryKey> GetKeys(Func<Contracts.DeliveryRecord, bool> predicate)
        {
            return m_subjectId == null
                ? new DeliveryKey[0]
                : Deliveries.Where(predicate)
                    .Select(d => new DeliveryKey(m_subjectId, Summary.Id, d.Target))
                    .ToList();
        }
    }
}
