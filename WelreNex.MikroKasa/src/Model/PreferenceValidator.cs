using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace WelreNex.MikroKasa.Model
{
    /// <summary>
    /// Kontroly hodnot předvoleb (údajů subjektu); každá kontrola vrací text chyby nebo null.
    /// </summary>
    public static class PreferenceValidator
    {
        /// <summary>
        /// Ověří formát českého DIČ (prázdná hodnota je povolená).
        /// </summary>
        /// <param name="taxIdNumber">Kontrolovaná hodnota.</param>
        /// <returns>Text chyby nebo null při platné hodnotě.</returns>
        public static string TaxIdNumber(string taxIdNumber)
        {
            // An empty or null DIČ is accepted. Only a non-empty value must be CZ followed by 8 to
            // 10 digits.
            if (string.IsNullOrEmpty(taxIdNumber)) return null;

            return s_vatRegex.IsMatch(taxIdNumber) ? null : VatErrorMessage;
        }

        /// <summary>
        /// Ověří formát pořadového čísla účtenky (povinná hodnota).
        /// </summary>
        /// <param name="revenueNumber">Kontrolovaná hodnota.</param>
        /// <returns>Text chyby nebo null při platné hodnotě.</returns>
        public static string RevenueNumber(string revenueNumber)
        {
            // Unlike the other identifiers, an empty receipt number is an error. It gets the same
            // message as a bad format.
            if (string.IsNullOrEmpty(revenueNumber)) return RevenueNumberError;

            return s_revenueNumberRegex.IsMatch(revenueNumber) ? null : RevenueNumberError;
        }

        /// <summary>
        /// Ověří identifikátor provozovny (text, max. 60 znaků).
        /// </summary>
        /// <param name="businessId">Kontrolovaná hodnota.</param>
        /// <returns>Text chyby nebo null při platné hodnotě.</returns>
        public static string BusinessId(string businessId)
        {
            if (string.IsNullOrEmpty(businessId))
                return null;

            // Without EET only the length is checked, so any characters up to 60 pass. "060" or a
            // text name passes here but fails the EET overload.
            if (60 < businessId.Length) return BusinessIdError;

            return null;
        }

        /// <summary>
        /// Ověří identifikátor pokladny (text, max. 60 znaků).
        /// </summary>
        /// <param name="cashRegisterId">Kontrolovaná hodnota.</param>
        /// <returns>Text chyby nebo null při platné hodnotě.</returns>
        public static string CashRegisterId(string cashRegisterId)
        {
            if (string.IsNullOrEmpty(cashRegisterId))
                return null;

            if (60 < cashRegisterId.Length) return CashRegisterIdError;

            return null;
        }

        /// <summary>
        /// Ověří číslo provozovny při zapnutém odesílání do EET: kladné celé číslo
        /// 1–999999999 bez úvodních nul.
        /// </summary>
        /// <param name="businessId">Kontrolovaná hodnota.</param>
        /// <param name="isEetEnabled">Zda je zapnuté odesílání tržeb do EET.</param>
        /// <returns>Text chyby nebo null při platné hodnotě.</returns>
        public static string BusinessId(string businessId, bool isEetEnabled)
        {
            // With EET off this falls back to the plain length check. The numeric rules apply only
            // while sending to EET is enabled.
            if (!isEetEnabled) return BusinessId(businessId);

            if (string.IsNullOrEmpty(businessId)) return EetBusinessIdRequiredError;

            // The pattern allows 1 to 9 digits with a non-zero first digit, i.e. 1 to 999999999.
            // Leading zeros, signs and spaces fail.
            return s_eetBusinessIdRegex.IsMatch(businessId) ? null : EetBusinessIdError;
        }

        /// <summary>
        /// Varování (ne chyba) při zapnutém odesílání do EET: platné číslo provozovny by mělo
        /// mít aspoň 2 číslice a končit číslicí 1 až 4.
        /// </summary>
        /// <param name="businessId">Kontrolovaná hodnota.</param>
        /// <param name="isEetEnabled">Zda je zapnuté odesílání tržeb do EET.</param>
        /// <returns>Text varování nebo null.</returns>
        public static string EetBusinessIdWarning(string businessId, bool isEetEnabled)
        {
            // The warning is given only for values that already pass the EET format, so a value
            // never gets both the error and the warning.
            if (!isEetEnabled || string.IsNullOrEmpty(businessId) || !s_eetBusinessIdRegex.IsMatch(businessId))
                return null;

            char lastDigit = businessId[businessId.Length - 1];
            // Examples: "7" warns for having one digit, "25" warns for ending in 5, and "11" and
            // "104" pass.
            return businessId.Length < 2 || lastDigit < '1' || lastDigit > '4' ? EetBusinessIdWarningMessage : null;
        }

        /// <summary>
        /// Ověří označení pokladny při zapnutém odesílání do EET: prázdné je chyba, jinak se
        /// kontroluje délka a povolené znaky.
        /// </summary>
        /// <param name="cashRegisterId">Kontrolovaná hodnota.</param>
        /// <param name="isEetEnabled">Zda je zapnuté odesílání tržeb do EET.</param>
        /// <returns>Text chyby nebo null při platné hodnotě.</returns>
        public static string CashRegisterId(string cashRegisterId, bool isEetEnabled)
        {
            if (!isEetEnabled) return CashRegisterId(cashRegisterId);

            // Required under EET. The pattern allows at most 20 characters from the same set as
            // the receipt number, instead of 60 of any kind.
            if (string.IsNullOrEmpty(cashRegisterId)) return EetCashRegisterIdRequiredError;

            return s_eetCashRegisterIdRegex.IsMatch(cashRegisterId) ? null : EetCashRegisterIdError;
        }

        /// <summary>
        /// Ověří formát EIC; při zapnutém odesílání do EET je prázdná hodnota chyba.
        /// </summary>
        /// <param name="eic">Kontrolovaná hodnota.</param>
        /// <param name="isEetEnabled">Zda je zapnuté odesílání tržeb do EET.</param>
        public static string Eic(string eic, bool isEetEnabled)
        {
            // An empty EIC is an error only with EET on. A non-empty value is checked for format
            // in both cases.
            if (string.IsNullOrEmpty(eic))
                return isEetEnabled ? EicRequiredError : null;

            return s_eicRegex.IsMatch(eic) ? null : EicError;
        }

        /// <summary>
        /// Ověří formát EIC pověřujícího poplatníka; prázdná hodnota je platná.
        /// </summary>
        /// <param name="delegatingEic">Kontrolovaná hodnota.</param>
        public static string DelegatingEic(string delegatingEic)
        {
            if (string.IsNullOrEmpty(delegatingEic))
                return null;

            return s_eicRegex.IsMatch(delegatingEic) ? null : DelegatingEicError;
        }

        /// <summary>
        /// Varování (ne chyba): EIC pověřujícího poplatníka je stejné jako EIC poplatníka.
        /// </summary>
        /// <param name="delegatingEic">Kontrolovaná hodnota.</param>
        /// <param name="eic">Hodnota EIC poplatníka (porovnává se bez rozlišení velikosti
        /// znaků).</param>
        /// <returns>Text varování nebo null.</returns>
        public static string DelegatingEicWarning(string delegatingEic, string eic)
        {
            // A null taxpayer EIC never equals a non-empty delegating EIC, so no warning then.
            // Case is ignored, so "cz12345678" matches "CZ12345678".
            if (string.IsNullOrEmpty(delegatingEic)) return null;

            return string.Equals(delegatingEic, eic, StringComparison.OrdinalIgnoreCase)
                ? DelegatingEicWarningMessage
                : null;
        }

        /// <summary>
        /// Ověří počet dní pro EET: celé číslo aspoň 1.
        /// </summary>
        /// <param name="days">Kontrolovaná hodnota.</param>
        public static string EetOverdueDays(int days)
        {
            // Zero and negative counts are rejected. There is no upper limit.
            return days >= 1 ? null : EetOverdueDaysError;
        }

        /// <summary>
        /// Ověří přístupový klíč do prireTrau: prázdný je chybou jen při zapnutém odesílání,
        /// klíč, který nejde rozšifrovat, je chybou vždy.
        /// </summary>
        /// <param name="protectedApiKey">Kontrolovaná hodnota v zašifrované podobě
        /// (viz <see cref="SecretProtector"/>).</param>
        /// <param name="isPrireTraEnabled">Zda je zapnuté odesílání tržeb do prireTrau.</param>
        /// <returns>Text chyby nebo null při platné hodnotě.</returns>
        public static string PrireTraApiKey(string protectedApiKey, bool isPrireTraEnabled)
        {
            if (string.IsNullOrEmpty(protectedApiKey))
                return isPrireTraEnabled ? PrireTraApiKeyRequiredError : null;

            // A non-empty key is always test-decrypted, even with sending off, so a key stored by
            // another Windows user or on another machine is reported either way. The decrypted
            // value is discarded.
            return SecretProtector.TryUnprotect(protectedApiKey, out _)
                ? null : PrireTraApiKeyUnreadableError;
        }

        /// <summary>
        /// Ověří počet dní pro prireTra stejně jako pro EET (viz <see cref="EetOverdueDays"/>).
        /// </summary>
        /// <param name="days">Kontrolovaná hodnota.</param>
        public static string PrireTraOverdueDays(int days)
        {
            // Same rule and same message text as EetOverdueDays.
            return days >= 1 ? null : EetOverdueDaysError;
        }

        public static bool IsEic(string value)
        {
            // Same pattern as the EIC validation. Null and empty return false.
            return !string.IsNullOrEmpty(value) && s_eicRegex.IsMatch(value);
        }

        /// <summary>
        /// Musí být zapnutý aspoň jeden způsob platby, jinak by účtenku nešlo ukončit.
        /// </summary>
        /// <param name="preferences">Kontrolovaná předvolba.</param>
        /// <returns>Text chyby nebo null při platné hodnotě.</returns>
        public static string PaymentMethods(Preferences preferences)
        {
            if (preferences is null) throw new ArgumentNullException(nameof(preferences));

            // An empty result from GetEnabled is the only error case.
            return PaymentMethodInfo.GetEnabled(preferences).Count == 0 ? PaymentMethodsError : null;
        }

        /// <summary>
        /// Ověří SWIFT (BIC) kód při zapnutém QR kódu platby; prázdná hodnota je platná.
        /// </summary>
        /// <param name="swiftCode">Kontrolovaná hodnota.</param>
        /// <param name="isQrCodeEnabled">Zda je zapnutý tisk QR kódu s informací o platbě.</param>
        /// <returns>Text chyby nebo null při platné hodnotě.</returns>
        public static string Swift(string swiftCode, bool isQrCodeEnabled)
        {
            // Nothing is checked with the QR code off or an empty value. Otherwise the code needs
            // 8 or 11 upper-case characters: 6 letters, 2 letters or digits, then an optional
            // 3-character branch code of letters or digits (e.g. "XXX").
            // Lower case fails because no normalization is done here.
            if (!isQrCodeEnabled || string.IsNullOrEmpty(swiftCode)) return null;

            return s_swiftRegex.IsMatch(swiftCode) ? null : SwiftError;
        }

        /// <summary>
        /// Ověří IBAN při zapnutém QR kódu platby: hodnota je povinná a musí mít platný
        /// formát i kontrolní součet (ISO 7064 MOD-97-10).
        /// </summary>
        /// <param name="iban">Kontrolovaná hodnota.</param>
        /// <param name="isQrCodeEnabled">Zda je zapnutý tisk QR kódu s informací o platbě.</param>
        /// <returns>Text chyby nebo null při platné hodnotě.</returns>
        public static string Iban(string iban, bool isQrCodeEnabled)
        {
            if (!isQrCodeEnabled) return null;

            // Whitespace-only counts as missing and gets the "required" message rather than the
            // "invalid" one.
            if (string.IsNullOrWhiteSpace(iban)) return IbanError;

            // Spaces and lower case are accepted because the value is normalized first, so "cz65
            // 0800 …" validates like "CZ650800…".
            return IsValidIban(NormalizeIban(iban)) ? null : IbanInvalidError;
        }

        /// <summary>
        /// Ověří specifický symbol při zapnutém QR kódu platby; prázdná hodnota je platná.
        /// </summary>
        /// <param name="specificSymbol">Kontrolovaná hodnota.</param>
        /// <param name="isQrCodeEnabled">Zda je zapnutý tisk QR kódu s informací o platbě.</param>
        /// <returns>Text chyby nebo null při platné hodnotě.</returns>
        public static string SpecificSymbol(string specificSymbol, bool isQrCodeEnabled)
        {
            if (!isQrCodeEnabled || string.IsNullOrEmpty(specificSymbol)) return null;

            return s_specificSymbolRegex.IsMatch(specificSymbol) ? null : SpecificSymbolError;
        }

        /// <summary>
        /// Upozorní, když stejnou složku pro archiv účtenek používá i jiný subjekt.
        /// </summary>
        /// <param name="archivePath">Kontrolovaná hodnota.</param>
        /// <param name="otherSubjects">Jiné konfigurované subjekty (název a cesta jejich
        /// archivu účtenek).</param>
        /// <returns>Text hlášení nebo null.</returns>
        public static string SharedArchivePath(string archivePath, IEnumerable<KeyValuePair<string, string>> otherSubjects)
        {
            // An empty path gives no warning, even if other subjects also have no path.
            var normalized = NormalizePath(archivePath);
            if (normalized is null) return null;

            // Paths are compared after normalization and without regard to case, so "C:\Archiv\"
            // and "c:\archiv" count as the same folder. Each matching subject name is quoted in
            // the message.
            var subjects = otherSubjects
                .Where(s => string.Equals(NormalizePath(s.Value), normalized, StringComparison.OrdinalIgnoreCase))
                .Select(s => $"„{s.Key}“")
                .ToList();
            if (subjects.Count == 0) return null;

            return $"Upozornění: stejnou složku pro archiv účtenek používá i subjekt {string.Join(", ", subjects)}.";
        }

        /// <summary>
        /// Sjednocení cesty pro porovnání (úplná cesta bez koncového oddělovače); cestu,
        /// kterou nejde převést na úplnou, jen ořízne.
        /// </summary>
        /// <param name="path">Cesta</param>
        /// <returns>Sjednocená cesta nebo null při prázdné hodnotě.</returns>
        private static string NormalizePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;

            try
            {
                // GetFullPath resolves relative paths against the current working directory. The
                // trailing separator is trimmed so a folder written with and without it compares
                // equal.
                return Path.GetFullPath(path.Trim())
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
            catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is PathTooLongException)
            {
                // A path that GetFullPath rejects is compared by its trimmed text, so two
                // identical such paths still match.
                return path.Trim();
            }
        }

        /// <summary>
        /// Odstraní z IBANu bílé znaky a převede písmena na velká.
        /// </summary>
        /// <param name="iban">Zadaná hodnota</param>
        /// <returns>Normalizovaná hodnota</returns>
        public static string NormalizeIban(string iban)
        {
            // Null becomes an empty string, which then fails the IBAN pattern.
            if (string.IsNullOrEmpty(iban))
                return string.Empty;

            var sb = new StringBuilder(iban.Length);
            foreach (var c in iban)
            {
                // Every whitespace character is removed, not only spaces. Letters are upper-cased
                // with the invariant culture, so the result does not depend on the current
                // culture.
                if (!char.IsWhiteSpace(c))
                    sb.Append(char.ToUpperInvariant(c));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Ověří formát a kontrolní součet normalizovaného IBANu.
        /// </summary>
        /// <param name="normalizedIban">Normalizovaná hodnota</param>
        /// <returns><c>true</c> při platném IBANu.</returns>
        private static bool IsValidIban(string normalizedIban)
        {
            // Two-letter country code, two check digits, then 11 to 30 letters or digits: 15 to 34
            // characters in total.
            if (!s_ibanRegex.IsMatch(normalizedIban)) return false;

            // ISO 7064 MOD-97-10: první 4 znaky se přesunou na konec a písmena se převedou
            // (A = 10 … Z = 35); je-li zbytek po dělení 97 roven 1, IBAN je platný.
            var rearranged = normalizedIban.Substring(4) + normalizedIban.Substring(0, 4);
            // The remainder stays below 97 after each step, so remainder * 100 + 35 stays under
            // 9735. An int cannot overflow even for a 34-character IBAN.
            int remainder = 0;
            foreach (var c in rearranged)
            {
                int value = char.IsDigit(c) ? c - '0' : c - 'A' + 10;
                // A letter stands for a two-digit number, so it shifts the remainder by two
                // places. Example: remainder 5 followed by 'C' (12) gives (5 * 100 + 12) % 97 =
                // 512 % 97 = 27.
                remainder = value < 10
                    ? (remainder * 10 + value) % 97
                    : (remainder * 100 + value) % 97;
            }
            return remainder == 1;
        }

        private static string VatErrorMessage { get => "Zadaná hodnota DIČ neodpovídá požadavku. DIČ musí být bez mezer, na začátku CZ a pak 8 až 10 číslic (např.CZ1234567890)"; }

        private static string RevenueNumberError { get => "Pořadové číslo účtenky může být dlouhé max. 25 znaků a může obsahovat pouze velká a malá písmena (bez diakritiky), čísla, . (tečku), , (čárku), :, ;, /, #, -, _ a mezeru."; }

        private static string BusinessIdError { get => "Délka identifikátoru provozovny může být max. 60 znaků"; }

        private static string CashRegisterIdError { get => "Délka identifikátoru pokladního zařízení může být max. 60 znaků"; }

        public static string PaymentMethodsError { get => "Zapněte alespoň jeden způsob platby – jinak by účtenku nešlo ukončit."; }

        private static string SwiftError { get => "SWIFT kód není ve správném formátu"; }

        private static string IbanError { get => "IBAN musí být zadán"; }

        private static string IbanInvalidError { get => "IBAN není platný – zkontrolujte, zda v něm není překlep (např. CZ65 0800 0000 1920 0014 5399)"; }

        private static string SpecificSymbolError { get => "Specifický symbol může obsahovat pouze číslice (max. 10)"; }

        private static string EicRequiredError { get => "Pro odesílání do EET musí být zadané EIC"; }

        private static string EicError { get => "EIC musí být bez mezer, na začátku CZ a pak 8 až 10 číslic (např. CZ1234567890)"; }

        private static string DelegatingEicError { get => "EIC pověřujícího poplatníka musí být bez mezer, na začátku CZ a pak 8 až 10 číslic"; }

        private static string DelegatingEicWarningMessage { get => "Upozornění: EIC pověřujícího je stejné jako EIC poplatníka – vyplňuje se, jen když poplatník eviduje tržbu za jiného poplatníka"; }

        private static string EetBusinessIdRequiredError { get => "Pro odesílání do EET musí být zadané číslo provozovny"; }

        private static string EetBusinessIdError { get => "Pro EET musí být provozovna číslo evidenční jednotky 1 až 999999999 (bez úvodních nul a mezer)"; }

        private static string EetBusinessIdWarningMessage { get => "Upozornění: číslo evidenční jednotky by mělo mít aspoň 2 číslice a končit číslicí 1 až 4 (metodika Finanční správy)"; }

        private static string EetCashRegisterIdRequiredError { get => "Pro odesílání do EET musí být zadané označení pokladny"; }

        private static string EetCashRegisterIdError { get => "Pro EET může být označení pokladny dlouhé max. 20 znaků a obsahovat pouze písmena bez diakritiky, číslice, . (tečku), , (čárku), :, ;, /, #, -, _ a mezeru"; }

        private static string EetOverdueDaysError { get => "Počet dní musí být aspoň 1"; }

        private static string PrireTraApiKeyRequiredError { get => "Pro odesílání do prireTra musí být zadaný přístupový klíč"; }

        public static string PrireTraApiKeyUnreadableError { get => "Zadejte přístupový klíč prireTra znovu (byl uložen jiným uživatelem Windows nebo na jiném počítači)"; }

        private static readonly Regex s_vatRegex = new Regex("^CZ[0-9]{8,10}$", RegexOptions.Compiled);

        private static readonly Regex s_revenueNumberRegex = new Regex("^[0-9a-zA-Z\\.,:;/#\\-_ ]{1,25}$", RegexOptions.Compiled);

        private static readonly Regex s_swiftRegex = new Regex("^[A-Z]{4}[A-Z]{2}[A-Z0-9]{2}([A-Z0-9]{3})?$", RegexOptions.Compiled);

        private static readonly Regex s_ibanRegex = new Regex("^[A-Z]{2}[0-9]{2}[A-Z0-9]{11,30}$", RegexOptions.Compiled);

        private static readonly Regex s_specificSymbolRegex = new Regex("^[0-9]{1,10}$", RegexOptions.Compiled);

        private static readonly Regex s_eicRegex = new Regex("^CZ[0-9]{8,10}$", RegexOptions.Compiled);

        private static readonly Regex s_eetBusinessIdRegex = new Regex("^[1-9][0-9]{0,8}$", RegexOptions.Compiled);

        private static readonly Regex s_eetCashRegisterIdRegex = new Regex("^[0-9a-zA-Z\\.,:;/#\\-_ ]{1,20}$", RegexOptions.Compiled);
    }
}
