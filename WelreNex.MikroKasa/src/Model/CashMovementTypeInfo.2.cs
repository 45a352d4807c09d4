/*
 * Keeps a fixed table of the three cash movement types, looked up by enum value, and checks
 * amounts against it. Amounts are entered as positive numbers, and the type's sign turns them into
 * a change of the cash balance. A correction has sign 0, keeps the entered sign and is flagged as
 * not offered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelreNex.MikroKasa.Contracts;

namespace WelreNex.MikroKasa.Model
{
	// Popis typu pokladního pohybu. Sdružuje český název, nadpis dialogu, popis částky
	// a směr pohybu na pokladní hotovosti, aby se stejné texty neopakovaly v okně
	// samotném i v jeho dialogu pohybu.
	public sealed class CashMovementTypeInfo
	{
		public const int MAX_DECIMAL_PLACES = 2;

		private CashMovementTypeInfo(CashMovementType type, string displayName, string dialogTitle, string amountLabel, int sign, bool isOffered)
		{
			Type = type;
			DisplayName = displayName;
			DialogTitle = dialogTitle;
			AmountLabel = amountLabel;
			Sign = sign;
			IsOffered = isOffered;
		}

		public CashMovementType Type { get; }

		public string DisplayName { get; }

		public string DialogTitle { get; }

		public string AmountLabel { get; }

		// Směr pohybu na pokladní hotovosti: +1 vklad, -1 výběr a u korekce 0.
		public int Sign { get; }

		public bool IsOffered { get; }

		/// <summary>
		/// Sign 0 counts as positive, so a correction keeps its entered sign. For example, a
		/// withdrawal of 50 gives -50, and a correction of -20 stays -20.
		/// </summary>
		public decimal GetSignedAmount(decimal amount) => Sign >= 0 ? amount : -amount;

		public string ValidateAmount(decimal amount)
		{
			// Only deposits and withdrawals reject negatives, since a correction may record a
			// shortfall. Zero is rejected for every type.
			if (Sign != 0 && amount < 0M) {
				return "Částka nesmí být záporná – směr pohybu určuje jeho typ.";
			}
			if (amount == 0M) {
				return "Částka nesmí být nulová.";
			}

			// Returns null when the amount is valid, otherwise a message for the user.
			return GetDecimalPlaces(amount) <= MAX_DECIMAL_PLACES
				? null
				: string.Format("Částka smí mít nejvýše {0} desetinná místa.", MAX_DECIMAL_PLACES);
		}

		private static int GetDecimalPlaces(decimal value)
		{
			int places = 0;
			value = Math.Abs(value);
			// Multiplies by ten until no fraction remains. For example, 12.345 goes to 123.45,
			// then 1234.5, then 12345, giving 3 places, while 1.50 stops after one step, giving 1.
			while (value != Math.Truncate(value)) {
				value *= 10M;
				places++;
			}

			return places;
		}

		public static CashMovementTypeInfo Get(CashMovementType type)
		{
			// An unknown enum value throws instead of returning null.
			return All.FirstOrDefault(info => info.Type == type)
				?? throw new ArgumentOutOfRangeException(nameof(type), type, "Neznámý typ pokladního pohybu.");
		}

		public static IReadOnlyList<CashMovementTypeInfo> All { get; } = new[] {
			new CashMovementTypeInfo(CashMovementType.Deposit, "Vklad", "Vklad do pokladny", "Vložená částka", 1, isOffered: true),
			new CashMovementTypeInfo(CashMovementType.Withdrawal, "Výběr", "Výběr z pokladny", "Vybraná částka", -1, isOffered: true),
			new CashMovementTypeInfo(CashMovementType.Correction,
				"Korekce", "Korekce hotovosti",
				"Rozdíl (manko záporně)", 0, isOffered: false),
		};
	}
}
