// Stand-in for the EET client library (validation): only the members mikroKASA calls.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using WelreNex.EET.Models;

namespace WelreNex.EET.Validation
{
    /// <summary>
    /// Údaje tržby nevyhovují pravidlům EET.
    /// </summary>
    public sealed class EetValidationException : Exception
    {
        public EetValidationException(string message)
            : this(new[] { message })
        {
        }

        public EetValidationException(IReadOnlyList<string> errors)
            : base(string.Join(" ", errors))
        {
            Errors = errors;
        }

        public IReadOnlyList<string> Errors { get; }
    }

    /// <summary>
    /// Kontrola údajů tržby podle schématu EET (verze 3) před podpisem a odesláním.
    /// </summary>
    public static class TrzbaValidator
    {
        public const decimal MAX_AMOUNT = 99999999.99m;

        private static readonly Regex s_dic = new Regex(@"^CZ[0-9]{8,10}$");
        private static readonly Regex s_text20 = new Regex(@"^[0-9a-zA-Z\.,:;/#\-_ ]{1,20}$");

        /// <summary>Seznam chyb; prázdný, jsou-li údaje v pořádku.</summary>
        public static IReadOnlyList<string> Validate(Trzba trzba)
        {
            if (trzba == null)
                throw new ArgumentNullException(nameof(trzba));

            List<string> errors = new List<string>();
            if (!s_dic.IsMatch(trzba.DicPopl ?? ""))
                errors.Add($"DIČ poplatníka (dic_popl) „{trzba.DicPopl}“ musí mít tvar CZ a 8 až 10 číslic.");
            if (trzba.DicPoverujiciho != null && !s_dic.IsMatch(trzba.DicPoverujiciho))
                errors.Add($"DIČ pověřujícího poplatníka (dic_poverujiciho) „{trzba.DicPoverujiciho}“ musí mít tvar CZ a 8 až 10 číslic.");
            if (trzba.IdProvoz < 1 || trzba.IdProvoz > 999999)
                errors.Add($"Označení provozovny (id_provoz) {trzba.IdProvoz} musí být číslo 1 až 999999.");
            if (!s_text20.IsMatch(trzba.IdPokl ?? ""))
                errors.Add($"Označení pokladny (id_pokl) „{trzba.IdPokl}“ musí mít 1 až 20 znaků z písmen bez diakritiky, číslic, mezery a .,:;/#-_.");
            if (!s_text20.IsMatch(trzba.PoradCis ?? ""))
                errors.Add($"Pořadové číslo účtenky (porad_cis) „{trzba.PoradCis}“ musí mít 1 až 20 znaků z písmen bez diakritiky, číslic, mezery a .,:;/#-_.");
            if (trzba.DatTrzby == default(DateTimeOffset))
                errors.Add("Datum a čas tržby (dat_trzby) chybí.");
            CheckAmount(errors, "Celková částka tržby (celk_trzba)", trzba.CelkTrzba);
            if (trzba.UrcenoCerpZuct.HasValue)
                CheckAmount(errors, "Částka určená k následnému čerpání (urceno_cerp_zuct)", trzba.UrcenoCerpZuct.Value);
            if (trzba.CerpZuct.HasValue)
                CheckAmount(errors, "Částka následného čerpání (cerp_zuct)", trzba.CerpZuct.Value);
            return errors;
        }

        public static void ValidateOrThrow(Trzba trzba)
        {
            IReadOnlyList<string> errors = Validate(trzba);
            if (errors.Count > 0)
                throw new EetValidationException(errors);
        }

        private static void CheckAmount(List<string> errors, string name, decimal amount)
        {
            // The message carries amounts with exactly two decimals, so finer amounts can't be sent.
            if (amount < -MAX_AMOUNT || amount > MAX_AMOUNT)
                errors.Add($"{name} {amount} musí být v rozsahu -99999999,99 až 99999999,99.");
            else if (decimal.Round(amount, 2) != amount)
                errors.Add($"{name} {amount} může mít nejvýše dvě desetinná místa.");
        }
    }
}
