/*
 * Keeps a fixed table of the four payment methods with their display, button, print and
 * confirmation texts, shortcut key, rounding flag and refund rules. It also decides from
 * Preferences which methods are enabled, with each entry carrying its own check as a delegate. A
 * null print or confirmation text means none, while a non-null RefundError forbids refunds by that
 * method, as with QR.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelreNex.MikroKasa.Contracts;

namespace WelreNex.MikroKasa.Model
{
	public sealed class PaymentMethodInfo
	{
		private readonly string m_buttonText;
		private readonly Func<Preferences, bool> m_isEnabled;

		/// <summary>
		/// Bundles the refund texts so the constructor takes them as one argument.
		/// </summary>
		private sealed class RefundTexts
		{
			public RefundTexts(string printText, string confirmationText, string error)
			{
				PrintText = printText;
				ConfirmationText = confirmationText;
				Error = error;
			}

			public string PrintText { get; }

			public string ConfirmationText { get; }

			public string Error { get; }
		}

		// Text tlačítka bez způsobu platby závisí na zvoleném doručení.
		public const string NONE_WITH_DELIVERY_BUTTON_TEXT = "Uložit a odeslat";
		public const string NONE_BUTTON_TEXT = "Uložit";

		private PaymentMethodInfo(PaymentMethod method, string displayName, string buttonText, string printText, bool canRound, string confirmationText, string shortcutText, Func<Preferences, bool> isEnabled, RefundTexts refund)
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

		public string DisplayName { get; }

		public string PrintText { get; }

		public bool CanRound { get; }

		public string ConfirmationText { get; }

		public bool RequiresConfirmation
		{
			// In the table only QR and card have a confirmation text, so only those two require
			// confirmation for a sale.
			get { return ConfirmationText != null; }
		}

		// Text tisku vratky; RefundError zamítá vratku touto metodou úplně.
		public string RefundPrintText { get; }

		public string RefundConfirmationText { get; }

		public string RefundError { get; }

		public bool IsRefundAllowed
		{
			get { return RefundError == null; }
		}

		public string GetPrintText(bool isRefund)
		{
			// The result may be null: the method None has no print text either way, and QR has no
			// refund print text.
			return isRefund ? RefundPrintText : PrintText;
		}

		public string GetConfirmationText(bool isRefund)
		{
			// A cash refund has no confirmation question, while a card refund has its own.
			return isRefund ? RefundConfirmationText : ConfirmationText;
		}

		public string ShortcutText { get; }

		public static PaymentMethodInfo Get(PaymentMethod method)
		{
			return All.FirstOrDefault(info => info.Method == method)
				?? throw new ArgumentOutOfRangeException(nameof(method), method, "Neznámý způsob platby.");
		}

		public static IReadOnlyList<PaymentMethodInfo> GetEnabled(Preferences preferences)
		{
			// Table order is kept, so the result runs cash, QR, card, none, minus disabled
			// methods.
			return All.Where(info => info.IsEnabled(preferences)).ToList();
		}

		public static PaymentMethod? GetDefault(Preferences preferences)
		{
			var enabled = GetEnabled(preferences);
			// The preferred default is used only while enabled. Otherwise the first enabled method
			// is used, or null when none is enabled; for example, a default of Card with card
			// disabled and cash enabled gives Cash.
			if (enabled.Any(info => info.Method == preferences.DefaultPaymentMethod)) {
				return preferences.DefaultPaymentMethod;
			}

			return enabled.Count > 0 ? enabled[0].Method : (PaymentMethod?)null;
		}

		public bool IsEnabled(Preferences preferences)
		{
			// Null preferences throw before the delegate runs.
			return m_isEnabled(preferences ?? throw new ArgumentNullException(nameof(preferences)));
		}

		public string GetButtonText(bool hasDeliveryTargets)
		{
			// Only the method None changes its label: "Uložit" without delivery targets, "Uložit a
			// odeslat" with them. Other methods ignore the argument.
			if (Method == PaymentMethod.None && !hasDeliveryTargets) {
				return NONE_BUTTON_TEXT;
			}

			return m_buttonText;
		}

		/// <summary>
		/// Entry order sets the order of GetEnabled and so the fallback in GetDefault. Only cash
		/// allows rounding.
		/// </summary>
		public static IReadOnlyList<PaymentMethodInfo> All { get; } = new[] {
			new PaymentMethodInfo(
				PaymentMethod.Cash, "Hotově", "Hotově", "Uhrazeno hotově", canRound: true, null, "F5",
				p => p.IsCashPaymentEnabled,
				new RefundTexts("Vráceno hotově", null, null)),
			new PaymentMethodInfo(
				PaymentMethod.Qr, "QR kódem", "QR kódem", "Uhrazeno QR platbou", canRound: false,
				"Plně uhrazeno QR platbou?", "F6",
				p => p.IsQrCodePaymentEnabled,
				new RefundTexts(null, null, "Vratku nelze vystavit QR kódem – QR platba zápornou částku neumí. Použijte Hotově, Kartou (i vrácení převodem na účet) nebo ukončení bez způsobu platby.")),
			new PaymentMethodInfo(
				PaymentMethod.Card, "Kartou", "Kartou", "Uhrazeno kartou", canRound: false,
				"Plně uhrazeno kartou?", "F7",
				p => p.IsCardPaymentEnabled,
				new RefundTexts("Vráceno kartou / převodem", "Vráceno kartou nebo převodem na účet?", null)),
			new PaymentMethodInfo(
				PaymentMethod.None, "Bez způsobu platby", NONE_WITH_DELIVERY_BUTTON_TEXT,
				printText: null, canRound: false, confirmationText: null, "F8",
				p => p.IsNoPaymentEnabled,
				new RefundTexts(null, null, null)),
		};
	}
}
