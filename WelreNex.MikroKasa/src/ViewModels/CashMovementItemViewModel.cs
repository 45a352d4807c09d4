using System;
using WelreNex.MikroKasa.Contracts;
using WelreNex.MikroKasa.Model;

namespace WelreNex.MikroKasa.ViewModels
{
    /// <summary>Pokladní pohyb v seznamu okna pokladny.</summary>
    public sealed class CashMovementItemViewModel
    {
        public CashMovementItemViewModel(CashMovementData movement)
        {
            if (movement == null)
            {
                throw new ArgumentNullException("movement");
            }
            CashMovementTypeInfo info = CashMovementTypeInfo.Get(movement.Type);
            Id = movement.Id;
            CreatedAt = movement.CreatedAt;
            Type = movement.Type;
            TypeText = info.DisplayName;
            // The sign follows the movement type relative to the register, and IsNegative depends
            // on it.
            Amount = info.GetSignedAmount(movement.Amount);
            Note = movement.Note ?? string.Empty;
        }

        public Guid Id { get; }
        public DateTime CreatedAt { get; }

        /// <summary>Datum i čas se vypisují stejně jako v seznamu tržeb.</summary>
        public string CreatedAtText { get { return JournalFormat.FormatDateTime(CreatedAt); } }

        public CashMovementType Type { get; }

        /// <summary>Název druhu pohybu v češtině, ne technický název hodnoty logiky.</summary>
        public string TypeText { get; }

        /// <summary>Se znaménkem vzhledem k pokladně.</summary>
        public decimal Amount { get; }
        public bool IsNegative { get { return Amount < 0; } }

        public string Note { get; }

        /// <summary>Poznámka bez zalomení řádků, aby v tabulce nebyl řádek příliš vysoký.</summary>
        public string NoteText { get { return Note.Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' '); } }
        /// <summary>
        /// Note is never null here. A note of only spaces still counts as present.
        /// </summary>
        public bool HasNote { get { return Note.Length > 0; } }
    }
}
