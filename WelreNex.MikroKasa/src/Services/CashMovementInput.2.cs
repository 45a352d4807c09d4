/*
 * Immutable holders for a cash movement: CashMovementInput carries an entered amount and note.
 * CashMovementPrompt carries the movement type, title and hint for a prompt, plus an optional
 * prefilled amount and note.
 */
using WelreNex.MikroKasa.Contracts;
using System;
using System.Windows;

namespace WelreNex.MikroKasa.Services
{
	public sealed class CashMovementInput
	{
		public CashMovementInput(decimal amount, string note)
		{
			this.Amount = amount;
			this.Note = note;
		}

		public decimal Amount { get; }

		public string Note { get; }
	}

	public sealed class CashMovementPrompt
	{
		public CashMovementPrompt(CashMovementType type, string title, string hint, decimal? amount = default(decimal?), string note = null)
		{
			this.Type = type;
			// Only the title is required, and a null title throws at construction. Hint, amount
			// and note may stay null.
			this.Title = title ?? throw new ArgumentNullException("title");
			this.Hint = hint;
			this.Amount = amount;
			this.Note = note;
		}

		public CashMovementType Type { get; }

		public string Title { get; }

		public string Hint { get; }

		public decimal? Amount { get; }

		public string Note { get; }
	}
}
