using System;
using WelreNex.MikroKasa.Model;
using WelreNex.MikroKasa.Services;

namespace WelreNex.MikroKasa.ViewModels
{
    /// <summary>Formulář pokladního pohybu: částka a poznámka.</summary>
    public sealed class CashMovementDialogViewModel : ViewModelBase
    {
        /// <summary>Nejdelší poznámka u pokladního pohybu.</summary>
        public const int NOTE_MAX_LENGTH = 500;

        private readonly CashMovementTypeInfo m_info;
        private string m_amountText;
        private string m_note;

        /// <summary>Připraví formulář pokladního pohybu. Vyžaduje validní <paramref name="prompt"/> (ne null).</summary>
        public CashMovementDialogViewModel(CashMovementPrompt prompt)
        {
            if (prompt == null) throw new ArgumentNullException(nameof(prompt));
            // The movement type sets both the amount label and the extra amount rules used in
            // AmountError.
            m_info = CashMovementTypeInfo.Get(prompt.Type);
            Title = prompt.Title;
            Hint = prompt.Hint;
            // A prefilled amount is written with two decimals in Czech format, so it parses back
            // through TryParseAmount.
            m_amountText = prompt.Amount.HasValue ? prompt.Amount.Value.ToString("N2", AppCulture.Czech) : string.Empty;
            m_note = prompt.Note ?? string.Empty;
        }

        /// <summary>Titulek okna i potvrzovacího dotazu.</summary>
        public string Title { get; }

        /// <summary>Nápověda k pohybu.</summary>
        public string Hint { get; }

        /// <summary>Je vyplněná nápověda.</summary>
        public bool HasHint
        {
            get { return !string.IsNullOrEmpty(Hint); }
        }

        /// <summary>Pevně daný popisek pole částky podle typu pohybu.</summary>
        public string AmountLabel
        {
            get { return m_info.AmountLabel; }
        }

        /// <summary>Částka pohybu, text tak, jak ho uživatel napsal.</summary>
        public string AmountText
        {
            get { return m_amountText; }
            set
            {
                // A null value is stored as is; TryParseAmount and the whitespace checks handle
                // null.
                if (SetField(ref m_amountText, value))
                {
                    OnPropertyChanged(nameof(AmountError));
                    OnPropertyChanged(nameof(ShowAmountError));
                    OnPropertyChanged(nameof(IsValid));
                }
            }
        }

        /// <summary>Volitelná poznámka pohybu.</summary>
        public string Note
        {
            get { return m_note; }
            set { SetField(ref m_note, value); }
        }

        /// <summary>Text u pole částky, je-li neplatná, jinak null.</summary>
        public string AmountError
        {
            get
            {
                if (!TryParseAmount(AmountText, out decimal amount))
                {
                    return string.IsNullOrWhiteSpace(AmountText) ? "Zadejte částku." : "Částka není číslo.";
                }
                // Parsing here only checks the number; range and sign rules depend on the movement
                // type.
                return m_info.ValidateAmount(amount);
            }
        }

        /// <summary>Chyba se neukazuje na prázdném poli.</summary>
        public bool ShowAmountError
        {
            get { return AmountError != null && !string.IsNullOrWhiteSpace(AmountText); }
        }

        /// <summary>Tlačítko OK je aktivní jen pro platný pohyb.</summary>
        public bool IsValid
        {
            get { return AmountError == null; }
        }

        /// <summary>Údaje zadané do dialogu; null, pokud formulář není platný.</summary>
        public CashMovementInput GetInput()
        {
            // The amount is parsed again because IsValid gives only a flag, not the value.
            if (!IsValid || !TryParseAmount(AmountText, out decimal amount))
            {
                return null;
            }
            string note = string.IsNullOrWhiteSpace(Note) ? null : Note.Trim();
            return new CashMovementInput(amount, note);
        }

        /// <summary>Přijme částku zadanou s „Kč" i bez.</summary>
        public static bool TryParseAmount(string text, out decimal amount)
        {
            text = (text ?? string.Empty).Trim();
            // The currency suffix is matched ignoring case, so "150 Kč" and "150 kč" are read the
            // same as "150".
            if (text.EndsWith("Kč", StringComparison.OrdinalIgnoreCase))
            {
                text = text.Substring(0, text.Length - 2);
            }
            return AppCulture.TryParseFileDecimal(text, out amount);
        }
    }
}
