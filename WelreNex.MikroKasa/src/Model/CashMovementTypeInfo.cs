using System;
using System.Collections.Generic;
using System.Linq;
using WelreNex.MikroKasa.Contracts;

namespace WelreNex.MikroKasa.Model
{
	/// <summary>
	/// Prezentační metadata typu pokladního pohybu:
	/// nadpis dialogu, popisek pole částky a směr (znaménko) změny pokladní hotovosti.
	/// </summary>
	public sealed class CashMovementTypeInfo
	{
		/// <summary>Nejvýše dvě desetinná místa (haléře).</summary>
		public const int MAX_DECIMAL_PLACES = 2;

		CashMovementTypeInfo(
			CashMovementType type,
			string displayName,
			string dialogTitle,
			string amountLabel,
			int sign,
			bool isOffered)
		{
			Type = type;
			DisplayName = displayName;
			DialogTitle = dialogTitle;
			AmountLabel = amountLabel;
			Sign = sign;
			IsOffered = isOffered;
		}

		public CashMovementType Type { get; }
		/// <summary>Popisek typu pohybu.</summary>
		public string DisplayName { get; }
		public string DialogTitle { get; }
		public string AmountLabel { get; }
		/// <summary>+1 vklad, −1 výběr, 0 korekce (v kladném i záporném směru).</summary>
		public int Sign { get; }
		/// <summary>false = typ se v nabídce nenabízí.</summary>
		public bool IsOffered { get; }

		/// <summary>Částka se znaménkem daným typem pohybu.</summary>
		public decimal GetSignedAmount(decimal amount)
		{
			// A correction (Sign 0) keeps the sign the user entered, so a shortage entered as −50
			// stays −50.
			return Sign >= 0 ? amount : -amount;
		}

		/// <summary>Kontrola zadané částky; null = v pořádku. Vklad a výběr kladnou částku vyžadují – směr pohybu určuje typ.</summary>
		public string ValidateAmount(decimal amount)
		{
			// Negative amounts are allowed only for corrections. For deposits and withdrawals the
			// direction comes from Sign.
			if (Sign != 0 && amount < 0)
				return "Částka nesmí být záporná – směr pohybu určuje jeho typ.";
			if (amount == 0)
				return "Částka nesmí být nulová.";
			return GetDecimalPlaces(amount) > MAX_DECIMAL_PLACES
				? $"Částka smí mít nejvýše {MAX_DECIMAL_PLACES} desetinná místa."
				: null;
		}

		/// <summary>
		/// Trailing zeros do not count: 1.50 gives 1 place. Example: 12.345 → 123.45 → 1234.5 →
		/// 12345, which is 3 places.
		/// </summary>
		static int GetDecimalPlaces(decimal value)
		{
			int places = 0;
			value = Math.Abs(value);
			while (value != Math.Truncate(value))
			{
				value *= 10m;
				places++;
			}
			return places;
		}

		public static CashMovementTypeInfo Get(CashMovementType type)
		{
			return All.FirstOrDefault(info => info.Type == type)
				?? throw new ArgumentOutOfRangeException(nameof(type), type, "Neznámý typ pokladního pohybu.");
		}

		/// <summary>
		/// Correction is not offered in the menu but can still be resolved through Get.
		/// </summary>
		public static IReadOnlyList<CashMovementTypeInfo> All { get; } = new[]
		{
			new CashMovementTypeInfo(
				CashMovementType.Deposit, "Vklad", "Vklad do pokladny", "Vložená částka", +1, true),
			new CashMovementTypeInfo(
				CashMovementType.Withdrawal, "Výběr", "Výběr z pokladny", "Vybraná částka", -1, true),
			new CashMovementTypeInfo(
				CashMovementType.Correction, "Korekce", "Korekce hotovosti", "Rozdíl (manko záporně)", 0, false)
		};
	}
}
