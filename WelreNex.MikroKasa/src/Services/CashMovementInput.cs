using System;
using WelreNex.MikroKasa.Contracts;

namespace WelreNex.MikroKasa.Services
{
    /// <summary>
    /// Výzva k zadání pokladního pohybu (vklad nebo výběr).
    /// </summary>
    public sealed class CashMovementPrompt
    {
        /// <summary>
        /// Only the title is required. A null amount or note means nothing is suggested in the
        /// form.
        /// </summary>
        public CashMovementPrompt(CashMovementType type, string title, string hint, decimal? amount = null, string note = null)
        {
            Type = type;
            Title = title ?? throw new ArgumentNullException(nameof(title));
            Hint = hint;
            Amount = amount;
            Note = note;
        }

        /// <summary>Pokladní pohyb vkladu nebo výběru.</summary>
        public CashMovementType Type { get; }

        public string Title { get; }

        /// <summary>Vysvětlení formuláře vstupu.</summary>
        public string Hint { get; }

        /// <summary>Navržená částka.</summary>
        public decimal? Amount { get; }

        /// <summary>Navržená poznámka k pokladnímu pohybu.</summary>
        public string Note { get; }
    }

    /// <summary>
    /// Vstup dialogu pokladního pohybu (vklad nebo výběr).
    /// </summary>
    public sealed class CashMovementInput
    {
        /// <summary>
        /// Amount and note are stored as given, and nothing here checks the amount's sign or range.
        /// </summary>
        public CashMovementInput(decimal amount, string note)
        {
            Amount = amount;
            Note = note;
        }

        /// <summary>Částka pokladního pohybu.</summary>
        public decimal Amount { get; }

        /// <summary>Poznámka k pokladnímu pohybu.</summary>
        public string Note { get; }
    }
}
