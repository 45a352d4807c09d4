/*
 * Holds the optional EET fields read from a request, each nullable so that a value left out stays
 * distinct from one that is given. HasValues tests only for null, so an empty string still counts
 * as a given value.
 */
using System;
using WelreNex.MikroKasa.Contracts;

namespace WelreNex.MikroKasa.CommandLine {
    /// <summary>
    /// Údaje pro EET zadané v požadavku; všechny jsou nepovinné.
    /// </summary>
    public sealed class EetRequest {
        public bool? IsEnabled { get; set; }

        public string TaxIdNumber { get; set; }

        public string Eic { get; set; }

        public string Number { get; set; }

        public string UnitId { get; set; }

        public string CashRegisterId { get; set; }

        public decimal? Amount { get; set; }

        public DateTime? IssuedAt { get; set; }

        public string CertificateThumbprint { get; set; }

        public EetEnvironment? Environment { get; set; }

        public bool? IsVerification { get; set; }

        public string DelegatingEic { get; set; }

        public bool? IsMultipleTaxpayers { get; set; }

        public decimal? AmountForLaterDrawing { get; set; }

        public decimal? LaterDrawingAmount { get; set; }

        /// <summary>True, pokud je uveden alespoň jeden údaj kromě <see cref="IsEnabled"/>.</summary>
        public bool HasValues => TaxIdNumber != null || Eic != null || Number != null || UnitId != null
            || CashRegisterId != null || Amount != null || IssuedAt != null || CertificateThumbprint != null
            || Environment != null || IsVerification != null || DelegatingEic != null
            || IsMultipleTaxpayers != null || AmountForLaterDrawing != null || LaterDrawingAmount != null;

        /// <summary>
        /// Falls back to the tax ID when no EIC is given. With only TaxIdNumber = "X", both this
        /// and EffectiveTaxIdNumber return "X"; with neither set, both are null.
        /// </summary>
        public string EffectiveEic => Eic ?? TaxIdNumber;
        /// <summary>
        /// Mirror of EffectiveEic: the EIC stands in when no tax ID is given.
        /// </summary>
        public string EffectiveTaxIdNumber => TaxIdNumber ?? Eic;
    }
}
