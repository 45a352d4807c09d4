/*
 * Builds a receipt request from command-line arguments and an optional INI file. Every input
 * problem is collected as text in one shared error list, so reading never stops at the first
 * mistake. Read loads the file named by /soubor, checks its sections and keys, then resolves each
 * setting with the parameter first and the [Uctenka] key second. Small parse helpers turn each
 * value into a typed value; on bad text they append a message that names its source and return a
 * fallback. Items come from numbered [PolozkaN] sections or from item parameters, never both, and
 * the caller receives the request together with the errors.
 */
namespace WelreNex.MikroKasa.CommandLine
{
  using System;
  using System.Collections.Generic;
  using System.Globalization;
  using System.IO;
  using System.Linq;
  using WelreNex.MikroKasa.Contracts;
  using WelreNex.MikroKasa.Model;

  public static class ReceiptRequestReader
  {
    /// <summary>
    /// Name of the INI section that holds receipt-level keys; Value falls back to it, and
    /// CheckSections matches it ignoring case.
    /// </summary>
    public const string RECEIPT_SECTION = "Uctenka";
    /// <summary>
    /// Item sections are this prefix followed by a positive decimal number; TryGetItemNumber
    /// decides what qualifies.
    /// </summary>
    public const string ITEM_SECTION_PREFIX = "Polozka";

    public const string SUBJECT_KEY = "Subjekt";
    public const string MODE_KEY = "Rezim";
    public const string REVENUE_TYPE_KEY = "RezimTrzby";
    public const string PRINT_MODE_KEY = "Tisk";
    public const string OUTPUT_KEY = "Vystup";
    public const string EXTERNAL_ID_KEY = "Id";
    /// <summary>
    /// ParseExternalId measures the trimmed text against this limit; a longer id produces an error
    /// and the request gets no id.
    /// </summary>
    public const int MAX_EXTERNAL_ID_LENGTH = 50;
    public const string PAYMENT_KEY = "Platba";

    public const string NAME_KEY = "Nazev";
    public const string QUANTITY_KEY = "Mnozstvi";
    public const string PRICE_KEY = "Cena";
    public const string VAT_RATE_KEY = "Sazba";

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

    public const string PRIRETRA_KEY = "PrireTra";

    /// <summary>
    /// ParseBool compares against these two words ignoring case; any other non-blank text is an
    /// error and yields null.
    /// </summary>
    public const string YES = "ano";
    public const string NO = "ne";

    /// <summary>
    /// ParseEnvironment accepts only these two names, ignoring case.
    /// </summary>
    public const string ENVIRONMENT_PRODUCTION = "produkce";
    public const string ENVIRONMENT_PLAYGROUND = "playground";

    /// <summary>Formát data a času v INI souboru (lokální čas).</summary>
    public const string DATE_FORMAT = "yyyy-MM-dd'T'HH:mm:ss";

    /// <summary>
    /// ParseMode compares against these after removing í and ý, so "Tichý" matches MODE_SILENT.
    /// </summary>
    public const string MODE_INTERACTIVE = "Interaktivni";
    public const string MODE_SILENT = "Tichy";

    /// <summary>
    /// ReceiptRequestReadResult.IsQuery also looks for this key among the specified keys, so a
    /// given Dotaz value marks the request as a query even when ParseQuery rejects it.
    /// </summary>
    public const string QUERY_KEY = "Dotaz";
    /// <summary>
    /// ParseQuery replaces é before comparing, so "neodeslané" matches this value.
    /// </summary>
    public const string QUERY_UNSENT = "neodeslane";
    public const string QUERY_STATUS = "stav";

    /// <summary>Názvy parametrů příkazové řádky podle klíčů INI souboru.</summary>
    public static IReadOnlyDictionary<string, string> ParameterNames { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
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
      { PRIRETRA_KEY, "priretra" },
    };

    /// <summary>Čtení požadavku na účtenku z parametrů a případně z INI souboru.</summary>
    /// <remarks>
    /// Hodnota parametru má přednost před hodnotou v INI souboru.
    /// </remarks>
    public static ReceiptRequestReadResult Read(
      CommandLineArguments arguments,
      string baseDirectory = null,
      Func<string, IniFile> loadIni = null)
    {
      if (arguments == null)
      {
        throw new ArgumentNullException(nameof(arguments));
      }

      // Relative paths for /soubor and Vystup are combined with this directory, which defaults to
      // the process's current directory.
      baseDirectory = baseDirectory ?? Environment.CurrentDirectory;
      // Callers can inject a loader; the default passes RECEIPT_SECTION to IniFile.Load.
      loadIni = loadIni ?? (path => IniFile.Load(path, RECEIPT_SECTION));

      // Errors already found while parsing the arguments come first, so they are listed before INI
      // and value errors.
      var errors = new List<string>(arguments.Errors);
      IniFile ini = null;

      var path = arguments.GetValue("soubor");
      if (path != null)
      {
        // On any load failure LoadIni returns null after recording an error, and reading continues
        // with parameters alone.
        ini = LoadIni(path, baseDirectory, loadIni, errors);
      }

      // receipt stays null when no INI file was loaded, so Value then sees only parameters.
      var receipt = ini?.GetSection(RECEIPT_SECTION);
      if (ini != null)
      {
        // Unknown sections and keys are reported, but reading still goes on with the known ones.
        CheckSections(ini, errors);
      }

      // Precedence rule: any non-null parameter value wins, even a blank one, because ?? tests
      // only for null; the INI key is used only when the parameter is absent.
      string Value(string parameter, string key)
      {
        return arguments.GetValue(parameter) ?? receipt?.GetValue(key);
      }

      // Labels an error with where the value came from, for example "Parametr /rezim" or
      // "[Uctenka] Rezim"; the label follows the parameter's presence, not its value.
      string Source(string parameter, string key)
      {
        return arguments.Contains(parameter) ? $"Parametr /{parameter}" : $"[{RECEIPT_SECTION}] {key}";
      }

      // Each setting is parsed independently, so one bad value never hides errors in the others,
      // and the errors appear in this call order.
      var mode = ParseMode(Value("rezim", MODE_KEY), Source("rezim", MODE_KEY), errors);
      var revenueType = ParseEnum<RevenueType>(Value("rezimtrzby", REVENUE_TYPE_KEY), Source("rezimtrzby", REVENUE_TYPE_KEY), errors);
      var printMode = ParseEnum<PrintMode>(Value("tisk", PRINT_MODE_KEY), Source("tisk", PRINT_MODE_KEY), errors);
      var paymentMethod = ParseEnum<PaymentMethod>(Value("platba", PAYMENT_KEY), Source("platba", PAYMENT_KEY), errors);
      // Blank output gives null; otherwise it becomes a full path relative to baseDirectory.
      var output = ResolvePath(Value("vystup", OUTPUT_KEY), baseDirectory, Source("vystup", OUTPUT_KEY), errors);

      // INI items are read only when a file was loaded; otherwise the list starts empty.
      var items = ini != null ? ReadIniItems(ini, errors) : new List<ReceiptRequestItem>();
      // The presence of any single item parameter switches on the parameter item, even if its
      // price or other values are missing.
      if (CommandLineParser.ItemNames.Any(arguments.Contains))
      {
        // When both sources give items, only an error is added; the INI items are kept and the
        // parameter item is dropped.
        if (items.Count > 0)
        {
          errors.Add("Položku nelze zadat parametry, když ji obsahuje INI soubor (parametry /nazev, /mnozstvi, /cena, /sazba).");
        }
        else
        {
          // keyName turns INI key names into parameter spellings for messages, so QUANTITY_KEY is
          // shown as "/mnozstvi" in "Parametry /mnozstvi".
          items.Add(ReadItem(
            "Parametry",
            arguments.GetValue("nazev"),
            arguments.GetValue("mnozstvi"),
            arguments.GetValue("cena"),
            arguments.GetValue("sazba"),
            key => "/" + key.ToLowerInvariant(),
            errors));
        }
      }

      // The local Value and Source functions are passed as delegates, so the EET fields follow the
      // same parameter-over-INI precedence.
      var eet = ReadEet(Value, Source, errors);
      var priretraText = Value("priretra", PRIRETRA_KEY);
      // Blank text is treated as not given and surrounding spaces are removed, matching how
      // ReadEet prepares its flags.
      var priretra = ParseBool(string.IsNullOrWhiteSpace(priretraText) ? null : priretraText.Trim(), Source("priretra", PRIRETRA_KEY), errors);
      var externalId = ParseExternalId(Value("id", EXTERNAL_ID_KEY), Source("id", EXTERNAL_ID_KEY), errors);
      var query = ParseQuery(Value("dotaz", QUERY_KEY), Source("dotaz", QUERY_KEY), errors);

      // Collects each ParameterNames key (the INI spelling, e.g. "Dotaz") whose resolved value is
      // non-blank, whether it came from a parameter or the INI file; /soubor is not in the table
      // and never appears.
      var specifiedKeys = ParameterNames
        .Where(pair => !string.IsNullOrWhiteSpace(Value(pair.Value, pair.Key)))
        .Select(pair => pair.Key)
        .ToList();

      // Kodovani has no parameter, so it can be specified only in the [Uctenka] section.
      if (!string.IsNullOrWhiteSpace(receipt?.GetValue("Kodovani")))
      {
        specifiedKeys.Add("Kodovani");
      }

      // The subject is passed untrimmed. Without an INI file, the encoding falls back to UTF-8.
      var request = new ReceiptRequest(
        Value("subjekt", SUBJECT_KEY),
        mode,
        revenueType,
        printMode,
        output,
        ini?.Encoding ?? FileEncoding.Utf8,
        items,
        eet,
        externalId,
        query,
        paymentMethod,
        priretra);

      // A request is returned even when errors exist; callers must inspect Errors before using it.
      return new ReceiptRequestReadResult(request, errors, specifiedKeys);
    }

    /// <summary>Typ dotazu na odeslání. Text dotazu se bere nerozlišujíc velikost písmen a bez háčků.</summary>
    private static DeliveryQueryType? ParseQuery(string text, string source, List<string> errors)
    {
      // A blank query means no query and is not an error.
      if (string.IsNullOrWhiteSpace(text))
      {
        return null;
      }

      // Only é is replaced, so "neodeslané" and "NEODESLANE" both match; the error message quotes
      // the original text.
      var normalized = text.Trim().Replace('é', 'e').Replace('É', 'E');
      if (string.Equals(normalized, QUERY_UNSENT, StringComparison.OrdinalIgnoreCase))
      {
        return DeliveryQueryType.Unsent;
      }

      if (string.Equals(normalized, QUERY_STATUS, StringComparison.OrdinalIgnoreCase))
      {
        return DeliveryQueryType.Status;
      }

      errors.Add($"{source}: Neznámý dotaz „{text}“ (platné jsou {QUERY_UNSENT}, {QUERY_STATUS}).");
      return null;
    }

    /// <summary>Vlastní evidenční identifikátor účtenky. Null-ový, prázdný a bílý znak se berou jako nezadané.</summary>
    public static string ParseExternalId(string text, string source, List<string> errors)
    {
      // This method is public, so it checks its error list itself; null text is allowed and means
      // no id.
      if (errors == null)
      {
        throw new ArgumentNullException(nameof(errors));
      }

      if (string.IsNullOrWhiteSpace(text))
      {
        return null;
      }

      // Length is measured after trimming, so a 52-character value with one leading and one
      // trailing space counts as 50 and is accepted.
      var value = text.Trim();
      var valid = true;
      if (value.Length > MAX_EXTERNAL_ID_LENGTH)
      {
        errors.Add($"{source}: Identifikátor je delší než {MAX_EXTERNAL_ID_LENGTH} znaků ({value.Length}).");
        valid = false;
      }

      // Both checks always run, so an id that is too long and contains a tab reports two errors.
      if (value.Any(char.IsControl))
      {
        errors.Add($"{source}: Identifikátor nesmí obsahovat řídicí znaky (např. konec řádku nebo tabulátor).");
        valid = false;
      }

      // An invalid id yields null rather than a truncated value.
      return valid ? value : null;
    }

    /// <summary>EET zpráva účtenky.</summary>
    private static EetRequest ReadEet(Func<string, string, string> getValue, Func<string, string, string> source, List<string> errors)
    {
      // Trims the value and maps blank to null, so blank keys count as not given and the parsers
      // never see whitespace.
      string Text(string parameter, string key)
      {
        var value = getValue(parameter, key);
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
      }

      bool? Bool(string parameter, string key) => ParseBool(Text(parameter, key), source(parameter, key), errors);

      decimal? DecimalValue(string parameter, string key)
      {
        var text = Text(parameter, key);
        // Parsing is skipped for missing values, so an absent amount stays null without an error.
        return text == null ? null : ParseDecimal(text, source(parameter, key), errors);
      }

      // Every EET field is read even when EET is disabled or not given; any parse errors are added
      // in this initializer order.
      return new EetRequest
      {
        IsEnabled = Bool("eet", EET_KEY),
        TaxIdNumber = Text("dic", TAX_ID_KEY),
        Eic = Text("eic", EIC_KEY),
        Number = Text("cislo", NUMBER_KEY),
        UnitId = Text("provozovna", BUSINESS_ID_KEY),
        CashRegisterId = Text("pokladna", CASH_REGISTER_ID_KEY),
        Amount = DecimalValue("castka", AMOUNT_KEY),
        IssuedAt = ParseDate(Text("datum", DATE_KEY), source("datum", DATE_KEY), errors),
        CertificateThumbprint = Text("certifikat", CERTIFICATE_KEY),
        Environment = ParseEnvironment(Text("prostredi", ENVIRONMENT_KEY), source("prostredi", ENVIRONMENT_KEY), errors),
        IsVerification = Bool("overeni", VERIFICATION_KEY),
        DelegatingEic = Text("eicpoverujiciho", DELEGATING_EIC_KEY),
        IsMultipleTaxpayers = Bool("povereni", MULTIPLE_TAXPAYERS_KEY),
        AmountForLaterDrawing = DecimalValue("urcenocerpzuct", AMOUNT_FOR_LATER_DRAWING_KEY),
        LaterDrawingAmount = DecimalValue("cerpzuct", LATER_DRAWING_AMOUNT_KEY),
      };
    }

    /// <summary>
    /// Expects trimmed text from the callers; null means not given and is not an error.
    /// </summary>
    private static bool? ParseBool(string text, string source, List<string> errors)
    {
      if (text == null)
      {
        return null;
      }

      if (string.Equals(text, YES, StringComparison.OrdinalIgnoreCase))
      {
        return true;
      }

      if (string.Equals(text, NO, StringComparison.OrdinalIgnoreCase))
      {
        return false;
      }

      errors.Add($"{source}: Neplatná hodnota „{text}“ (platné jsou {YES}, {NO}).");
      return null;
    }

    /// <summary>Prostředí EET. Název prostředí se bere nerozlišujíc velikost písmen.</summary>
    private static EetEnvironment? ParseEnvironment(string text, string source, List<string> errors)
    {
      // Null means not given; an unknown name adds an error and also returns null.
      if (text == null)
      {
        return null;
      }

      if (string.Equals(text, ENVIRONMENT_PRODUCTION, StringComparison.OrdinalIgnoreCase))
      {
        return EetEnvironment.Production;
      }

      if (string.Equals(text, ENVIRONMENT_PLAYGROUND, StringComparison.OrdinalIgnoreCase))
      {
        return EetEnvironment.Playground;
      }

      errors.Add($"{source}: Neznámé prostředí „{text}“ (platné jsou {ENVIRONMENT_PRODUCTION}, {ENVIRONMENT_PLAYGROUND}).");
      return null;
    }

    /// <summary>Datum a čas podle EET. Bez zóny se bere jako lokální čas; přijímá se i tvar se zónou (+01:00 i Z).</summary>
    private static DateTime? ParseDate(string text, string source, List<string> errors)
    {
      if (text == null)
      {
        return null;
      }

      // The plain format carries no zone, so the parsed value is explicitly marked as local time.
      if (DateTime.TryParseExact(text, DATE_FORMAT, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
      {
        return DateTime.SpecifyKind(date, DateTimeKind.Local);
      }

      // Zoned forms are parsed exactly, without fractional seconds. AssumeUniversal makes the 'Z'
      // form UTC, and the result is converted to local time, so the caller always gets a local
      // value.
      if (DateTimeOffset.TryParseExact(
        text,
        new[] { "yyyy-MM-dd'T'HH:mm:sszzz", "yyyy-MM-dd'T'HH:mm:ss'Z'" },
        CultureInfo.InvariantCulture,
        DateTimeStyles.AssumeUniversal,
        out var offsetDate))
      {
        return offsetDate.LocalDateTime;
      }

      errors.Add($"{source}: „{text}“ není datum a čas ve tvaru RRRR-MM-DDTHH:MM:SS (volitelně se zónou, např. +01:00).");
      return null;
    }

    private static IniFile LoadIni(string path, string baseDirectory, Func<string, IniFile> loadIni, List<string> errors)
    {
      // ResolvePath already reports an invalid path; only the blank case is reported here, which
      // avoids a double message.
      var fullPath = ResolvePath(path, baseDirectory, "Parametr /soubor", errors);
      if (fullPath == null)
      {
        if (string.IsNullOrWhiteSpace(path))
        {
          errors.Add("Parametr /soubor nemá hodnotu.");
        }

        return null;
      }

      // Only file-format, missing-file and IO or access problems become errors; any other
      // exception propagates to the caller.
      try
      {
        return loadIni(fullPath);
      }
      catch (IniFormatException e)
      {
        errors.Add($"INI soubor {fullPath}: {e.Message}");
      }
      catch (FileNotFoundException)
      {
        // A missing file and a missing directory produce the same message.
        errors.Add($"INI soubor {fullPath} neexistuje.");
      }
      catch (DirectoryNotFoundException)
      {
        errors.Add($"INI soubor {fullPath} neexistuje.");
      }
      catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
      {
        errors.Add($"INI soubor {fullPath} nelze načíst: {e.Message}");
      }

      return null;
    }

    /// <summary>Platné klíče sekce Uctenka.</summary>
    private static readonly string[] s_receiptKeys =
    {
      SUBJECT_KEY, MODE_KEY, REVENUE_TYPE_KEY, PRINT_MODE_KEY, OUTPUT_KEY, "Kodovani",
      EXTERNAL_ID_KEY, PAYMENT_KEY, EET_KEY, TAX_ID_KEY, EIC_KEY, NUMBER_KEY, BUSINESS_ID_KEY, CASH_REGISTER_ID_KEY,
      AMOUNT_KEY, DATE_KEY, CERTIFICATE_KEY, ENVIRONMENT_KEY, VERIFICATION_KEY, DELEGATING_EIC_KEY, MULTIPLE_TAXPAYERS_KEY,
      AMOUNT_FOR_LATER_DRAWING_KEY, LATER_DRAWING_AMOUNT_KEY, QUERY_KEY, PRIRETRA_KEY,
    };

    /// <summary>
    /// Keys allowed in every item section; CheckSections matches them ignoring case.
    /// </summary>
    private static readonly string[] s_itemKeys = { NAME_KEY, QUANTITY_KEY, PRICE_KEY, VAT_RATE_KEY };

    private static void CheckSections(IniFile ini, List<string> errors)
    {
      foreach (var section in ini.Sections)
      {
        string[] knownKeys;
        // [uctenka] in any letter case is treated as the receipt section.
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
          // An unknown section is reported with its line number, and its keys are not checked.
          errors.Add($"Řádek {section.LineNumber}: Neznámá sekce [{section.Name}]" +
            $" (platné jsou [{RECEIPT_SECTION}] a [{ITEM_SECTION_PREFIX}1], [{ITEM_SECTION_PREFIX}2], …).");
          continue;
        }

        // Each entry whose key is not in the allowed list gives its own error with its line
        // number.
        foreach (var entry in section.Entries.Where(e => !knownKeys.Contains(e.Key, StringComparer.OrdinalIgnoreCase)))
        {
          errors.Add($"Řádek {entry.LineNumber}: Neznámý klíč {entry.Key} v sekci [{section.Name}]" +
            $" (platné jsou {string.Join(", ", knownKeys)}).");
        }
      }
    }

    /// <summary>Položky se čtou vzestupně podle čísla v názvu sekce; jedno číslo smí být v souboru jen jednou.</summary>
    private static List<ReceiptRequestItem> ReadIniItems(IniFile ini, List<string> errors)
    {
      var items = new List<ReceiptRequestItem>();
      // Item sections are sorted by number, not by file position; OrderBy is stable, so equal
      // numbers keep their file order.
      var itemSections = ini.Sections
        .Select(s => new { Section = s, IsItem = TryGetItemNumber(s.Name, out var number), Number = number })
        .Where(s => s.IsItem)
        .OrderBy(s => s.Number)
        .ToList();

      // Duplicates are reported, but all of them are still read; [Polozka2] and [Polozka02] both
      // have number 2, so together they give one error and two items.
      foreach (var duplicate in itemSections.GroupBy(s => s.Number).Where(g => g.Count() > 1))
      {
        errors.Add($"Položka číslo {duplicate.Key} je v INI souboru vícekrát ({string.Join(", ", duplicate.Select(s => $"[{s.Section.Name}]"))}).");
      }

      foreach (var entry in itemSections)
      {
        var section = entry.Section;
        items.Add(ReadItem(
          $"[{section.Name}]",
          section.GetValue(NAME_KEY),
          section.GetValue(QUANTITY_KEY),
          section.GetValue(PRICE_KEY),
          section.GetValue(VAT_RATE_KEY),
          key => key,
          errors));
      }

      return items;
    }

    /// <summary>Jedna položka účtenky. Chybějící množství je 1, cena je povinná.</summary>
    private static ReceiptRequestItem ReadItem(
      string source,
      string name,
      string quantityText,
      string priceText,
      string vatRateText,
      Func<string, string> keyName,
      List<string> errors)
    {
      // A missing quantity defaults to 1; unparsable quantity text gives null plus an error.
      decimal? quantity = 1;
      if (!string.IsNullOrWhiteSpace(quantityText))
      {
        quantity = ParseDecimal(quantityText, $"{source} {keyName(QUANTITY_KEY)}", errors);
      }

      decimal? price = null;
      // A missing price is an error, but the item is still created with a null price so later
      // checks can run.
      if (string.IsNullOrWhiteSpace(priceText))
      {
        errors.Add($"{source}: Chybí cena ({keyName(PRICE_KEY)}).");
      }
      else
      {
        price = ParseDecimal(priceText, $"{source} {keyName(PRICE_KEY)}", errors);
      }

      // A blank VAT rate is null without an error.
      var vatRate = ParseEnum<VatRate>(vatRateText, $"{source} {keyName(VAT_RATE_KEY)}", errors);
      // The name is trimmed and may be null; quantity, price and rate may be null after errors.
      return new ReceiptRequestItem(source, name?.Trim(), quantity, price, vatRate);
    }

    private static bool TryGetItemNumber(string sectionName, out int number)
    {
      number = 0;
      // The prefix match ignores case, and the rest must be ASCII digits only, with no sign or
      // spaces. "Polozka0", "Polozka" and numbers too large for int are rejected, and such
      // sections are then reported as unknown by CheckSections.
      return sectionName.StartsWith(ITEM_SECTION_PREFIX, StringComparison.OrdinalIgnoreCase)
        && sectionName.Length > ITEM_SECTION_PREFIX.Length
        && sectionName.Skip(ITEM_SECTION_PREFIX.Length).All(c => c >= '0' && c <= '9')
        && int.TryParse(sectionName.Substring(ITEM_SECTION_PREFIX.Length), NumberStyles.None, CultureInfo.InvariantCulture, out number)
        && number >= 1;
    }

    private static decimal? ParseDecimal(string text, string source, List<string> errors)
    {
      // The accepted number format is defined by AppCulture.TryParseFileDecimal.
      if (AppCulture.TryParseFileDecimal(text, out var value))
      {
        return value;
      }

      errors.Add($"{source}: „{text}“ není číslo.");
      return null;
    }

    /// <summary>Hodnota výčtu podle jejího názvu.</summary>
    private static TEnum? ParseEnum<TEnum>(string text, string source, List<string> errors)
      where TEnum : struct
    {
      // Blank text means not given and is not an error.
      if (string.IsNullOrWhiteSpace(text))
      {
        return null;
      }

      if (EnumNames.TryParse<TEnum>(text, out var value))
      {
        return value;
      }

      // The error lists the valid names as returned by EnumNames.Join.
      errors.Add($"{source}: Neznámá hodnota „{text}“ (platné jsou {EnumNames.Join<TEnum>()}).");
      return null;
    }

    /// <summary>Režim se bere nerozlišujíc velikost písmen a bez háčků a čárek (Interaktivní = Interaktivni).</summary>
    private static ReceiptRequestMode ParseMode(string text, string source, List<string> errors)
    {
      // Blank input defaults to interactive mode; an unknown value also falls back to interactive
      // after an error, so the mode is never null.
      if (string.IsNullOrWhiteSpace(text))
      {
        return ReceiptRequestMode.Interactive;
      }

      // Only í and ý, in both cases, are replaced, so "Interaktivní" matches MODE_INTERACTIVE.
      var normalized = text.Trim().Replace('í', 'i').Replace('ý', 'y').Replace('Í', 'I').Replace('Ý', 'Y');
      if (string.Equals(normalized, MODE_INTERACTIVE, StringComparison.OrdinalIgnoreCase))
      {
        return ReceiptRequestMode.Interactive;
      }

      if (string.Equals(normalized, MODE_SILENT, StringComparison.OrdinalIgnoreCase))
      {
        return ReceiptRequestMode.Silent;
      }

      errors.Add($"{source}: Neznámý režim „{text}“ (platné jsou {MODE_INTERACTIVE}, {MODE_SILENT}).");
      return ReceiptRequestMode.Interactive;
    }

    private static string ResolvePath(string path, string baseDirectory, string source, List<string> errors)
    {
      // Blank means not given; the caller decides whether that is an error.
      if (string.IsNullOrWhiteSpace(path))
      {
        return null;
      }

      try
      {
        // The path is trimmed first; a rooted path replaces baseDirectory because of Path.Combine.
        return Path.GetFullPath(Path.Combine(baseDirectory, path.Trim()));
      }
      catch (Exception e) when (e is ArgumentException || e is NotSupportedException || e is PathTooLongException)
      {
        errors.Add($"{source}: Neplatná cesta „{path}“.");
        return null;
      }
    }
  }
}
