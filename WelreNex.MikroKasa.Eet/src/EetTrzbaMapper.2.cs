/*
 * Maps stored receipt data to the library's Trzba and offers a check that returns errors as a
 * list. Validate reuses ToTrzba, so mapping errors and validator errors come back together.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using WelreNex.EET.Models;
using WelreNex.EET.Validation;
using WelreNex.MikroKasa.Contracts;

namespace WelreNex.MikroKasa.Eet
{
    /// <summary>
    /// Převod uložených dat účtenky na <see cref="Trzba"/> knihovny WelreNex.EET.
    /// </summary>
    public static class EetTrzbaMapper
    {
        public static Trzba ToTrzba(EetDeliveryData data)
        {
            if (data == null)
                throw new ArgumentNullException(nameof(data));

            // NumberStyles.None accepts digits only: "-1", " 5" and values above int.MaxValue all
            // fail.
            if (!int.TryParse(data.UnitId, NumberStyles.None, CultureInfo.InvariantCulture, out var unitId))
                throw new EetValidationException("Číslo provozovny (id_jednotky) „" + data.UnitId + "“ musí být číslo 1 až 999999999.");

            // Null strings become empty strings so the validator reports them; a blank delegating
            // EIC becomes null; the time is shifted to Prague and cut to whole seconds.
            return new Trzba(
                data.Eic ?? "",
                unitId,
                data.CashRegisterId ?? "",
                data.SerialNumber ?? "",
                EetTime.ToPrague(data.RevenueTime),
                data.TotalAmount,
                string.IsNullOrWhiteSpace(data.DelegatingEic) ? null : data.DelegatingEic,
                data.IsMultipleTaxpayers,
                data.AmountForLaterDrawing,
                data.LaterDrawingAmount);
        }

        /// <summary>
        /// Kontrola dat účtenky před odesláním – vrací seznam chyb v datech (prázdný, jsou-li data v pořádku).
        /// </summary>
        public static IReadOnlyList<string> Validate(EetDeliveryData data)
        {
            // Errors from mapping are returned instead of thrown; null data still throws
            // ArgumentNullException.
            try
            {
                return TrzbaValidator.Validate(ToTrzba(data));
            }
            catch (EetValidationException exception)
            {
                return exception.Errors;
            }
        }
    }
}
