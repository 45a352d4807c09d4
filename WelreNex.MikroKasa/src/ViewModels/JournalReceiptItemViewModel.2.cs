using System;
using System.Collections.Generic;
using System.Linq;

using WelreNex.MikroKasa.Contracts;
using WelreNex.MikroKasa.Model;
using WelreNex.MikroKasa.Services;

namespace WelreNex.MikroKasa.ViewModels {
	/// <summary>
	/// Jedna účtenka jako řádek journálu – výsek projekce <see cref="ReceiptSummary" />:
	/// základní údaje a všechny doručovací deníky účtenky.
	/// </summary>
	public sealed class JournalReceiptItemViewModel : ViewModelBase {
		/// <param name="subjectId">Subjekt, pod kterým se zapisuje – podle něj se skládají klíče doručení.</param>
		/// <param name="summary">Data účtenky.</param>
		/// <param name="overdueBefore">
		/// Pro každý cíl doručení okamžik, do kterého vytvořená nedoručená doručenka je po termínu.
		/// <see langword="null" /> = nic není po termínu.
		/// </param>
		public JournalReceiptItemViewModel(string subjectId, ReceiptSummary summary, IReadOnlyDictionary<DeliveryTarget, DateTime> overdueBefore = null) {
			// Summary is the only required argument; every projection below reads from it, so a
			// missing summary fails here rather than on first binding.
			Summary = summary != null ? summary : throw new ArgumentNullException("summary");

			// A null subject id is accepted, but then every key list is empty because delivery
			// keys cannot be built without it.
			m_subjectId = subjectId;

			// Null entries are dropped once here, so every later query over Deliveries can
			// dereference items without checks; a null Deliveries collection becomes an empty
			// list.
			Deliveries = (summary.Deliveries ?? Enumerable.Empty<DeliveryRecord>()).Where(d => d != null).ToList();

			// Only the first record per target is shown; if a receipt ever carries two records for
			// the same target, the later one is ignored by these views but still counted by
			// IsUnsent, CanDismiss and the key lists.
			EetDelivery = Deliveries.FirstOrDefault(d => d.Target == DeliveryTarget.MojeEET);
			// The cast yields null when the record holds data of another type, so EET detail
			// properties then read as empty instead of throwing.
			EetData = EetDelivery?.Data as EetDeliveryData;
			PrireTraDelivery = Deliveries.FirstOrDefault(d => d.Target == DeliveryTarget.PrireTra);
			PrireTraData = PrireTraDelivery?.Data as PrireTraDeliveryData;

			// Overdue flags are computed once at construction; a later status change on the record
			// does not refresh them.
			IsEetOverdue = IsOverdueDelivery(EetDelivery, overdueBefore);
			IsPrireTraOverdue = IsOverdueDelivery(PrireTraDelivery, overdueBefore);
		}

		/// <summary>Údaje účtenky.</summary>
		internal ReceiptSummary Summary { get; }

		/// <summary>
		/// Všechny doručovací deníky účtenky bez prázdných položek; pohledy
		/// (<see cref="EetDelivery" />, <see cref="PrireTraDelivery" />) se berou z tohoto seznamu.
		/// </summary>
		internal IReadOnlyList<DeliveryRecord> Deliveries { get; }

		/// <summary><see cref="DeliveryTarget.MojeEET" />, pokud deník existuje.</summary>
		internal DeliveryRecord EetDelivery { get; }

		internal EetDeliveryData EetData { get; }

		/// <summary><see cref="DeliveryTarget.PrireTra" />, pokud deník existuje.</summary>
		internal DeliveryRecord PrireTraDelivery { get; }

		internal PrireTraDeliveryData PrireTraData { get; }

		/// <summary>
		/// Klíče všech doručovacích deníků účtenky, které nejsou doručené ani skryté.
		/// </summary>
		internal IReadOnlyList<DeliveryKey> UnsentKeys => GetKeys(IsUnsentDelivery);

		/// <summary>
		/// Klíče všech doručovacích deníků účtenky, které lze skrýt (JOURNAL-2 § J8):
		/// účtenka nemusí mít všechny deníky – ty se nabízejí jen tehdy, když existují.
		/// </summary>
		internal IReadOnlyList<DeliveryKey> DismissibleKeys => GetKeys(d => DeliveryService.CanDismiss(d.Status));

		/// <summary>
		/// Klíče všech skrytých doručovacích deníků účtenky, které lze obnovit
		/// (JOURNAL-2 § J9): účtenka nemusí mít všechny deníky – obrácené skrytí
		/// se nabízí jen tehdy, když skrytý deník existuje.
		/// </summary>
		internal IReadOnlyList<DeliveryKey> RestorableKeys => GetKeys(d => DeliveryService.CanRestore(d.Status));

		/// <summary>Id účtenky.</summary>
		internal Guid Id => Summary.Id;

		public string Number => Summary.Number;

		public DateTime IssuedAt => Summary.IssuedAt;

		public string IssuedAtText => JournalFormat.FormatDateTime(Summary.IssuedAt);

		/// <summary>Druh tržby jako text.</summary>
		public string RevenueTypeText => GetRevenueTypeText(Summary.RevenueType);

		/// <summary>Celková částka účtenky (kladná i záporná v režimu vratky – SCHEMA-5 § S6).</summary>
		public decimal TotalAmount => Summary.TotalAmount;

		/// <summary>
		/// Zaokrouhlení účtenky. <see langword="null" />, když je nulové.
		/// </summary>
		public decimal? RoundingAmount {
			get {
				// Zero rounding becomes null so the view can hide the field; negative and positive
				// rounding both pass through.
				return Summary.RoundingAmount != decimal.Zero ? Summary.RoundingAmount : (decimal?)null;
			}
		}

		/// <summary>Způsoby platby jako text.</summary>
		public string PaymentText => GetPaymentsText(Summary.Payments);

		/// <summary>Původ účtenky jako text.</summary>
		public string SourceText => DeliveryTexts.GetSourceText(Summary.Source);

		/// <summary>
		/// Doplňkový identifikátor účtenky z volajícího API.
		/// </summary>
		public string ExternalId => Summary.ExternalId;

		public bool HasEet => EetDelivery != null;

		public string EetStatusText => DeliveryTexts.GetStatusText(EetDelivery);

		public int? EetAttempts => EetDelivery?.Attempts;

		public DateTime? EetReceivedAt => EetData?.ReceivedAt?.LocalDateTime;

		public string EetReceivedAtText => JournalFormat.FormatDateTime(EetData?.ReceivedAt);

		public string EetEnvironmentText =>
			EetData != null ? DeliveryTexts.GetEnvironmentText(EetData.Environment, EetData.IsVerification) : string.Empty;

		public string Pok => EetData?.Pok;

		public bool HasPok => !string.IsNullOrEmpty(Pok);

		public int? EetErrorCode => EetData?.ErrorCode;

		public string EetMessage => GetMessage(EetDelivery);

		/// <summary>Doručení do EET není doručené ani skryté.</summary>
		public bool IsEetUnsent => IsUnsentDelivery(EetDelivery);

		/// <summary>
		/// Nedoručená doručenka do EET vznikla nejpozději v okamžiku, který pro ni
		/// byl předán jako hranice termínu.
		/// </summary>
		public bool IsEetOverdue { get; }

		public bool HasPrireTra => PrireTraDelivery != null;

		public string PrireTraStatusText => DeliveryTexts.GetStatusText(PrireTraDelivery);

		public string PrireTraDraftId => PrireTraData?.DraftId?.ToString("D");

		public string PrireTraMessage => GetMessage(PrireTraDelivery);

		/// <summary>Doručení do PrireTra není doručené ani skryté.</summary>
		public bool IsPrireTraUnsent => IsUnsentDelivery(PrireTraDelivery);

		/// <summary>
		/// Nedoručená doručenka do PrireTra vznikla nejpozději v okamžiku, který pro ni
		/// byl předán jako hranice termínu.
		/// </summary>
		public bool IsPrireTraOverdue { get; }

		public string Message {
			get {
				// Sorting by target keeps the combined text in a stable order regardless of how
				// records were stored.
				var messages = Deliveries
					.OrderBy(d => d.Target)
					.Select(d => new { d.Target, Text = GetMessage(d) })
					.Where(m => m.Text.Length > 0)
					.ToList();
				// With exactly one message the target prefix is omitted; with zero messages this
				// joins an empty sequence and returns an empty string, and with two or more each
				// text is prefixed by its target name.
				if (messages.Count != 1) {
					return string.Join(" ", messages.Select(m => DeliveryService.GetTargetName(m.Target) + ": " + m.Text));
				}
				return messages[0].Text;
			}
		}

		/// <summary>Alespoň jedna z doručovacích služeb není doručená ani skrytá.</summary>
		public bool IsUnsent => Deliveries.Any(IsUnsentDelivery);

		/// <summary>Alespoň jednu doručenku lze skrýt (JOURNAL-2 § J8).</summary>
		public bool CanDismiss => Deliveries.Any(d => DeliveryService.CanDismiss(d.Status));

		/// <summary>Alespoň jednu ze skrytých doručenek lze obnovit (JOURNAL-2 § J9).</summary>
		public bool CanRestore => Deliveries.Any(d => DeliveryService.CanRestore(d.Status));

		/// <summary>Alespoň jedna z doručovacích služeb odmítla doklad nebo skončila chybou.</summary>
		public bool NeedsAttention => Deliveries.Any(
			d => d.Status == DeliveryStatus.Rejected || d.Status == DeliveryStatus.Error);

		/// <summary>Některá doručenka je po termínu.</summary>
		public bool IsOverdue => IsEetOverdue || IsPrireTraOverdue;

		public bool IsSelected {
			get {
				return m_isSelected;
			}
			set {
				SetField(ref m_isSelected, value);
			}
		}

		/// <summary>Způsoby platby oddělené čárkou; při více způsobech nebo na požádání i s částkami.</summary>
		public static string GetPaymentsText(IEnumerable<PaymentData> payments, bool withAmounts = false) {
			// Null payment lists and null entries are tolerated, so an empty or missing list
			// yields an empty string.
			var items = (payments ?? Enumerable.Empty<PaymentData>()).Where(payment => payment != null).ToList();
			// Při jediném způsobu platby stačí název způsobu.
			bool showAmounts = withAmounts || items.Count > 1;
			return string.Join(", ", items.Select(payment =>
				showAmounts
				? string.Format(AppCulture.Czech, "{0} {1:C}", GetPaymentMethodText(payment.Method), payment.Amount)
				: GetPaymentMethodText(payment.Method)));
		}

		public static string GetPaymentMethodText(PaymentMethod method) {
			// Unknown methods fall back to the enum name, so a new method still shows something
			// without a display entry.
			return PaymentMethodInfo.All.FirstOrDefault(info => info.Method == method)?.DisplayName ?? method.ToString();
		}

		/// <summary>Zobrazovaný název druhu tržby; neznámý text se vrací tak, jak je zapsán.</summary>
		public static string GetRevenueTypeText(string revenueType) {
			// Comparison is on the enum's ToString text and is case-sensitive; a null revenue type
			// yields an empty string.
			return RevenueTypeInfo.All.FirstOrDefault(info => info.Type.ToString() == revenueType)?.DisplayName ?? revenueType ?? string.Empty;
		}

		public static string GetMessage(DeliveryRecord delivery) {
			if (delivery == null) {
				return string.Empty;
			}
			// U úspěchu se LastError nevypisuje.
			string lastError = delivery.Status != DeliveryStatus.Success ? delivery.LastError : null;
			string warning = !string.IsNullOrEmpty(delivery.Warning) ? "Varování: " + delivery.Warning : null;
			if (lastError != null) {
				// Error comes first, then the warning, so the combined text reads as e.g. "timeout
				// Varování: slow".
				return warning != null ? lastError + " " + warning : lastError;
			}
			return warning ?? string.Empty;
		}

		/// <summary>
		/// Doručenka, která není doručená ani skrytá.
		/// </summary>
		static bool IsUnsentDelivery(DeliveryRecord delivery)
			=> delivery != null
			&& delivery.Status != DeliveryStatus.Success
			&& delivery.Status != DeliveryStatus.Dismissed;

		/// <summary>
		/// Only unsent records can be overdue; the boundary is inclusive, so a record created
		/// exactly at the limit counts as overdue, and a target missing from the map is never
		/// overdue.
		/// </summary>
		static bool IsOverdueDelivery(DeliveryRecord delivery, IReadOnlyDictionary<DeliveryTarget, DateTime> overdueBefore)
			=> IsUnsentDelivery(delivery)
			&& overdueBefore != null
			&& overdueBefore.TryGetValue(delivery.Target, out DateTime before)
			&& delivery.CreatedAt <= before;

		/// <summary>Klíče doručovacích deníků odpovídající filtru; bez id subjektu je seznam prázdný.</summary>
		IReadOnlyList<DeliveryKey> GetKeys(Func<DeliveryRecord, bool> predicate) {
			// Keys are built fresh on every access, so callers get a snapshot list rather than a
			// live view.
			return m_subjectId != null
				? Deliveries.Where(predicate).Select(d => new DeliveryKey(m_subjectId, Summary.Id, d.Target)).ToList()
				: Array.Empty<DeliveryKey>();
		}

		readonly string m_subjectId;
		bool m_isSelected;
	}
}
