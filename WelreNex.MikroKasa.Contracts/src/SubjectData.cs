/*
 * Identity data of the subject on a receipt; JournalSearchField can search its tax, Eic, business
 * and cash-register identifiers.
 */
namespace WelreNex.MikroKasa.Contracts
{
    public sealed class SubjectData
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string TaxIdNumber { get; set; }

        public string Eic { get; set; }

        public string BusinessId { get; set; }

        public string CashRegisterId { get; set; }

        public bool IsVatPayer { get; set; }
    }
}
