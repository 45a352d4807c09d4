/*
 * Mutable holder for optional EET settings in which every property is nullable, so null means not
 * given; it reports whether anything was supplied and lets the two identifier fields stand in for
 * each other.
 */
#nullable enable

using WelreNex.MikroKasa.Contracts;

namespace WelreNex.MikroKasa.CommandLine
{
    public sealed class EetRequest
    {
        public bool? IsEnabled { get; set; }

        public string? TaxIdNumber { get; set; }

        public string? Eic { get; set; }

        public string? Number { get; set; }

        public string? UnitId { get; set; }

        public string? CashRegisterId { get; set; }

        public decimal? Amount { get; set; }

        public System.DateTime? IssuedAt { get; set; }

        public string? CertificateThumbprint { get; set; }

        public EetEnvironment? Environment { get; set; }

        public bool? IsVerification { get; set; }

        public string? DelegatingEic { get; set; }

        public bool? IsMultipleTaxpayers { get; set; }

        public decimal? AmountForLaterDrawing { get; set; }

        public decimal? LaterDrawingAmount { get; set; }

        /// <summary>
        /// IsEnabled is not among the checks, so a request with only IsEnabled set reports false.
        /// </summary>
        public bool HasValues =>
            TaxIdNumber != null ||
            Eic != null ||
            Number != null ||
            UnitId != null ||
            CashRegisterId != null ||
            Amount != null ||
            IssuedAt != null ||
            CertificateThumbprint != null ||
            Environment != null ||
            IsVerification != null ||
            DelegatingEic != null ||
            IsMultipleTaxpayers != null ||
            AmountForLaterDrawing != null ||
            LaterDrawingAmount != null;

        /// <summary>
        /// Each falls back to the other: with Eic null and TaxIdNumber "X", both EffectiveEic and
        /// EffectiveTaxIdNumber give "X"; both are null only when neither is set.
        /// </summary>
        public string? EffectiveEic => Eic ?? TaxIdNumber;

        public string? EffectiveTaxIdNumber => TaxIdNumber ?? Eic;
    }
}
