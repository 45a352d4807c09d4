#nullable enable

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using WelreNex.MikroKasa.Extensions;
using WelreNex.MikroKasa.Model;

namespace WelreNex.MikroKasa.CommandLine
{
    /// <summary>
    /// Načítá řídicí .ini soubor mikroKASY.
    /// </summary>
    /// <remarks>
    /// Formát je klasický Windows INI: sekce v hranatých závorkách následovaná
    /// řádky ve tvaru Klic=Hodnota. Prázdné řádky a komentáře (začínající středníkem
    /// nebo znakem #) jsou ignorovány.
    ///
    /// Výchozí kódování je UTF-8. Jiné kódování lze uvést ve zvolené sekci klíčem
    /// Kodovani (např. Kodovani=Windows1250 nebo Kodovani=Cp852).
    /// </remarks>
    public sealed class IniFile
    {
        public const String ENCODING_KEY = "Kodovani";

        private readonly List<IniSection> m_sections;

        private IniFile(List<IniSection> sections, FileEncoding encoding)
        {
            m_sections = sections;
            Encoding = encoding;
        }

        /// <summary>Sekce v pořadí, v jakém jsou v souboru.</summary>
        public IReadOnlyList<IniSection> Sections => m_sections;

        /// <summary>Kódování, ve kterém byl soubor načten.</summary>
        public FileEncoding Encoding { get; }

        public IniSection? GetSection(String name) =>
            m_sections.FirstOrDefault(s => String.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Načte .ini soubor z disku, kódování zjistí z BOM nebo z klíče Kodovani.
        /// </summary>
        /// <param name="path">Cesta k .ini souboru.</param>
        /// <param name="encodingSection">Název sekce, ve které může být uvedeno Kodovani; při null se použije UTF-8.</param>
        /// <exception cref="IniFormatException">Soubor je syntakticky chybný, nebo neodpovídá svému kódování.</exception>
        public static IniFile Load(String path, String? encodingSection) =>
            Decode(File.ReadAllBytes(path), encodingSection);

        /// <summary>
        /// Dekóduje ini soubor ze surového obsahu.
        /// </summary>
        public static IniFile Decode(Byte[] content, String? encodingSection)
        {
            if (content == null)
            {
                throw new ArgumentNullException(nameof(content));
            }

            // Detects the UTF-8 BOM bytes EF BB BF; when present they are skipped and the encoding
            // is fixed to UTF-8.
            var hasBom = content.Length >= 3 && content[0] == 0xEF && content[1] == 0xBB && content[2] == 0xBF;
            var offset = hasBom ? 3 : 0;

            // Nejdřív tolerantní UTF-8: struktura souboru (názvy sekcí, klíče, Kodovani=) je v ASCII,
            // takže ji lze přečíst bez ohledu na skutečné kódování.
            var utf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: false);

            // First pass decodes leniently, replacing invalid bytes, only so the declared encoding
            // can be read before the real decoding.
            var probe = Parse(utf8.GetString(content, offset, content.Length - offset), FileEncoding.Utf8);

            // UTF-8 BOM má přednost, jinak rozhoduje hodnota Kodovani v zadané sekci.
            var encoding = hasBom ? FileEncoding.Utf8 : GetDeclaredEncoding(probe, encodingSection);

            String text;

            try
            {
                // UTF-8 is decoded a second time in strict mode, so a file actually saved as
                // Windows-1250 without a declaration fails here instead of yielding garbled text.
                text = encoding == FileEncoding.Utf8 ? new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true).GetString(content, offset, content.Length - offset) : encoding.ToEncoding().GetString(content, offset, content.Length - offset);
            }
            catch (DecoderFallbackException)
            {
                // Line 0 means the error is not tied to a line, so no "Řádek" prefix is added.
                throw new IniFormatException(
                    $"Soubor není v kódování UTF-8. Uložte ho v UTF-8, nebo uveďte {ENCODING_KEY}={FileEncoding.Windows1250}" +
                    $" či {ENCODING_KEY}={FileEncoding.Cp852} v sekci [{encodingSection}].", 0);
            }

            // Parsed again from the correctly decoded text; the probe result is discarded.
            return Parse(text, encoding);
        }

        /// <summary>
        /// Analyzuje textový obsah; okolní prázdné znaky řádků i hodnot se ořezávají
        /// a párové uvozovky kolem hodnoty se odstraní.
        /// </summary>
        /// <exception cref="IniFormatException">Obsah není syntakticky platný .ini soubor.</exception>
        public static IniFile Parse(String text) => Parse(text, FileEncoding.Utf8);

        private static IniFile Parse(String text, FileEncoding encoding)
        {
            if (text == null)
            {
                throw new ArgumentNullException(nameof(text));
            }

            var sections = new List<IniSection>();
            IniSection? current = null;

            // Splits on CRLF, LF and a lone CR, so files from any platform give the same line
            // numbers.
            var lines = text.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None);

            for (var i = 0; i < lines.Length; i++)
            {
                var lineNumber = i + 1;
                var line = lines[i].Trim();

                // Only the first line can still start with a BOM, for example when Parse is called
                // directly on text that kept U+FEFF.
                if (i == 0)
                {
                    // BOM může zůstat na začátku textu.
                    line = line.TrimStart('\uFEFF');
                }

                if (line.Length == 0 || line[0] == ';' || line[0] == '#')
                {
                    continue;
                }

                if (line[0] == '[')
                {
                    // The line is already trimmed, so trailing spaces after "]" are accepted.
                    if (line[line.Length - 1] != ']')
                    {
                        throw new IniFormatException("Neukončený název sekce „" + line + "“.", lineNumber);
                    }

                    var name = line.Substring(1, line.Length - 2).Trim();

                    if (name.Length == 0)
                    {
                        throw new IniFormatException("Prázdný název sekce.", lineNumber);
                    }

                    // Section names are unique without regard to case; GetSection relies on that
                    // to return the single match.
                    if (sections.Any(s => String.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)))
                    {
                        throw new IniFormatException("Sekce [" + name + "] je v souboru vícekrát.", lineNumber);
                    }

                    current = new IniSection(name, lineNumber);
                    sections.Add(current);
                    continue;
                }

                // Only the first "=" splits, so the value may itself contain "=" characters.
                var separator = line.IndexOf('=');

                if (separator < 0)
                {
                    throw new IniFormatException("Řádek „" + line + "“ není ve tvaru klíč=hodnota.", lineNumber);
                }

                var key = line.Substring(0, separator).Trim();

                if (key.Length == 0)
                {
                    throw new IniFormatException("Chybí název klíče před „=“.", lineNumber);
                }

                // Checked after the key is read so that the message can name the orphaned key.
                if (current == null)
                {
                    throw new IniFormatException("Klíč " + key + " je mimo sekci (chybí např. [Uctenka]).", lineNumber);
                }

                // Duplicate keys are rejected rather than overwritten; keys compare without regard
                // to case, as in Find.
                if (current.Contains(key))
                {
                    throw new IniFormatException("Klíč " + key + " je v sekci [" + current.Name + "] vícekrát.", lineNumber);
                }

                // The value is trimmed before unquoting, so whitespace inside the quotes is
                // preserved.
                current.Add(new IniEntry(key, Unquote(line.Substring(separator + 1).Trim()), lineNumber));
            }

            return new IniFile(sections, encoding);
        }

        private static FileEncoding GetDeclaredEncoding(IniFile ini, String? encodingSection)
        {
            // With no section named, or the section absent, the file is taken as UTF-8.
            var section = encodingSection == null ? null : ini.GetSection(encodingSection);

            // An empty Kodovani value also means UTF-8; an empty string never reaches the enum
            // parse.
            if (section == null || !section.TryGetValue(ENCODING_KEY, out var text) || text!.Length == 0)
            {
                return FileEncoding.Utf8;
            }

            if (!EnumNames.TryParse(text, out FileEncoding value))
            {
                // The error points at the Kodovani line so the user can find the bad value.
                throw new IniFormatException(
                    "Neznámé kódování " + ENCODING_KEY + "=" + text + " (platné je " + EnumNames.Join<FileEncoding>() + ").",
                    section.GetLineNumber(ENCODING_KEY));
            }

            return value;
        }

        private static String Unquote(String value)
        {
            // Odstraní pouze párové okolní uvozovky; ostatní patří do hodnoty.
            if (value.Length < 2 || value[0] != '"' || value[value.Length - 1] != '"')
            {
                return value;
            }

            return value.Substring(1, value.Length - 2);
        }
    }

    /// <summary>
    /// Named group of entries in file order; keys are unique without regard to case, which the
    /// parser enforces.
    /// </summary>
    public sealed class IniSection
    {
        private readonly List<IniEntry> m_entries = new List<IniEntry>();

        public IniSection(String name, Int32 lineNumber)
        {
            Name = name ?? throw new ArgumentNullException(nameof(name));
            LineNumber = lineNumber;
        }

        public String Name { get; }

        public Int32 LineNumber { get; }

        public IReadOnlyList<IniEntry> Entries => m_entries;

        /// <returns>true pokud klíč existuje; v <paramref name="value"/> je jeho hodnota.</returns>
        public Boolean TryGetValue(String key, out String? value)
        {
            var entry = Find(key);
            // Value is null only when the key is missing; a present key with an empty value yields
            // the empty string.
            value = entry?.Value;
            return entry != null;
        }

        public String? GetValue(String key) => Find(key)?.Value;

        /// <summary>Číslo řádku klíče, jinak řádek sekce.</summary>
        public Int32 GetLineNumber(String key) => Find(key)?.LineNumber ?? LineNumber;

        public Boolean Contains(String key) => Find(key) != null;

        /// <summary>
        /// Internal so that only the parser adds entries and uniqueness is kept.
        /// </summary>
        internal void Add(IniEntry entry) => m_entries.Add(entry);

        private IniEntry? Find(String key) =>
            m_entries.FirstOrDefault(e => String.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase));
    }

    public sealed class IniEntry
    {
        public IniEntry(String key, String value, Int32 lineNumber)
        {
            Key = key ?? throw new ArgumentNullException(nameof(key));
            // A null value is stored as the empty string, so Value is never null.
            Value = value ?? String.Empty;
            LineNumber = lineNumber;
        }

        public String Key { get; }

        public String Value { get; }

        public Int32 LineNumber { get; }
    }

    /// <summary>Chyba formátu .ini souboru s českým popisem a číslem řádku.</summary>
    public sealed class IniFormatException : FormatException
    {
        /// <summary>
        /// Positive line numbers are prefixed to the message, for example "Řádek 5: Prázdný název
        /// sekce."
        /// </summary>
        public IniFormatException(String message, Int32 lineNumber) :
            base(lineNumber > 0 ? $"Řádek {lineNumber}: {message}" : message) => LineNumber = lineNumber;

        /// <summary>Číslo řádku chyby; 0 když se chyba netýká konkrétního řádku.</summary>
        public Int32 LineNumber { get; }
    }
}
