using WelreNex.MikroKasa.Contracts;
using WelreNex.MikroKasa.Extensions;

namespace WelreNex.MikroKasa.ViewModels
{
    /// <summary>
    /// Jedna řádka rekapitulace DPH za období.
    /// </summary>
    public sealed class JournalSummaryVatRow
    {
        /// <summary>
        /// Obal pro rekapitulační řádku <paramref name="total"/> z účtenkového deníku.
        /// </summary>
        public JournalSummaryVatRow(VatTotalData total)
        {
            // Null is rejected here so the pass-through properties below can read Total without
            // checks.
            Total = total ?? throw new System.ArgumentNullException(nameof(total));
        }

        /// <summary>
        /// Rekapitulační řádka z deníku, kterou obalujeme.
        /// </summary>
        public VatTotalData Total { get; }

        /// <summary>
        /// Název sazby a její procento.
        /// </summary>
        public string RateText => $"{JournalVatTotalViewModel.GetRateName(Total.VatRate)} {Total.Percent.ToPercentString()} %";

        /// <summary>
        /// Tržby celkem.
        /// </summary>
        public decimal Amount => Total.Amount;

        /// <summary>
        /// Základy daně.
        /// </summary>
        public decimal BaseAmount => Total.BaseAmount;

        /// <summary>
        /// DPH.
        /// </summary>
        public decimal VatAmount => Total.VatAmount;

        /// <summary>
        /// Z toho v režimu zvláštního způsobu vypořádání.
        /// </summary>
        public decimal SpecialSchemeAmount => Total.SpecialSchemeAmount;
    }
}
