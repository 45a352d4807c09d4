using System;
using System.Text.RegularExpressions;

namespace WelreNex.MikroKasa.Model
{
    /// <summary>Validuje nastavení aplikace – DIČ, identifikátory, EET/prireTra a údaje pro QR kód.</summary>
    public static class PreferenceValidator
    {
        /// <summary>
        /// Validuje DIČ plátce. Prázdná hodnota je platná (plátce bez DIČ). Jinak musí začínat na CZ
        /// a následovat 8 až 10 číslic. Pokud hodnota neodpovídá požadavku, vrátí chybovou zprávu, jinak <see langword="null"/>.
        /// </summary>
        public static string TaxIdNumber(string taxIdNumber)
        {
            // An empty or null DIČ is valid. The regex is case-sensitive and anchored, so a
            // lowercase "cz" or any space is rejected.
            return !string.IsNullOrEmpty(taxIdNumber) ? !s_vatRegex.IsMatch(taxIdNumber) ? VatErrorMessage : null : null;
        }

        /// <summary>
        /// Validuje pořadové číslo účtenky (povinné, max. 25 přípustných znaků).
        /// Pokud hodnota neodpovídá požadavku, vrátí chybovou zprávu, jinak <see langword="null"/>.
        /// </summary>
        public static string RevenueNumber(string revenueNumber)
        {
            // Empty is an error here, unlike the optional IDs. The regex itself also allows only 1
            // to 25 characters.
            return string.IsNullOrEmpty(revenueNumber) ? RevenueNumberError : !s_revenueNumberRegex.IsMatch(revenueNumber) ? RevenueNumberError : null;
        }

        /// <summary>
        /// Validuje identifikátor provozovny. Prázdná hodnota je platná.
        /// Jinak musí mít max. 60 znaků. Pokud hodnota neodpovídá požadavku, vrátí chybovou zprávu, jinak <see langword="null"/>.
        /// </summary>
        public static string BusinessId(string businessId)
        {
            // Exactly 60 characters still passes. Empty or null is always valid.
            return !string.IsNullOrEmpty(businessId) && 60 < businessId.Length ? BusinessIdError : null;
        }

        /// <summary>
        /// Validuje identifikátor pokladního zařízení. Prázdná hodnota je platná.
        /// Jinak musí mít max. 60 znaků. Pokud hodnota neodpovídá požadavku, vrátí chybovou zprávu, jinak <see langword="null"/>.
        /// </summary>
        public static string CashRegisterId(string cashRegisterId)
        {
            // Same rule as BusinessId: empty passes, and 61 or more characters fails.
            return !string.IsNullOrEmpty(cashRegisterId) && 60 < cashRegisterId.Length ? CashRegisterIdError : null;
        }

        /// <summary>
        /// Validuje identifikátor provozovny s ohledem na to, zda je povoleno odesílání do EET.
        /// EET vyžaduje číslo provozovny – evidenční jednotky 1 až 999999999 (bez úvodních nul a mezer).
        /// Při vypnutém EET je hodnota shodná s <see cref="BusinessId(string)"/>.
        /// Pokud hodnota neodpovídá požadavku, vrátí chybovou zprávu, jinak <see langword="null"/>.
        /// </summary>
        public static string BusinessId(string businessId, bool isEetEnabled)
        {
            // With EET off, only the 60-character limit applies, so any text such as "Prodejna A"
            // passes.
            if (!isEetEnabled)
            {
                return BusinessId(businessId);
            }
            // A leading zero ("07") or plain "0" fails, because the first digit must be 1 to 9.
            return string.IsNullOrEmpty(businessId) ? EetBusinessIdRequiredError : !s_eetBusinessIdRegex.IsMatch(businessId) ? EetBusinessIdError : null;
        }

        /// <summary>
        /// Vrátí varování (ne chybu), pokud platné číslo provozovny pro EET nemá aspoň 2 číslice
        /// nebo nekončí číslicí 1 až 4. Při vypnutém EET, prázdné nebo neplatné hodnotě se nevaruje.
        /// Pokud není varování na místě, vrátí <see langword="null"/>.
        /// </summary>
        public static string EetBusinessIdWarning(string businessId, bool isEetEnabled)
        {
            // Only values that already passed the EET format get a warning, so a value never shows
            // both an error and a warning.
            if (!isEetEnabled || string.IsNullOrEmpty(businessId) || !s_eetBusinessIdRegex.IsMatch(businessId))
            {
                return null;
            }
            // The regex guarantees a non-empty string of digits, so indexing the last character is
            // in range.
            char lastCharacter = businessId[businessId.Length - 1];
            // A single digit warns even when it is 1 to 4. For example, "3" warns, "12" passes,
            // and "15" warns.
            return businessId.Length < 2 || lastCharacter < '1' || '4' < lastCharacter ? EetBusinessIdWarningMessage : null;
        }

        /// <summary>
        /// Validuje označení pokladny s ohledem na to, zda je povoleno odesílání do EET.
        /// EET vyžaduje označení pokladny (jednoznačný alfanumerický identifikátor).
        /// Při vypnutém EET je hodnota shodná s <see cref="CashRegisterId(string)"/>.
        /// Pokud hodnota neodpovídá požadavku, vrátí chybovou zprávu, jinak <see langword="null"/>.
        /// </summary>
        public static string CashRegisterId(string cashRegisterId, bool isEetEnabled)
        {
            if (!isEetEnabled)
            {
                return CashRegisterId(cashRegisterId);
            }
            // The EET limit is 20 characters, tighter than the 60 allowed with EET off. Empty is
            // an error only when EET is on.
            return string.IsNullOrEmpty(cashRegisterId) ? EetCashRegisterIdRequiredError : !s_eetCashRegisterIdRegex.IsMatch(cashRegisterId) ? EetCashRegisterIdError : null;
        }

        /// <summary>
        /// Validuje EIC s ohledem na to, zda je povoleno odesílání do EET.
        /// EET vyžaduje EIC. Při vypnutém EET je prázdná hodnota platná; neprázdná musí být CZ
        /// a 8 až 10 číslic. Pokud hodnota neodpovídá požadavku, vrátí chybovou zprávu,
        /// jinak <see langword="null"/>.
        /// </summary>
        public static string Eic(string eic, bool isEetEnabled)
        {
            // A non-empty EIC is format-checked even with EET off. Only an empty value depends on
            // the EET flag.
            return !string.IsNullOrEmpty(eic) ? !s_eicRegex.IsMatch(eic) ? EicError : null : !isEetEnabled ? null : EicRequiredError;
        }

        /// <summary>
        /// Validuje EIC pověřujícího poplatníka. Prázdná hodnota je platná (vyplňuje se jen, pokud
        /// poplatník eviduje tržbu za jiného poplatníka). Jinak musí být CZ a 8 až 10 číslic.
        /// Pokud hodnota neodpovídá požadavku, vrátí chybovou zprávu, jinak <see langword="null"/>.
        /// </summary>
        public static string DelegatingEic(string delegatingEic)
        {
            return !string.IsNullOrEmpty(delegatingEic) ? !s_eicRegex.IsMatch(delegatingEic) ? DelegatingEicError : null : null;
        }

        /// <summary>
        /// Vrátí varování (ne chybu), pokud je EIC pověřujícího shodné s EIC vlastního poplatníka.
        /// Tento údaj se vyplňuje jen při evidenci tržby za jiného poplatníka. Mezi
        /// velkými a malými písmeny se nerozlišuje. Pokud není varování na místě, vrátí
        /// <see langword="null"/>.
        /// </summary>
        public static string DelegatingEicWarning(string delegatingEic, string eic)
        {
            // A null or different EIC gives no warning. Case is ignored, so "cz12345678" matches
            // "CZ12345678".
            return string.IsNullOrEmpty(delegatingEic) || !string.Equals(delegatingEic, eic, StringComparison.OrdinalIgnoreCase) ? null : DelegatingEicWarningMessage;
        }

        /// <summary>
        /// Validuje lhůtu odesílání do EET – počet dní od vystavení účtenky. Musí být aspoň 1 den.
        /// Pokud hodnota neodpovídá požadavku, vrátí chybovou zprávu, jinak <see langword="null"/>.
        /// </summary>
        public static string EetOverdueDays(int days)
        {
            return days < 1 ? EetOverdueDaysError : null;
        }

        /// <summary>
        /// Validuje přístupový klíč prireTra s ohledem na to, zda je povoleno odesílání do prireTra.
        /// prireTra vyžaduje API klíč. Klíč se ukládá chráněně (viz <see cref="SecretProtector"/>); neprázdný
        /// klíč je platný jen tehdy, když ho lze rozluštit. Pokud hodnota neodpovídá požadavku,
        /// vrátí chybovou zprávu, jinak <see langword="null"/>.
        /// </summary>
        public static string PrireTraApiKey(string protectedApiKey, bool isPrireTraEnabled)
        {
            // An empty key is acceptable only while prireTra is off.
            if (string.IsNullOrEmpty(protectedApiKey))
            {
                return !isPrireTraEnabled ? null : PrireTraApiKeyRequiredError;
            }
            // The decrypted key is discarded. Only whether it can be decrypted under the current
            // Windows account decides validity.
            return !SecretProtector.TryUnprotect(protectedApiKey, out _) ? PrireTraApiKeyUnreadableError : null;
        }

        /// <summary>
        /// Validuje lhůtu odesílání do prireTra – počet dní od vystavení účtenky. Musí být aspoň 1 den.
        /// Pokud hodnota neodpovídá požadavku, vrátí chybovou zprávu, jinak <see langword="null"/>.
        /// </summary>
        public static string PrireTraOverdueDays(int days)
        {
            return days < 1 ? EetOverdueDaysError : null;
        }

        /// <summary>
        /// Zjistí, zda hodnota odpovídá formátu EIC (CZ a 8 až 10 číslic).
        /// Prázdná hodnota je neplatná.
        /// </summary>
        public static bool IsEic(string value)
        {
            return !string.IsNullOrEmpty(value) && s_eicRegex.IsMatch(value);
        }

        /// <summary>
        /// Kontroluje, že je zapnutý aspoň jeden způsob platby. Pokud žádný způsob platby není zapnutý, vrátí
        /// chybovou zprávu, jinak <see langword="null"/>.
        /// </summary>
        public static string PaymentMethods(Preferences preferences)
        {
            // A null preferences object throws instead of returning a message. The count covers
            // only enabled methods.
            return 0 < PaymentMethodInfo.GetEnabled(preferences ?? throw new ArgumentNullException(nameof(preferences))).Count
                ? null : PaymentMethodsError;
        }

        /// <summary>
        /// Validuje SWIFT kód (identifikace banky v QR kódu platby) s ohledem na to, zda je
        /// povolen QR kód. Pokud QR kód není povolen, je prázdná hodnota platná. Pokud neodpovídá
        /// požadavku, vrátí chybovou zprávu, jinak <see langword="null"/>.
        /// </summary>
        public static string Swift(string swiftCode, bool isQrCodeEnabled)
        {
            // Even with QR enabled, an empty SWIFT passes. A non-empty one must be uppercase,
            // because the regex has no lowercase class.
            return !isQrCodeEnabled || string.IsNullOrEmpty(swiftCode) ? null : !s_swiftRegex.IsMatch(swiftCode) ? SwiftError : null;
        }

        /// <summary>
        /// Validuje IBAN (číslo účtu v QR kódu platby) s ohledem na to, zda je povolen QR kód.
        /// Pokud QR kód není povolen, je prázdná hodnota platná. Pokud neodpovídá požadavku,
        /// vrátí chybovou zprávu, jinak <see langword="null"/>.
        /// </summary>
        public static string Iban(string iban, bool isQrCodeEnabled)
        {
            if (!isQrCodeEnabled)
            {
                return null;
            }
            // Unlike SWIFT, the IBAN is required when QR is enabled, and whitespace alone counts
            // as missing.
            if (string.IsNullOrWhiteSpace(iban))
            {
                return IbanError;
            }
            // Normalizing first means spaces and lowercase input ("cz65 0800 …") are accepted.
            return !IsValidIban(NormalizeIban(iban)) ? IbanInvalidError : null;
        }

        /// <summary>
        /// Validuje specifický symbol platby s ohledem na to, zda je povolen QR kód.
        /// Pokud QR kód není povolen, je prázdná hodnota platná. Pokud neodpovídá požadavku,
        /// vrátí chybovou zprávu, jinak <see langword="null"/>.
        /// </summary>
        public static string SpecificSymbol(string specificSymbol, bool isQrCodeEnabled)
        {
            return !isQrCodeEnabled || string.IsNullOrEmpty(specificSymbol) ? null : !s_specificSymbolRegex.IsMatch(specificSymbol) ? SpecificSymbolError : null;
        }

        /// <summary>
        /// Zjistí, zda cesta k archivu účtenek <paramref name="archivePath"/> ukazuje na stejnou
        /// složku, jakou používá některý jiný subjekt v <paramref name="otherSubjects"/> (dvojice název
        /// subjektu – cesta k jeho archivu). Cesty se porovnávají po normalizaci (absolutní cesta,
        /// bez koncových oddělovačů, bez rozdílu mezi velkými a malými písmeny).
        /// Je-li cesta prázdná nebo ji žádný jiný subjekt nepoužívá, vrátí <see langword="null"/>,
        /// jinak vrátí varování se seznamem subjektů.
        /// </summary>
        public static string SharedArchivePath(string archivePath, System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, string>> otherSubjects)
        {
            // An empty path never reports sharing.
            string normalized = NormalizePath(archivePath);
            if (normalized == null)
            {
                return null;
            }
            // Subjects with an empty path normalize to null and never match. Case is ignored, as
            // on Windows file systems.
            System.Collections.Generic.List<string> sharing = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(
                System.Linq.Enumerable.Where(otherSubjects, s => string.Equals(NormalizePath(s.Value), normalized, StringComparison.OrdinalIgnoreCase)),
                s => $"„{s.Key}“"));
            return 0 < sharing.Count
                ? $"Upozornění: stejnou složku pro archiv účtenek používá i subjekt {string.Join(", ", sharing)}."
                : null;
        }

        /// <summary>
        /// Normalizace cesty pro porovnání shody – absolutní cesta (<see cref="System.IO.Path.GetFullPath(string)"/>),
        /// bez koncových oddělovačů. Vadnou cestu (nepovolené znaky atd.) vrátí jen ořezanou.
        /// Prázdná cesta vrátí <see langword="null"/>.
        /// </summary>
        private static string NormalizePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return null;
            }
            try
            {
                // Trimming trailing separators makes "C:\Archiv\" equal "C:\Archiv", and
                // GetFullPath resolves relative parts.
                return System.IO.Path.GetFullPath(path.Trim()).TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
            }
            catch (Exception e) when (e is ArgumentException || e is NotSupportedException || e is System.IO.PathTooLongException)
            {
                // For a path GetFullPath rejects, the trimmed text is compared as is, so
                // comparison still works without throwing.
                return path.Trim();
            }
        }

        /// <summary>
        /// Normalizuje IBAN – odstraní mezery a převede na velká písmena.
        /// </summary>
        public static string NormalizeIban(string iban)
        {
            if (string.IsNullOrEmpty(iban))
            {
                return string.Empty;
            }
            // All whitespace is dropped, including tabs and non-breaking spaces. Invariant
            // upper-casing keeps the result culture-independent.
            var sb = new System.Text.StringBuilder(iban.Length);
            foreach (char c in iban)
            {
                if (!char.IsWhiteSpace(c))
                {
                    sb.Append(char.ToUpperInvariant(c));
                }
            }
            return sb.ToString();
        }

        private static bool IsValidIban(string normalizedIban)
        {
            // ISO 13616 mod-97 – na přesunutém IBANu (4 znaky na konec) musí zbytek po dělení 97 vyjít 1
            if (!s_ibanRegex.IsMatch(normalizedIban))
            {
                return false;
            }
            // The first four characters move to the end, so "CZ65 0800…" is checked as
            // "0800…CZ65".
            string moved = normalizedIban.Substring(4) + normalizedIban.Substring(0, 4);
            int remainder = 0;
            foreach (char c in moved)
            {
                // The regex leaves only digits and A–Z here, so letters map to 10..35 (C=12,
                // Z=35).
                int value = char.IsDigit(c) ? c - '0' : c - 'A' + 10;

                // Písmena dávají dvoumístnou hodnotu, proto se posouvá o dvě číslice
                if (value < 10)
                {
                    // The remainder stays below 97, so remainder*100+value never exceeds 9,735 and
                    // cannot overflow int.
                    remainder = (remainder * 10 + value) % 97;
                }
                else
                {
                    remainder = (remainder * 100 + value) % 97;
                }
            }
            return 1 == remainder;
        }

        private static string VatErrorMessage
        {
            get { return "Zadaná hodnota DIČ neodpovídá požadavku. DIČ musí být bez mezer, na začátku CZ a pak 8 až 10 číslic (např.CZ1234567890)"; }
        }

        private static string RevenueNumberError
        {
            get { return "Pořadové číslo účtenky může být dlouhé max. 25 znaků a může obsahovat pouze velká a malá písmena (bez diakritiky), čísla, . (tečku), , (čárku), :, ;, /, #, -, _ a mezeru."; }
        }

        private static string BusinessIdError
        {
            get { return "Délka identifikátoru provozovny může být max. 60 znaků"; }
        }

        private static string CashRegisterIdError
        {
            get { return "Délka identifikátoru pokladního zařízení může být max. 60 znaků"; }
        }

        /// <summary>
        /// Chybová zpráva pro nastavení, v němž není zapnutý žádný způsob platby.
        /// </summary>
        public static string PaymentMethodsError
        {
            get { return "Zapněte alespoň jeden způsob platby – jinak by účtenku nešlo ukončit."; }
        }

        private static string SwiftError
        {
            get { return "SWIFT kód není ve správném formátu"; }
        }

        private static string IbanError
        {
            get { return "IBAN musí být zadán"; }
        }

        private static string IbanInvalidError
        {
            get { return "IBAN není platný – zkontrolujte, zda v něm není překlep (např. CZ65 0800 0000 1920 0014 5399)"; }
        }

        private static string SpecificSymbolError
        {
            get { return "Specifický symbol může obsahovat pouze číslice (max. 10)"; }
        }

        private static string EicRequiredError
        {
            get { return "Pro odesílání do EET musí být zadané EIC"; }
        }

        private static string EicError
        {
            get { return "EIC musí být bez mezer, na začátku CZ a pak 8 až 10 číslic (např. CZ1234567890)"; }
        }

        private static string DelegatingEicError
        {
            get { return "EIC pověřujícího poplatníka musí být bez mezer, na začátku CZ a pak 8 až 10 číslic"; }
        }

        private static string DelegatingEicWarningMessage
        {
            get { return "Upozornění: EIC pověřujícího je stejné jako EIC poplatníka – vyplňuje se, jen když poplatník eviduje tržbu za jiného poplatníka"; }
        }

        private static string EetBusinessIdRequiredError
        {
            get { return "Pro odesílání do EET musí být zadané číslo provozovny"; }
        }

        private static string EetBusinessIdError
        {
            get { return "Pro EET musí být provozovna číslo evidenční jednotky 1 až 999999999 (bez úvodních nul a mezer)"; }
        }

        private static string EetBusinessIdWarningMessage
        {
            get { return "Upozornění: číslo evidenční jednotky by mělo mít aspoň 2 číslice a končit číslicí 1 až 4 (metodika Finanční správy)"; }
        }

        private static string EetCashRegisterIdRequiredError
        {
            get { return "Pro odesílání do EET musí být zadané označení pokladny"; }
        }

        private static string EetCashRegisterIdError
        {
            get { return "Pro EET může být označení pokladny dlouhé max. 20 znaků a obsahovat pouze písmena bez diakritiky, číslice, . (tečku), , (čárku), :, ;, /, #, -, _ a mezeru"; }
        }

        private static string EetOverdueDaysError
        {
            get { return "Počet dní musí být aspoň 1"; }
        }

        private static string PrireTraApiKeyRequiredError
        {
            get { return "Pro odesílání do prireTra musí být zadaný přístupový klíč"; }
        }

        /// <summary>
        /// Chybová zpráva pro uložený klíč prireTra, který v tomto uživatelském účtu
        /// Windows nelze rozluštit.
        /// </summary>
        public static string PrireTraApiKeyUnreadableError
        {
            get { return "Zadejte přístupový klíč prireTra znovu (byl uložen jiným uživatelem Windows nebo na jiném počítači)"; }
        }

        /// <summary>DIČ: CZ a 8 až 10 číslic.</summary>
        private static readonly Regex s_vatRegex = new Regex("^CZ[0-9]{8,10}$", RegexOptions.Compiled);

        private static readonly Regex s_revenueNumberRegex = new Regex("^[0-9a-zA-Z\\.,:;/#\\-_ ]{1,25}$", RegexOptions.Compiled);

        /// <summary>SWIFT BIC: 4 písmena kódu banky + 2 písmena země + 2 znaky kódu místa + volitelně 3 znaky kódu pobočky.</summary>
        private static readonly Regex s_swiftRegex = new Regex("^[A-Z]{4}[A-Z]{2}[A-Z0-9]{2}([A-Z0-9]{3})?$", RegexOptions.Compiled);

        /// <summary>IBAN po odstranění mezer: 2 písmena země + 2 kontrolní číslice + 11 až 30 alfanumerických znaků.</summary>
        private static readonly Regex s_ibanRegex = new Regex("^[A-Z]{2}[0-9]{2}[A-Z0-9]{11,30}$", RegexOptions.Compiled);

        /// <summary>Specifický symbol v QR kódu platby – max. 10 číslic.</summary>
        private static readonly Regex s_specificSymbolRegex = new Regex("^[0-9]{1,10}$", RegexOptions.Compiled);

        /// <summary>EIC: shodný požadavek jako DIČ (CZ + 8 až 10 číslic).</summary>
        private static readonly Regex s_eicRegex = new Regex("^CZ[0-9]{8,10}$", RegexOptions.Compiled);

        /// <summary>Číslo provozovny pro EET: evidenční jednotka 1 až 999999999 – kladné celé číslo bez úvodních nul a bez mezer.</summary>
        private static readonly Regex s_eetBusinessIdRegex = new Regex("^[1-9][0-9]{0,8}$", RegexOptions.Compiled);

        /// <summary>Označení pokladny v EET: max. 20 znaků, velká a malá písmena bez diakritiky, číslice a . , : ; / # - _ a mezera.</summary>
        private static readonly Regex s_eetCashRegisterIdRegex = new Regex("^[0-9a-zA-Z\\.,:;/#\\-_ ]{1,20}$", RegexOptions.Compiled);
    }
}
