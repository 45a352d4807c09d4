using System;
using System.Collections.Generic;
using System.Linq;
using WelreNex.MikroKasa.Contracts;

namespace WelreNex.MikroKasa.Model
{
	/// <summary>
	/// Prezentační metadata způsobu platby:
	/// název tlačítka, text platby na tiskové podobě, otázka potvrzení, klávesa
	/// a podmínka dostupnosti z předvoleb.
	/// </summary>
	public sealed class PaymentMethodInfo
	{
		/// <summary>Text tlačítka ukončení bez způsobu platby, když jsou nastavené cíle odeslání.</summary>
		public const string NONE_WITH_DELIVERY_BUTTON_TEXT = "Uložit a odeslat";
		public const string NONE_BUTTON_TEXT = "Uložit";

		readonly string m_buttonText;
		readonly Func<Preferences, bool> m_isEnabled;

		/// <summary>
		/// Refund texts come bundled so that each entry in All declares its refund behaviour in one
		/// place.
		/// </summary>
		PaymentMethodInfo(
			PaymentMethod method, string displayName, string buttonText, string printText, bool canRound,
			string confirmationText, string shortcutText, Func<Preferences, bool> isEnabled, RefundTexts refund)
		{
			m_isEnabled = isEnabled;
			Method = method;
			DisplayName = displayName;
			m_buttonText = buttonText;
			PrintText = printText;
			CanRound = canRound;
			ConfirmationText = confirmationText;
			ShortcutText = shortcutText;
			RefundPrintText = refund.PrintText;
			RefundConfirmationText = refund.ConfirmationText;
			RefundError = refund.Error;
		}

		public PaymentMethod Method { get; }
		/// <summary>Popisek způsobu platby v seznamu (např. nastavení výchozího způsobu platby v předvolbách).</summary>
		public string DisplayName { get; }
		/// <summary>Text platby na tiskové podobě účtenky.</summary>
		public string PrintText { get; }
		public bool CanRound { get; }
		public string ConfirmationText { get; }
		/// <summary>
		/// Confirmation is required exactly when a confirmation text exists; the same rule applies
		/// to refunds.
		/// </summary>
		public bool RequiresConfirmation { get { return ConfirmationText != null; } }
		/// <summary>Text platby na tiskové podobě vratky; null = bez textu.</summary>
		public string RefundPrintText { get; }
		/// <summary>Otázka potvrzení vratky; null = bez potvrzení.</summary>
		public string RefundConfirmationText { get; }
		/// <summary>Důvod nedostupnosti vratky; null znamená dostupná.</summary>
		public string RefundError { get; }
		public bool IsRefundAllowed { get { return RefundError == null; } }

		/// <returns>Text platby na tiskové podobě (případně vratky), nebo null.</returns>
		public string GetPrintText(bool isRefund)
		{
			return isRefund ? RefundPrintText : PrintText;
		}

		/// <returns>Otázka potvrzení (případně vratky), nebo null.</returns>
		public string GetConfirmationText(bool isRefund)
		{
			return isRefund ? RefundConfirmationText : ConfirmationText;
		}
		/// <summary>Popisek klávesové zkratky tlačítka (např. F5).</summary>
		public string ShortcutText { get; }

		public static PaymentMethodInfo Get(PaymentMethod method)
		{
			return All.FirstOrDefault(info => info.Method == method)
				?? throw new ArgumentOutOfRangeException(nameof(method), method, "Neznámý způsob platby.");
		}

		/// <summary>
		/// Keeps the order of All: Cash, Qrcode, Card, None.
		/// </summary>
		public static IReadOnlyList<PaymentMethodInfo> GetEnabled(Preferences preferences)
		{
			return All.Where(info => info.IsEnabled(preferences)).ToList();
		}

		/// <returns>Výchozí povolený způsob platby, nebo null, pokud
		/// není povolen žádný.</returns>
		public static PaymentMethod? GetDefault(Preferences preferences)
		{
			var enabled = GetEnabled(preferences);
			if (enabled.Any(info => info.Method == preferences.DefaultPaymentMethod))
				return preferences.DefaultPaymentMethod;
			return enabled.Count > 0 ? enabled[0].Method : (PaymentMethod?)null;
		}

		public bool IsEnabled(Preferences preferences)
		{
			if (null == preferences)
				throw new ArgumentNullException(nameof(preferences));

			return m_isEnabled(preferences);
		}

		/// <summary>
		/// None shows "Uložit" when there are no delivery targets. Every other method ignores the
		/// flag.
		/// </summary>
		public string GetButtonText(bool hasDeliveryTargets)
		{
			if (Method == PaymentMethod.None && !hasDeliveryTargets)
				return NONE_BUTTON_TEXT;

			return m_buttonText;
		}

		/// <summary>
		/// Get returns the first match, so each method must appear here exactly once. Only Cash can
		/// round. The QR refund has an error text, so IsRefundAllowed is false for it. None has no
		/// print text for either a sale or a refund.
		/// </summary>
		public static IReadOnlyList<PaymentMethodInfo> All { get; } = new[]
		{
			new PaymentMethodInfo(PaymentMethod.Cash, "Hotově", "Hotově", "Uhrazeno hotově", canRound: true,
				confirmationText: null, shortcutText: "F5", isEnabled: p => p.IsCashPaymentEnabled, refund: new RefundTexts("Vráceno hotově")),
			new PaymentMethodInfo(PaymentMethod.QrCode, "QR kódem", "QR kódem", "Uhrazeno QR platbou", canRound: false,
				confirmationText: "Plně uhrazeno QR platbou?", shortcutText: "F6", isEnabled: p => p.IsQrCodePaymentEnabled,
				refund: new RefundTexts(null, null, "Vratku nelze vystavit QR kódem – QR platba zápornou částku neumí. Použijte Hotově, Kartou (i vrácení převodem na účet) nebo ukončení bez způsobu platby.")),
			new PaymentMethodInfo(PaymentMethod.Card, "Kartou", "Kartou", "Uhrazeno kartou", canRound: false,
				confirmationText: "Plně uhrazeno kartou?", shortcutText: "F7", isEnabled: p => p.IsCardPaymentEnabled,
				refund: new RefundTexts("Vráceno kartou / převodem", "Vráceno kartou nebo převodem na účet?")),
			new PaymentMethodInfo(PaymentMethod.None, "Bez způsobu platby", "Uložit a odeslat", null, canRound: false,
				confirmationText: null, shortcutText: "F8", isEnabled: p => p.IsNoPaymentEnabled, refund: new RefundTexts(null))
		};

		/// <summary>Prezentační texty vratky jednoho způsobu platby.</summary>
		sealed class RefundTexts
		{
			/// <summary>
			/// A non-null error marks the refund as unavailable for that method.
			/// </summary>
			public RefundTexts(string printText, string confirmationText = null, string error = null)
			{
				PrintText = printText;
				ConfirmationText = confirmationText;
				Error = error;
			}

			public string PrintText { get; }
			public string ConfirmationText { get; }
			public string Error { get; }
		}
	}
}
