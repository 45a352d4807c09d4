/*
 * Builds a receipt request from command-line arguments and an optional INI file. Read loads the
 * file named by /soubor, checks its sections and keys, and reads each header value from the
 * command-line parameter when that parameter has a value, otherwise from [Uctenka]. Every value
 * goes through a small parser that appends messages to one shared error list and returns null or a
 * default on bad input, so reading never stops at the first problem. Items come from numbered
 * [PolozkaN] sections in number order, or from the item parameters only when the INI file has no
 * items. EET fields go through ReadEet using Read's own lookup functions, and the result carries
 * the request, all errors and the header keys that had a non-blank value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using WelreNex.MikroKasa.Contracts;
using WelreNex.MikroKasa.Model;

namespace WelreNex.MikroKasa.CommandLine
{
    /// <summary>
    /// Načítá pokyny pro tisk účtenky — z příkazové řádky a z INI souboru.
    /// </summary>
    /// <remarks>
    /// <para>
    /// INI soubor má sekce <c>[Uctenka]</c> (hlavička účtenky) a <c>[Polozka1]</c>, <c>[Polozka2]</c>, … (položky účtenky,
    /// čtou se v pořadí čísel).
    /// Hodnota z příkazové řádky má přednost před hodnotou z INI souboru.
    /// </para>
    /// <list type="bullet">
    /// <item><description>neznámá sekce nebo neznámý klíč v INI souboru je chyba
    /// (v <see cref="ReceiptRequestReadResult.Errors"/>);</description></item>
    /// <item><description>položku nelze zadat parametry příkazové řádky, když INI soubor obsahuje položky;</description></item>
    /// <item><description>neplatné hodnoty se zaznamenají jako chyby a v pokynu zůstanou nevyplněné.</description></item>
    /// </list>
    /// <para>
    /// Není-li režim (<c>Rezim</c>) zadán, použije se <see cref="ReceiptRequestMode.Interactive"/>.
    /// </para>
    /// </remarks>
    public static class ReceiptRequestReader
    {
        /// <summary>
        /// Header section name; the default loader also passes it to IniFile.Load, and
        /// CheckSections compares section names to it case-insensitively.
        /// </summary>
        public const string RECEIPT_SECTION = "Uctenka";
        /// <summary>
        /// TryGetItemNumber needs at least one digit after this prefix and a number of at least 1,
        /// so [Polozka] or [Polozka0] is reported as an unknown section.
        /// </summary>
        public const string ITEM_SECTION_PREFIX = "Polozka";
        public const string SUBJECT_KEY = "Subjekt";
        public const string MODE_KEY = "Rezim";
        public const string REVENUE_TYPE_KEY = "RezimTrzby";
        public const string PRINT_MODE_KEY = "Tisk";
        public const string OUTPUT_KEY = "Vystup";
        public const string EXTERNAL_ID_KEY = "Id";
        /// <summary>
        /// Checked against the trimmed value in ParseExternalId: 51 characters left after trimming
        /// give an error and a null identifier.
        /// </summary>
        public const int MAX_EXTERNAL_ID_LENGTH = 50;

        public const string PAYMENT_KEY = "Platba";

        public const string NAME_KEY = "Nazev";
        public const string QUANTITY_KEY = "Mnozstvi";
        public const string PRICE_KEY = "Cena";
        public const string VAT_RATE_KEY = "Sazba";

        /// <summary>
        /// EET header keys; ReadEet reads each through its lowercase parameter name, and each also
        /// appears in ParameterNames so it can be counted in SpecifiedKeys.
        /// </summary>
        public const string EET_KEY = "Eet";
        public const string TAX_ID_KEY = "Dic";
        public const string EIC_KEY = "Eic";
        public const string NUMBER_KEY = "Cislo";
        public const string BUSINESS_ID_KEY = "Provozovna";
        public const string CASH_REGISTER_ID_KEY = "Pokladna";
        public const string AMOUNT_KEY = "Castka";
        public const string DATE_KEY = "Datum";
        public const string CERTIFICATE_KEY = "Certifikat";
        public const string ENVIRONMENT_KEY = "Prostredi";
        public const string VERIFICATION_KEY = "Overeni";
        public const string DELEGATING_EIC_KEY = "EicPoverujiciho";
        public const string MULTIPLE_TAXPAYERS_KEY = "Povereni";
        public const string AMOUNT_FOR_LATER_DRAWING_KEY = "UrcenoCerpZuct";
        public const string LATER_DRAWING_AMOUNT_KEY = "CerpZuct";
        /// <summary>
        /// Read as a yes/no value into the last ReceiptRequest argument.
        /// </summary>
        public const string PRIRETRA_KEY = "PrireTra";

        /// <summary>
        /// Pravdivostní hodnoty klíčů: <c>ano</c> a <c>ne</c>.
        /// </summary>
        public const string YES = "ano";
        /// <summary>
        /// Compared with ordinal case-insensitive matching, so "ANO" is true; any other text, for
        /// example "1", is an error and gives null.
        /// </summary>
        public const string NO = "ne";

        /// <summary>
        /// Hodnoty klíče Prostredi — <c>produkce</c> (<see cref="EetEnvironment.Production"/>) a <c>playground</c> (<see cref="EetEnvironment.Playground"/>).
        /// </summary>
        public const string ENVIRONMENT_PRODUCTION = "produkce";
        public const string ENVIRONMENT_PLAYGROUND = "playground";

        /// <summary>
        /// A value without a zone must match this pattern exactly; ParseDate then also accepts an
        /// offset or a trailing Z as a second choice.
        /// </summary>
        public const string DATE_FORMAT = "yyyy-MM-dd'T'HH:mm:ss";

        /// <summary>
        /// Hodnoty klíče Rezim  (<see cref="ReceiptRequestMode.Interactive"/>,  <see cref="ReceiptRequestMode.Silent"/>).
        /// </summary>
        public const string MODE_INTERACTIVE = "Interaktivni";

        /// <summary>
        /// ParseMode folds í and ý to i and y before comparing, so "Tichý" also matches this value.
        /// </summary>
        public const string MODE_SILENT = "Tichy";

        /// <summary>
        /// Klíč dotazu a jeho hodnoty (<see cref="DeliveryQueryType"/>).
        /// </summary>
        public const string QUERY_KEY = "Dotaz";
        /// <summary>
        /// ParseQuery folds é to e before comparing, so "neodeslané" also matches this value.
        /// </summary>
        public const string QUERY_UNSENT = "neodeslane";
        public const string QUERY_STATUS = "stav";

        /// <summary>
        /// Keys allowed in [Uctenka]; CheckSections reports any other key as unknown. "Kodovani"
        /// has no parameter name and is missing from ParameterNames, so Read adds it to
        /// SpecifiedKeys by hand. A new header key must go both here and in ParameterNames, or it
        /// is reported as unknown or never counted as specified.
        /// </summary>
        static readonly string[] s_receiptKeys =
        {
            SUBJECT_KEY,
            MODE_KEY,
            REVENUE_TYPE_KEY,
            PRINT_MODE_KEY,
            OUTPUT_KEY,
            "Kodovani",
            EXTERNAL_ID_KEY,
            PAYMENT_KEY,
            EET_KEY,
            TAX_ID_KEY,
            EIC_KEY,
            NUMBER_KEY,
            BUSINESS_ID_KEY,
            CASH_REGISTER_ID_KEY,
            AMOUNT_KEY,
            DATE_KEY,
            CERTIFICATE_KEY,
            ENVIRONMENT_KEY,
            VERIFICATION_KEY,
            DELEGATING_EIC_KEY,
            MULTIPLE_TAXPAYERS_KEY,
            AMOUNT_FOR_LATER_DRAWING_KEY,
            LATER_DRAWING_AMOUNT_KEY,
            QUERY_KEY,
            PRIRETRA_KEY
        };

        /// <summary>
        /// Keys allowed in item sections; ReadIniItems reads exactly these four.
        /// </summary>
        static readonly string[] s_itemKeys =
        {
            NAME_KEY,
            QUANTITY_KEY,
            PRICE_KEY,
            VAT_RATE_KEY
        };

        /// <summary>
        /// Čte pokyny pro tisk účtenky — z příkazové řádky a z INI souboru.
        /// </summary>
        /// <remarks>
        /// <para>Parametr <paramref name="baseDirectory"/> je adresář, ke kterému se vztahují relativní cesty
        /// v parametru <c>/soubor</c> a v hodnotě <c>Vystup</c> (null ⇒ pracovní adresář).</para>
        /// <para><paramref name="loadIni"/> načte INI soubor (null ⇒ <c>IniFile.Load</c>).</para>
        /// </remarks>
        public static ReceiptRequestReadResult Read(
            CommandLineArguments arguments,
            string baseDirectory = null,
            Func<string, IniFile> loadIni = null)
        {
            // Only the arguments are required; the other two parameters fall back to defaults
            // below.
            if (arguments == null)
                throw new ArgumentNullException("arguments");

            // Taken when Read is called; the /soubor path and the Vystup value are both resolved
            // against this directory.
            if (baseDirectory == null)
                baseDirectory = Environment.CurrentDirectory;

            // The default loader passes the header section name as a second argument to
            // IniFile.Load.
            if (loadIni == null)
                loadIni = path => IniFile.Load(path, RECEIPT_SECTION);

            // Starts from a copy of the argument parser's errors, so parser messages come first
            // and the caller's list is not changed.
            var errors = new List<string>(arguments.Errors);
            IniFile ini = null;
            // Without /soubor no INI file is loaded and every value comes from parameters only.
            string iniPath = arguments.GetValue("soubor");
            if (iniPath != null)
                ini = LoadIni(iniPath, baseDirectory, loadIni, errors);

            // Stays null when no INI file was loaded; Text checks for null before it falls back to
            // the file.
            var receipt = ini == null ? null : ini.GetSection(RECEIPT_SECTION);
            if (ini != null)
            {
                // Only reports problems; unknown sections and keys do not stop the rest from being
                // read.
                CheckSections(ini, errors);
            }

            // Mode is never null: a blank or invalid value gives Interactive, the invalid one also
            // with an error.
            ReceiptRequestMode mode = ParseMode(Text("rezim", MODE_KEY), Source("rezim", MODE_KEY), errors);

            RevenueType? revenueType = ParseEnum<RevenueType>(Text("rezimtrzby", REVENUE_TYPE_KEY), Source("rezimtrzby", REVENUE_TYPE_KEY), errors);
            PrintMode? printMode = ParseEnum<PrintMode>(Text("tisk", PRINT_MODE_KEY), Source("tisk", PRINT_MODE_KEY), errors);
            PaymentMethod? payment = ParseEnum<PaymentMethod>(Text("platba", PAYMENT_KEY), Source("platba", PAYMENT_KEY), errors);
            // Null when blank or when the path cannot be resolved; in the second case ResolvePath
            // has already recorded an error.
            string outputPath = ResolvePath(Text("vystup", OUTPUT_KEY), baseDirectory, Source("vystup", OUTPUT_KEY), errors);

            var items = new List<ReceiptRequestItem>();
            // INI items are read first so the check below can tell whether the file already
            // supplies items.
            if (ini != null)
                items.AddRange(ReadIniItems(ini, errors));

            // True when any item parameter was given on the command line, even with an empty
            // value.
            if (CommandLineParser.ItemNames.Any(arguments.Contains))
            {
                // Mixing both sources is an error: the parameter item is dropped and the INI items
                // are kept.
                if (items.Count > 0)
                {
                    errors.Add(
                        "Položku nelze zadat parametry, když ji obsahuje INI soubor " +
                        "(parametry /nazev, /mnozstvi, /cena, /sazba).");
                }
                else
                {
                    // keyName turns a key such as "Cena" into "/cena", so messages name the
                    // parameter instead of the INI key.
                    items.Add(ReadItem("Parametry",
                        arguments.GetValue("nazev"),
                        arguments.GetValue("mnozstvi"),
                        arguments.GetValue("cena"),
                        arguments.GetValue("sazba"),
                        key => "/" + key.ToLowerInvariant(),
                        errors));
                }
            }

            // Passes the local functions Text and Source as delegates; C# local functions are in
            // scope for the whole method, so they can be used before their declarations.
            EetRequest eet = ReadEet(Text, Source, errors);

            var priretra = Text("priretra", PRIRETRA_KEY);
            // Whitespace is treated as absent here, so "/priretra= " gives null without an error.
            bool? objednavky = ParseBool(string.IsNullOrWhiteSpace(priretra) ? null : priretra.Trim(), Source("priretra", PRIRETRA_KEY), errors);
            // A blank Id gives null without an error, exactly like an absent one.
            string externalId = ParseExternalId(Text("id", EXTERNAL_ID_KEY), Source("id", EXTERNAL_ID_KEY), errors);
            // Blank gives null; the result's IsQuery also looks at SpecifiedKeys.
            DeliveryQueryType? query = ParseQuery(Text("dotaz", QUERY_KEY), Source("dotaz", QUERY_KEY), errors);

            // A key counts when its merged text is non-blank, even if parsing it failed, so
            // "/tisk=xyz" both adds an error and lists "Tisk".
            var specifiedKeys = new List<string>(
                from pair in ParameterNames
                where !string.IsNullOrWhiteSpace(Text(pair.Value, pair.Key))
                select pair.Key);

            if (receipt != null)
            {
                // Kodovani can only come from the INI file, because it has no command-line
                // parameter.
                if (!string.IsNullOrWhiteSpace(receipt.GetValue("Kodovani")))
                    specifiedKeys.Add("Kodovani");
            }

            // Merges both sources for one header value.
            string Text(string parameter, string key)
            {
                // Any non-null parameter value wins, so a parameter that yields an empty string
                // hides the INI value instead of falling back to it.
                string value = arguments.GetValue(parameter);
                if (value != null)
                    return value;
                if (receipt == null)
                    return null;
                return receipt.GetValue(key);
            }

            // Labels messages by where the value came from, for example "Parametr /tisk" or
            // "[Uctenka] Tisk"; it uses Contains, so a present parameter is named even when its
            // value is empty.
            string Source(string parameter, string key) => arguments.Contains(parameter) ? "Parametr /" + parameter : "[Uctenka] " + key;

            // Encoding is taken from the loaded INI file; without a file UTF-8 is used.
            FileEncoding encoding = ini?.Encoding ?? FileEncoding.Utf8;
            // Built even when errors exist; invalid values are simply left unset, so callers must
            // check Errors first.
            var request = new ReceiptRequest(Text("subjekt", SUBJECT_KEY), mode, revenueType, printMode, outputPath, encoding, items, eet, externalId, query, payment, objednavky);
            return new ReceiptRequestReadResult(request, errors, specifiedKeys);
        }

        /// <summary>
        /// Blank gives null without an error; the text is trimmed and é/É folded to e/E before
        /// case-insensitive comparison, while the message quotes the original text.
        /// </summary>
        static DeliveryQueryType? ParseQuery(string text, string source, List<string> errors)
        {
            if (string.IsNullOrWhiteSpace(text))
                return null;
            var normalized = text.Trim().Replace('é', 'e').Replace('É', 'E');
            if (string.Equals(normalized, QUERY_UNSENT, StringComparison.OrdinalIgnoreCase))
                return DeliveryQueryType.Unsent;
            if (string.Equals(normalized, QUERY_STATUS, StringComparison.OrdinalIgnoreCase))
                return DeliveryQueryType.Status;
            errors.Add(source + ": Neznámý dotaz „" + text + "“ (platné jsou " +
                       QUERY_UNSENT + ", " + QUERY_STATUS + ").");
            return null;
        }

        /// <summary>
        /// Přečte a ověří vlastní identifikátor účtenky (parametr <c>Id</c>).
        /// </summary>
        /// <returns>
        /// Očištěný identifikátor (bez krajních mezer), nebo <c>null</c> — parametr není ve vstupním pokynu
        /// (v hlavičce ani v <c>/parametrech</c>), nebo je neplatný (<paramref name="errors"/>). Prázdný
        /// parametr je jako by parametr vůbec nebyl.
        /// </returns>
        public static string ParseExternalId(string text, string source, List<string> errors)
        {
            // Checked here because this method is public; the private parsers rely on Read always
            // passing a list.
            if (errors == null)
                throw new ArgumentNullException(nameof(errors));
            if (string.IsNullOrWhiteSpace(text))
                return null;

            // Length is measured after trimming, so 50 characters surrounded by spaces are still
            // valid.
            var trimmed = text.Trim();
            var valid = true;
            if (trimmed.Length > MAX_EXTERNAL_ID_LENGTH)
            {
                errors.Add(source + ": Identifikátor je delší než " + MAX_EXTERNAL_ID_LENGTH +
                           " znaků (" + trimmed.Length + ").");
                valid = false;
            }
            // Both checks always run, so one value can add two errors; any control character, such
            // as a tab, rejects it.
            if (trimmed.Any(char.IsControl))
            {
                errors.Add(source + ": Identifikátor nesmí obsahovat řídicí znaky (např. konec řádku nebo tabulátor).");
                valid = false;
            }
            return valid ? trimmed : null;
        }

        /// <summary>
        /// getValue is Read's merging Text, and source is its Source.
        /// </summary>
        static EetRequest ReadEet(Func<string, string, string> getValue, Func<string, string, string> source, List<string> errors)
        {
            // Trims and turns blank text into null, so the parsers below only ever see null or
            // trimmed text.
            string Text(string parameter, string key)
            {
                var value = getValue(parameter, key);
                return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
            }
            bool? Bool(string parameter, string key) => ParseBool(Text(parameter, key), source(parameter, key), errors);
            // Skips ParseDecimal for null, so a missing amount is null without an error.
            decimal? Decimal(string parameter, string key)
            {
                var value = Text(parameter, key);
                return value == null ? null : ParseDecimal(value, source(parameter, key), errors);
            }

            // An EetRequest is always returned, even when no EET value was given; every field is
            // then null.
            return new EetRequest
            {
                IsEnabled = Bool("eet", EET_KEY),
                TaxIdNumber = Text("dic", TAX_ID_KEY),
                Eic = Text("eic", EIC_KEY),
                Number = Text("cislo", NUMBER_KEY),
                UnitId = Text("provozovna", BUSINESS_ID_KEY),
                CashRegisterId = Text("pokladna", CASH_REGISTER_ID_KEY),
                Amount = Decimal("castka", AMOUNT_KEY),
                IssuedAt = ParseDate(Text("datum", DATE_KEY), source("datum", DATE_KEY), errors),
                CertificateThumbprint = Text("certifikat", CERTIFICATE_KEY),
                Environment = ParseEnvironment(Text("prostredi", ENVIRONMENT_KEY), source("prostredi", ENVIRONMENT_KEY), errors),
                IsVerification = Bool("overeni", VERIFICATION_KEY),
                DelegatingEic = Text("eicpoverujiciho", DELEGATING_EIC_KEY),
                IsMultipleTaxpayers = Bool("povereni", MULTIPLE_TAXPAYERS_KEY),
                AmountForLaterDrawing = Decimal("urcenocerpzuct", AMOUNT_FOR_LATER_DRAWING_KEY),
                LaterDrawingAmount = Decimal("cerpzuct", LATER_DRAWING_AMOUNT_KEY)
            };
        }

        /// <summary>
        /// Does not trim, so callers pass trimmed text; "ano " with a trailing space would be an
        /// error here.
        /// </summary>
        static bool? ParseBool(string text, string source, List<string> errors)
        {
            if (text == null)
                return null;
            if (string.Equals(text, YES, StringComparison.OrdinalIgnoreCase))
                return true;
            if (string.Equals(text, NO, StringComparison.OrdinalIgnoreCase))
                return false;
            errors.Add(source + ": Neplatná hodnota „" + text + "“ (platné jsou " + YES + ", " + NO + ").");
            return null;
        }

        /// <summary>
        /// Null gives null without an error; anything but the two names adds an error and returns
        /// null.
        /// </summary>
        static EetEnvironment? ParseEnvironment(string text, string source, List<string> errors)
        {
            if (text == null)
                return null;
            if (string.Equals(text, ENVIRONMENT_PRODUCTION, StringComparison.OrdinalIgnoreCase))
                return EetEnvironment.Production;
            if (string.Equals(text, ENVIRONMENT_PLAYGROUND, StringComparison.OrdinalIgnoreCase))
                return EetEnvironment.Playground;
            errors.Add(source + ": Neznámé prostředí „" + text + "“ (platné jsou " +
                       ENVIRONMENT_PRODUCTION + ", " + ENVIRONMENT_PLAYGROUND + ").");
            return null;
        }

        /// <summary>
        /// Null gives null without an error.
        /// </summary>
        static DateTime? ParseDate(string text, string source, List<string> errors)
        {
            if (text == null)
                return null;

            // A value without a zone must match DATE_FORMAT exactly and is marked as local time
            // without conversion.
            if (DateTime.TryParseExact(text, DATE_FORMAT, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var date))
            {
                return DateTime.SpecifyKind(date, DateTimeKind.Local);
            }

            // A value with an offset or Z is converted to this machine's local time: one ending in
            // T12:00:00Z becomes 13:00 on a machine at +01:00.
            if (DateTimeOffset.TryParseExact(text, new[] { "yyyy-MM-dd'T'HH:mm:sszzz", "yyyy-MM-dd'T'HH:mm:ss'Z'" },
                System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal,
                out var dateOffset))
            {
                return dateOffset.LocalDateTime;
            }

            // Reached only when neither form matched; the value is then null.
            errors.Add(source + ": „" + text + "“ není datum a čas ve tvaru RRRR-MM-DDTHH:MM:SS " +
                       "(volitelně se zónou, např. +01:00).");
            return null;
        }

        /// <summary>Načte INI soubor, nebo zaznamená chyby a vrátí <c>null</c>.</summary>
        static IniFile LoadIni(string path, string baseDirectory, Func<string, IniFile> loadIni, List<string> errors)
        {
            // ResolvePath gives null both for a blank path and for an invalid one; only the
            // invalid case has already recorded an error.
            var fullPath = ResolvePath(path, baseDirectory, "Parametr /soubor", errors);
            if (fullPath == null)
            {
                // A blank /soubor gets its own message here, because ResolvePath adds none for it.
                if (string.IsNullOrWhiteSpace(path))
                    errors.Add("Parametr /soubor nemá hodnotu.");
                return null;
            }

            // Only the exception types caught below become messages; any other exception from the
            // loader reaches the caller of Read.
            try
            {
                return loadIni(fullPath);
            }
            catch (IniFormatException e)
            {
                errors.Add("INI soubor " + fullPath + ": " + e.Message);
            }
            catch (FileNotFoundException)
            {
                // A missing file and a missing directory give the same message.
                errors.Add("INI soubor " + fullPath + " neexistuje.");
            }
            catch (DirectoryNotFoundException)
            {
                errors.Add("INI soubor " + fullPath + " neexistuje.");
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                errors.Add("INI soubor " + fullPath + " nelze načíst: " + e.Message);
            }

            // Every caught failure ends here, and Read then continues without INI values.
            return null;
        }

        /// <summary>
        /// Hlásí neznámé sekce a neznámé klíče v sekcích
        /// <c>[Uctenka]</c>, <c>[Polozka1]</c>, …
        /// </summary>
        static void CheckSections(IniFile ini, List<string> errors)
        {
            // Each section is checked on its own, so one bad section does not hide problems in the
            // others.
            foreach (var section in ini.Sections)
            {
                string[] knownKeys;
                // Section names match case-insensitively, so [uctenka] counts as the header
                // section.
                if (string.Equals(section.Name, RECEIPT_SECTION, StringComparison.OrdinalIgnoreCase))
                {
                    knownKeys = s_receiptKeys;
                }
                else if (TryGetItemNumber(section.Name, out _))
                {
                    knownKeys = s_itemKeys;
                }
                else
                {
                    errors.Add("Řádek " + section.LineNumber + ": Neznámá sekce [" + section.Name + "] " +
                               "(platné jsou [" + RECEIPT_SECTION + "] a [" + ITEM_SECTION_PREFIX +
                               "1], [" + ITEM_SECTION_PREFIX + "2], …).");
                    // The keys of an unknown section are not checked, so they add no further
                    // messages.
                    continue;
                }

                foreach (var entry in section.Entries)
                {
                    // Keys are compared case-insensitively, and the message lists every allowed
                    // key for that section.
                    if (!knownKeys.Contains(entry.Key, StringComparer.OrdinalIgnoreCase))
                    {
                        errors.Add("Řádek " + entry.LineNumber + ": Neznámý klíč " + entry.Key +
                                   " v sekci [" + section.Name + "] (platné jsou " + string.Join(", ", knownKeys) + ").");
                    }
                }
            }
        }

        /// <summary>
        /// Čte položky <c>[Polozka1]</c>, <c>[Polozka2]</c>, … v pořadí čísel a hlásí duplicitní čísla.
        /// </summary>
        static List<ReceiptRequestItem> ReadIniItems(
            IniFile ini,
            List<string> errors)
        {
            // Sections that are not numbered items are skipped here; CheckSections has already
            // reported them.
            var items = new List<ReceiptRequestItem>();

            // OrderBy is stable, so sections with the same number keep their file order;
            // [Polozka10] comes after [Polozka2] because numbers, not names, are sorted.
            var numberedSections = ini.Sections
                .Select(s => new { Section = s, IsItem = TryGetItemNumber(s.Name, out var number), Number = number })
                .Where(s => s.IsItem)
                .OrderBy(s => s.Number)
                .ToList();

            // Duplicate numbers are reported, but all of those sections are still read as separate
            // items below.
            foreach (var group in numberedSections.GroupBy(s => s.Number).Where(g => g.Count() > 1))
            {
                errors.Add("Položka číslo " + group.Key + " je v INI souboru vícekrát (" +
                           string.Join(", ", group.Select(s => "[" + s.Section.Name + "]")) + ").");
            }

            foreach (var x in numberedSections)
            {
                var section = x.Section;
                // keyName is the identity here, so messages name the INI key, for example
                // "[Polozka1] Cena".
                items.Add(ReadItem("[" + section.Name + "]",
                    section.GetValue(NAME_KEY),
                    section.GetValue(QUANTITY_KEY),
                    section.GetValue(PRICE_KEY),
                    section.GetValue(VAT_RATE_KEY),
                    key => key,
                    errors));
            }

            return items;
        }

        /// <summary>
        /// Builds one item from raw texts; source labels its messages and is also stored on the
        /// item.
        /// </summary>
        static ReceiptRequestItem ReadItem(string source, string name, string quantityText, string priceText,
            string vatRateText, Func<string, string> keyName, List<string> errors)
        {
            // A blank quantity means 1, while an invalid one becomes null with an error instead of
            // 1.
            decimal? quantity = 1m;
            if (!string.IsNullOrWhiteSpace(quantityText))
                quantity = ParseDecimal(quantityText, source + " " + keyName(QUANTITY_KEY), errors);

            // Price is required: a blank price adds an error and leaves it null.
            decimal? unitPrice = null;
            if (string.IsNullOrWhiteSpace(priceText))
                errors.Add(source + ": Chybí cena (" + keyName(PRICE_KEY) + ").");
            else
                unitPrice = ParseDecimal(priceText, source + " " + keyName(PRICE_KEY), errors);

            // The VAT rate is optional, so blank gives null without an error.
            VatRate? vatRate = ParseEnum<VatRate>(vatRateText, source + " " + keyName(VAT_RATE_KEY), errors);

            // The name is only trimmed and may stay null or empty.
            return new ReceiptRequestItem(source, name?.Trim(), quantity, unitPrice, vatRate);
        }

        /// <summary>
        /// Zjistí pořadové číslo položky ze jména sekce <c>[Polozka{číslo}]</c>.
        /// </summary>
        static bool TryGetItemNumber(string sectionName, out int number)
        {
            // number stays 0 whenever false is returned.
            number = 0;
            // The prefix match ignores case, and the bare prefix with nothing after it is
            // rejected.
            if (sectionName.StartsWith(ITEM_SECTION_PREFIX, StringComparison.OrdinalIgnoreCase) &&
                sectionName.Length > ITEM_SECTION_PREFIX.Length)
            {
                // Only ASCII digits pass, and NumberStyles.None rejects signs and spaces;
                // "Polozka01" gives 1 and so duplicates "Polozka1", and a number too large for int
                // fails TryParse and becomes an unknown section.
                var suffix = sectionName.Substring(ITEM_SECTION_PREFIX.Length);
                if (suffix.All(c => c >= '0' && c <= '9') && int.TryParse(suffix,
                    System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture,
                    out number))
                {
                    return number >= 1;
                }
            }
            return false;
        }

        /// <summary>
        /// Parsing rules come from AppCulture.TryParseFileDecimal; a failure adds one message and
        /// returns null.
        /// </summary>
        static decimal? ParseDecimal(string text, string source, List<string> errors)
        {
            if (AppCulture.TryParseFileDecimal(text, out var value))
                return value;
            errors.Add(source + ": „" + text + "“ není číslo.");
            return null;
        }

        /// <summary>
        /// Blank gives null without an error; otherwise the message lists the names EnumNames.Join
        /// gives for the type.
        /// </summary>
        static TEnum? ParseEnum<TEnum>(string text, string source, List<string> errors) where TEnum : struct
        {
            if (string.IsNullOrWhiteSpace(text))
                return null;
            if (EnumNames.TryParse<TEnum>(text, out var value))
                return value;
            errors.Add(source + ": Neznámá hodnota „" + text + "“ (platné jsou " + EnumNames.Join<TEnum>() + ").");
            return null;
        }

        /// <summary>
        /// Blank means Interactive; í, ý, Í and Ý are folded before the case-insensitive
        /// comparison.
        /// </summary>
        static ReceiptRequestMode ParseMode(string text, string source, List<string> errors)
        {
            if (string.IsNullOrWhiteSpace(text))
                return ReceiptRequestMode.Interactive;

            var normalized = text.Trim().Replace('í', 'i').Replace('ý', 'y').Replace('Í', 'I').Replace('Ý', 'Y');
            if (string.Equals(normalized, MODE_INTERACTIVE, StringComparison.OrdinalIgnoreCase))
                return ReceiptRequestMode.Interactive;
            if (string.Equals(normalized, MODE_SILENT, StringComparison.OrdinalIgnoreCase))
                return ReceiptRequestMode.Silent;

            // Invalid text still returns Interactive after the error, so mode is never left unset.
            errors.Add(source + ": Neznámý režim „" + text + "" +
                       "“ (platné jsou " + MODE_INTERACTIVE + ", " + MODE_SILENT + ").");
            return ReceiptRequestMode.Interactive;
        }

        /// <summary>
        /// Převádí relativní cestu (vůči <paramref name="baseDirectory"/>) na absolutní;
        /// neplatnou cestu zaznamená jako chybu.
        /// </summary>
        static string ResolvePath(string path, string baseDirectory, string source, List<string> errors)
        {
            // Blank gives null without an error; the caller decides whether blank matters.
            if (string.IsNullOrWhiteSpace(path))
                return null;
            try
            {
                // Path.Combine returns an absolute path unchanged, so baseDirectory only applies
                // to relative paths; the path is trimmed first, while the message quotes it
                // untrimmed.
                return System.IO.Path.GetFullPath(System.IO.Path.Combine(baseDirectory, path.Trim()));
            }
            catch (Exception e) when (e is ArgumentException || e is NotSupportedException || e is PathTooLongException)
            {
                // Only invalid-path exceptions are turned into messages; the file itself is not
                // checked here.
                errors.Add(source + ": Neplatná cesta „" + path + "“.");
                return null;
            }
        }

        /// <summary>
        /// Klíče hlavičky INI souboru (sekce <c>[Uctenka]</c>) a odpovídající názvy parametrů příkazové řádky.
        /// </summary>
        public static IReadOnlyDictionary<string, string> ParameterNames { get; } =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { SUBJECT_KEY, "subjekt" },
            { MODE_KEY, "rezim" },
            { REVENUE_TYPE_KEY, "rezimtrzby" },
            { PRINT_MODE_KEY, "tisk" },
            { OUTPUT_KEY, "vystup" },
            { EXTERNAL_ID_KEY, "id" },
            { PAYMENT_KEY, "platba" },
            { EET_KEY, "eet" },
            { TAX_ID_KEY, "dic" },
            { EIC_KEY, "eic" },
            { NUMBER_KEY, "cislo" },
            { BUSINESS_ID_KEY, "provozovna" },
            { CASH_REGISTER_ID_KEY, "pokladna" },
            { AMOUNT_KEY, "castka" },
            { DATE_KEY, "datum" },
            { CERTIFICATE_KEY, "certifikat" },
            { ENVIRONMENT_KEY, "prostredi" },
            { VERIFICATION_KEY, "overeni" },
            { DELEGATING_EIC_KEY, "eicpoverujiciho" },
            { MULTIPLE_TAXPAYERS_KEY, "povereni" },
            { AMOUNT_FOR_LATER_DRAWING_KEY, "urcenocerpzuct" },
            { LATER_DRAWING_AMOUNT_KEY, "cerpzuct" },
            { QUERY_KEY, "dotaz" },
            { PRIRETRA_KEY, "priretra" }
        };
    }
}
