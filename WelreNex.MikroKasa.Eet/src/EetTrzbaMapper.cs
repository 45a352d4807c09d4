using System;
using System.Collections.Generic;
using System.Globalization;
using WelreNex.EET.Models;
using WelreNex.EET.Validation;
using WelreNex.MikroKasa.Contracts;

namespace WelreNex.MikroKasa.Eet
{
    /// <summary>
    /// Převod dat účtenky pro EET (<see cref="EetDeliveryData"/>) na vstup knihovny EET (Trzba).
    /// </summary>
    public static class EetTrzbaMapper
    {
        /// <summary>
        /// Vytvoří model účtenky pro odeslání. Když číslo provozovny (id_jednotky) není celé číslo
        /// bez znaménka, vyhodí <see cref="EetValidationException"/>.
        /// </summary>
        public static Trzba ToTrzba(EetDeliveryData data)
        {
            if (data == null) throw new ArgumentNullException("data");
            int unitId;
            // NumberStyles.None rejects signs, spaces and separators, so "+12", " 12" and "1 000"
            // all fail. So does anything above int.MaxValue.
            if (!int.TryParse(data.UnitId, NumberStyles.None, CultureInfo.InvariantCulture, out unitId))
            {
                throw new EetValidationException("Číslo provozovny (id_jednotky) „" + data.UnitId + "“ musí být číslo 1 až 999999999.");
            }
            return new Trzba(
                data.Eic ?? "",
                unitId,
                data.CashRegisterId ?? "",
                data.SerialNumber ?? "",
                EetTime.ToPrague(data.RevenueTime), // pražský čas s přesným pásmem (CET/CEST)
                data.TotalAmount,
                string.IsNullOrWhiteSpace(data.DelegatingEic) ? null : data.DelegatingEic,
                data.IsMultipleTaxpayers,
                data.AmountForLaterDrawing,
                data.LaterDrawingAmount);
        }

        /// <summary>
        /// Ověření údajů bez odesílání (<see cref="TrzbaValidator"/>); vrátí nalezené chyby
        /// včetně chyby převodu.
        /// </summary>
        public static IReadOnlyList<string> Validate(EetDeliveryData data)
        {
            try
            {
                return TrzbaValidator.Validate(ToTrzba(data));
            }
            catch (EetValidationException invalid)
            {
                // A conversion error comes back in the same list shape as the validator's errors.
                return invalid.Errors;
            }
        }
    }
}
