/*
 * Holds the state of the dialog for one cash movement: the amount text and an optional note,
 * prefilled from a prompt. Checking the amount has two steps: parsing, then the rules of the
 * movement type from CashMovementTypeInfo. GetInput returns the result only when both pass.
 * TryParseAmount is also used by the cash-closing form, so both windows read amounts the same way.
 */
using System;
using WelreNex.MikroKasa.Contracts;
using WelreNex.MikroKasa.Model;
using WelreNex.MikroKasa.Services;

namespace WelreNex.MikroKasa.ViewModels
{
    /// <summary>
    /// Stav dialogu pokladního pohybu: částka a volitelná poznámka.
    /// </summary>
    public sealed class CashMovementDialogViewModel : ViewModelBase
    {
        /// <summary>Maximální délka poznámky – odpovídá úložišti.</summary>
        public const int NOTE_MAX_LENGTH = 500;

        private readonly CashMovementTypeInfo m_info;
        private string m_amountText;
        private string m_note;

        public CashMovementDialogViewModel(CashMovementPrompt prompt)
        {
            if (prompt == null)
            {
                throw new ArgumentNullException("prompt");
            }
            // The type info supplies the amount label and the type-specific amount rules.
            m_info = CashMovementTypeInfo.Get(prompt.Type);
            Title = prompt.Title;
            Hint = prompt.Hint;
            // A preset amount is shown with two decimal places in the Czech culture.
            m_amountText = prompt.Amount.HasValue
                ? prompt.Amount.Value.ToString("N2", AppCulture.Czech) : string.Empty;
            m_note = prompt.Note ?? string.Empty;
        }

        /// <summary>Nadpis dialogu.</summary>
        public string Title { get; }

        /// <summary>Krátký popis pod nadpisem; nemusí být.</summary>
        public string Hint { get; }
        public bool HasHint { get { return !string.IsNullOrEmpty(Hint); } }

        /// <summary>Popisek částky – vklad, výběr, korekce – podle druhu pohybu.</summary>
        public string AmountLabel { get { return m_info.AmountLabel; } }

        /// <summary>Částka jak ji uživatel napsal.</summary>
        public string AmountText
        {
            get { return m_amountText; }
            set
            {
                // The error and validity depend only on this text, so they are re-announced after
                // each change.
                if (SetField(ref m_amountText, value, "AmountText"))
                {
                    OnPropertyChanged("AmountError");
                    OnPropertyChanged("ShowAmountError");
                    OnPropertyChanged("IsValid");
                }
            }
        }

        public string Note
        {
            get { return m_note; }
            set { SetField(ref m_note, value, "Note"); }
        }

        public string AmountError
        {
            get
            {
                decimal amount;
                // A parsable amount goes to the movement type's own checks. Otherwise the message
                // tells apart an empty field from text that is not a number.
                return TryParseAmount(AmountText, out amount)
                    ? m_info.ValidateAmount(amount)
                    : (string.IsNullOrWhiteSpace(AmountText) ? "Zadejte částku." : "Částka není číslo.");
            }
        }

        /// <summary>
        /// Hides the "enter an amount" error while the field is still blank.
        /// </summary>
        public bool ShowAmountError { get { return AmountError != null && !string.IsNullOrWhiteSpace(AmountText); } }

        public bool IsValid { get { return AmountError == null; } }

        /// <summary>Zadaná částka a poznámka, nebo null, když zadání není platné.</summary>
        public CashMovementInput GetInput()
        {
            decimal amount;
            // Parses again to get the value. A null or blank note becomes null, otherwise it is
            // trimmed.
            if (!IsValid || !TryParseAmount(AmountText, out amount))
            {
                return null;
            }
            string note = string.IsNullOrWhiteSpace(Note) ? null : Note.Trim();
            return new CashMovementInput(amount, note);
        }

        /// <summary>
        /// Převede částku; na konci může být „Kč“.
        /// </summary>
        public static bool TryParseAmount(string text, out decimal amount)
        {
            // Trims, then removes a trailing "Kč" in any letter case. Example: "250 Kč" becomes
            // "250 " before the decimal parse.
            text = (text ?? string.Empty).Trim();
            if (text.EndsWith("Kč", StringComparison.OrdinalIgnoreCase))
            {
                text = text.Substring(0, text.Length - 2);
            }
            return AppCulture.TryParseFileDecimal(text, out amount);
        }
    }
}
