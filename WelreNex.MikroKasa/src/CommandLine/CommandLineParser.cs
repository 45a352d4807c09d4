/*
 * Turns raw process arguments into a case-insensitive map of parameter name to value, plus a list
 * of Czech error messages, without ever throwing on bad input. Parse reads the arguments in order.
 * Each one is either a bare word, which is taken as the INI file, or an option. An option's name
 * and value are split on the first ':' or '=', or the value is taken from the next word. The name
 * is then checked against KnownNames, lower-cased and checked for repeats. CommandLineArguments
 * wraps the map, the errors and the known names that were given but could not be used, so callers
 * can tell "given but unusable" apart from "not given".
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelreNex.MikroKasa.CommandLine
{
    /// <summary>
    /// Parses the program's command line of the form /name:value (or -name:value), e.g. /soubor:pokladna.ini /mnozstvi:2.
    /// </summary>
    public static class CommandLineParser
    {
        /// <summary>
        /// Parameter names as typed after the slash or dash; Parse matches them case-insensitively
        /// and stores them lower-cased.
        /// </summary>
        public const string FILE = @"soubor";
        public const string MODE = @"rezim";
        public const string OUTPUT = @"vystup";

        // Receipt properties.
        public const string SUBJECT = @"subjekt";
        public const string REVENUE_TYPE = @"rezimtrzby";
        public const string PRINT_MODE = @"tisk";

        // Sales items.
        public const string NAME = @"nazev";
        public const string QUANTITY = @"mnozstvi";
        public const string PRICE = @"cena";
        public const string VAT_RATE = @"sazba";

        // External identifiers.
        public const string EXTERNAL_ID = @"id";
        public const string PAYMENT = @"platba";
        public const string QUERY = @"dotaz";

        // GUI options.
        public const string WINDOW = @"okno";

        // EET options.
        public const string EET = @"eet";
        public const string TAX_ID = @"dic";
        public const string EIC = @"eic";
        public const string NUMBER = @"cislo";
        public const string BUSINESS_ID = @"provozovna";
        public const string CASH_REGISTER_ID = @"pokladna";
        public const string AMOUNT = @"castka";
        public const string DATE = @"datum";
        public const string CERTIFICATE = @"certifikat";
        public const string ENVIRONMENT = @"prostredi";
        public const string VERIFICATION = @"overeni";
        public const string PRIRETRA = @"priretra";
        public const string DELEGATING_EIC = @"eicpoverujiciho";
        public const string MULTIPLE_TAXPAYERS = @"povereni";
        public const string AMOUNT_FOR_LATER_DRAWING = @"urcenocerpzuct";
        public const string LATER_DRAWING_AMOUNT = @"cerpzuct";

        /// <summary>
        /// Collects errors instead of stopping at the first one, so one call reports every problem
        /// on the command line.
        /// </summary>
        public static CommandLineArguments Parse(IEnumerable<string> args)
        {
            var valuesByName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var errors = new List<string>();
            // Holds only known names that were given without a value or more than once; unknown
            // names are reported in errors but never land here.
            var rejectedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // A null array counts as no arguments, and null entries are dropped before indexing,
            // so the lookahead at i + 1 always sees a real string.
            var arguments = (args ?? Enumerable.Empty<string>()).Where(a => a != null).ToList();
            for (var i = 0; i < arguments.Count; i++)
            {
                var arg = arguments[i].Trim();
                if (arg.Length == 0)
                {
                    continue;
                }
                string name;
                string value;
                // The second character must be a letter, so "-5" or a lone "/" counts as a bare
                // word rather than an option.
                if (!IsOption(arg))
                {
                    // A bare argument is the INI file; a second bare argument is an error.
                    name = FILE;
                    value = arg;
                    // The first value for soubor wins, whether it came bare or as /soubor:. A
                    // later bare word is an error, and a later /soubor: is caught as a repeat
                    // below.
                    if (valuesByName.ContainsKey(FILE))
                    {
                        errors.Add($"Neočekávaný argument „{arg}“ – INI soubor je už zadaný (parametry se zadávají jako /nazev:hodnota).");
                        continue;
                    }
                }
                else
                {
                    // Drops only the leading '/' or '-'; the rest keeps its case until the name is
                    // lower-cased.
                    var body = arg.Substring(1);
                    // The first ':' or '=' splits the option, so /soubor:C:\k.ini yields name
                    // "soubor" and value "C:\k.ini".
                    var colon = body.IndexOfAny(new[] { ':', '=' });
                    if (colon >= 0)
                    {
                        name = body.Substring(0, colon).Trim();
                        value = body.Substring(colon + 1);
                    }
                    else
                    {
                        // /name value – the value may arrive as a standalone word.
                        name = body.Trim();
                        // Takes the next word only if it is not itself an option: "/mnozstvi 2"
                        // and "/cena -5" both get a value, while "/mnozstvi /cena:3" does not.
                        if (i + 1 < arguments.Count && !IsOption(arguments[i + 1].Trim()))
                        {
                            // The pre-increment consumes the value word so the loop does not read
                            // it again as a bare INI file argument.
                            value = arguments[++i];
                        }
                        else
                        {
                            errors.Add($"Parametr /{name} nemá hodnotu (zadejte /{name}:hodnota).");
                            // Known names are still recorded so that Mentions reports the
                            // parameter as given even though it has no value.
                            if (KnownNames.Contains(name, StringComparer.OrdinalIgnoreCase))
                            {
                                rejectedNames.Add(name.ToLowerInvariant());
                            }
                            continue;
                        }
                    }
                    if (!KnownNames.Contains(name, StringComparer.OrdinalIgnoreCase))
                    {
                        errors.Add($"Neznámý parametr /{name}.");
                        continue;
                    }
                }
                // Lower-casing makes the dictionary keys match the lower-case constants exactly.
                name = name.ToLowerInvariant();
                // The first occurrence stays in the map; each repeat adds an error and marks the
                // name rejected, so the name is both contained and rejected.
                if (valuesByName.ContainsKey(name))
                {
                    errors.Add($"Parametr /{name} je zadaný vícekrát.");
                    rejectedNames.Add(name);
                    continue;
                }
                // The value is trimmed first and then loses one pair of surrounding quotes, so ` "
                // a " ` becomes " a ". An empty value such as /cena: is stored as "" without
                // error.
                valuesByName.Add(name, Unquote(value.Trim()));
            }
            return new CommandLineArguments(valuesByName, errors, rejectedNames.ToList());
        }

        private static bool IsOption(string arg)
        {
            // Requires at least two characters, the first being '/' or '-' and the second a
            // letter.
            return arg.Length >= 2 && (arg[0] == '/' || arg[0] == '-') && char.IsLetter(arg[1]);
        }

        private static string Unquote(string value)
        {
            // A lone '"' is left as it is, because stripping needs a quote at both ends of a
            // string of length two or more.
            return value.Length >= 2 && value[0] == '"' && value[value.Length - 1] == '"' ? value.Substring(1, value.Length - 2) : value;
        }

        /// <summary>Names of all known parameters (lower case, without the leading slash).</summary>
        public static IReadOnlyList<string> KnownNames { get; } = new[]
        {
            FILE, MODE, OUTPUT, SUBJECT, REVENUE_TYPE, PRINT_MODE, NAME, QUANTITY, PRICE, VAT_RATE, EXTERNAL_ID, PAYMENT, EET, TAX_ID, EIC, NUMBER, BUSINESS_ID,
            CASH_REGISTER_ID, AMOUNT, DATE, CERTIFICATE, ENVIRONMENT, VERIFICATION, DELEGATING_EIC, MULTIPLE_TAXPAYERS, AMOUNT_FOR_LATER_DRAWING, LATER_DRAWING_AMOUNT, QUERY, WINDOW, PRIRETRA
        };

        /// <summary>Names of parameters that describe facts about a receipt item (sales item).</summary>
        public static IReadOnlyList<string> ItemNames { get; } = new[] { NAME, QUANTITY, PRICE, VAT_RATE };
    }

    /// <summary>
    /// Raw application arguments (/nazev:hodnota), indexed by lower-case names.
    /// </summary>
    public sealed class CommandLineArguments
    {
        /// <summary>
        /// rejectedNames is optional and becomes an empty array when null; values and errors must
        /// not be null.
        /// </summary>
        public CommandLineArguments(IReadOnlyDictionary<string, string> values, IReadOnlyList<string> errors, IReadOnlyCollection<string> rejectedNames = null)
        {
            m_values = values ?? throw new ArgumentNullException(nameof(values));
            Errors = errors ?? throw new ArgumentNullException(nameof(errors));
            m_rejectedNames = rejectedNames ?? new string[0];
        }

        private readonly IReadOnlyDictionary<string, string> m_values;
        private readonly IReadOnlyCollection<string> m_rejectedNames;

        /// <summary>
        /// No argument and no error at all – started without parameters.
        /// </summary>
        public bool IsEmpty => m_values.Count == 0 && Errors.Count == 0;

        /// <summary>Errors in the raw arguments (unknown, misspelled or incomplete parameters).</summary>
        public IReadOnlyList<string> Errors { get; }

        /// <summary>Names (lower case) of all recognized arguments.</summary>
        public IEnumerable<string> Names => m_values.Keys;

        /// <summary>
        /// Plus known parameter names mentioned in unusable arguments (without value or repeated).
        /// </summary>
        public IEnumerable<string> MentionedNames => m_values.Keys.Concat(m_rejectedNames).Distinct(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Case sensitivity depends on the comparer of the dictionary passed in; Parse supplies
        /// OrdinalIgnoreCase.
        /// </summary>
        public bool Contains(string name) => m_values.ContainsKey(name);

        /// <summary>An argument with this name was given at all – valid or not.</summary>
        public bool Mentions(string name) => m_values.ContainsKey(name) || m_rejectedNames.Contains(name, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Returns null for a parameter that was not given, which differs from "" for one given
        /// with an empty value.
        /// </summary>
        public string GetValue(string name) => m_values.TryGetValue(name, out var value) ? value : null;
    }
}
