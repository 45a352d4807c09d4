/*
 * Reads INI content into named sections of key/value entries, each of which remembers its line
 * number so that IniFormatException can point at the offending line. Decode works in two passes. A
 * lenient UTF-8 parse only finds the Kodovani declaration in the requested section; a strict
 * decode in the chosen encoding is then parsed again, and that result is returned. Sections and
 * keys match case-insensitively, and Parse rejects duplicates of either, so a lookup finds at most
 * one match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using WelreNex.MikroKasa.Extensions;
using WelreNex.MikroKasa.Model;

namespace WelreNex.MikroKasa.CommandLine {
    /// <summary>
    /// Čtení souboru INI. S BOM UTF-8 se čte jako UTF-8; jinak se použije kódování deklarované
    /// klíčem Kodovani v zadané sekci, bez deklarace UTF-8. Neplatný text v UTF-8 vede
    /// k výjimce IniFormatException.
    /// </summary>
    public sealed class IniFile {
        /// <summary>Klíč deklarace kódování.</summary>
        public const string ENCODING_KEY = "Kodovani";

        private readonly List<IniSection> m_sections;

        private IniFile(List<IniSection> sections, FileEncoding encoding) {
            m_sections = sections;
            Encoding = encoding;
        }

        public IReadOnlyList<IniSection> Sections => m_sections;

        /// <summary>Kódování, ve kterém byl soubor přečten.</summary>
        public FileEncoding Encoding { get; }

        /// <summary>Sekce daného jména (porovnání bez rozlišení velikosti písma); nebo null.</summary>
        public IniSection GetSection(string name) {
            return m_sections.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Reads the whole file into memory and then decodes it as Decode does; I/O exceptions from
        /// File.ReadAllBytes propagate unchanged.
        /// </summary>
        public static IniFile Load(string path, string encodingSection) {
            return Decode(File.ReadAllBytes(path), encodingSection);
        }

        public static IniFile Decode(byte[] content, string encodingSection) {
            if (content == null) throw new ArgumentNullException(nameof(content));

            // Only the UTF-8 BOM is recognised. Its three bytes are skipped in both decodes, which
            // then start at offset 3.
            bool hasBom = content.Length >= 3 && content[0] == 0xEF && content[1] == 0xBB && content[2] == 0xBF;
            int offset = hasBom ? 3 : 0;

            // 1) Hrubé dekódování na UTF-8 – kvůli deklaraci kódování (výsledek se zahodí).
            IniFile probe = Parse(new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: false)
                .GetString(content, offset, content.Length - offset), FileEncoding.Utf8);

            // 2) Deklarované kódování ze zadané sekce; s BOM se bere UTF-8.
            FileEncoding encoding = hasBom ? FileEncoding.Utf8 : GetDeclaredEncoding(probe, encodingSection);

            // 3) Striktní dekódování: neplatná UTF-8 sekvence → hlášená chyba místo zkomolených textů.
            string text;
            try {
                // Only the UTF-8 path is built to throw on invalid bytes, which is what the catch
                // below handles.
                Encoding strict = encoding == FileEncoding.Utf8
                    ? new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true)
                    : encoding.ToEncoding();
                text = strict.GetString(content, offset, content.Length - offset);
            } catch (DecoderFallbackException) {
                // Line number 0 makes IniFormatException leave out the line prefix, because the
                // fault lies in the whole file rather than in one line.
                throw new IniFormatException(string.Format(
                    "Soubor není v kódování UTF-8. Uložte ho v UTF-8, nebo uveďte {0}={1}",
                    ENCODING_KEY, FileEncoding.Windows1250)
                    + string.Format(" či {0}={1} v sekci [{2}].", ENCODING_KEY, FileEncoding.Cp852, encodingSection), 0);
            }

            // The probe parse ran on text with replaced characters; this parse of the properly
            // decoded text is what the caller receives.
            return Parse(text, encoding);
        }

        /// <summary>Parsuje text, který je už dekódovaný.</summary>
        public static IniFile Parse(string text) => Parse(text, FileEncoding.Utf8);

        private static IniFile Parse(string text, FileEncoding encoding) {
            if (text == null) throw new ArgumentNullException(nameof(text));

            List<IniSection> sections = new List<IniSection>();
            IniSection current = null;

            // All three line-ending styles split lines so that the numbering matches an editor's.
            // "\r\n" is listed first so that it counts as one break, not two.
            string[] lines = text.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None);
            for (int index = 0; index < lines.Length; index++) {
                int lineNumber = index + 1;
                string line = lines[index].Trim();

                // A leading U+FEFF is removed from the first line only, so text that reaches
                // Parse(string) with a BOM still parses.
                if (index == 0)
                    line = line.TrimStart('\uFEFF');
                // Lines starting with ';' or '#' are comments. A ';' later in a line stays part of
                // the value.
                if (line.Length == 0 || line[0] == ';' || line[0] == '#')
                    continue;

                // "[ Uctenka ]" gives the section name "Uctenka"; "[ ]" is rejected as empty, and
                // "[Uctenka" as unterminated.
                if (line[0] == '[') {
                    if (line[line.Length - 1] != ']')
                        throw new IniFormatException("Neukončený název sekce „" + line + "“.", lineNumber);
                    string name = line.Substring(1, line.Length - 2).Trim();
                    if (name.Length == 0)
                        throw new IniFormatException("Prázdný název sekce.", lineNumber);
                    if (sections.Any(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)))
                        throw new IniFormatException("Sekce [" + name + "] je v souboru vícekrát.", lineNumber);
                    current = new IniSection(name, lineNumber);
                    sections.Add(current);
                    continue;
                }

                // Only the first '=' separates, so "Text=a=b" gives key "Text" and value "a=b".
                int separator = line.IndexOf('=');
                if (separator < 0)
                    throw new IniFormatException("Řádek „" + line + "“ není ve tvaru klíč=hodnota.", lineNumber);
                string key = line.Substring(0, separator).Trim();
                if (key.Length == 0)
                    throw new IniFormatException("Chybí název klíče před „=“.", lineNumber);
                // Keys before the first section header are errors rather than members of an
                // unnamed section.
                if (current == null)
                    throw new IniFormatException("Klíč " + key + " je mimo sekci (chybí např. [Uctenka]).", lineNumber);
                if (current.Contains(key))
                    throw new IniFormatException("Klíč " + key + " je v sekci [" + current.Name + "] vícekrát.", lineNumber);

                // Unquote runs after trimming, so a value written as "  x " keeps its inner
                // spaces.
                current.Add(new IniEntry(key, Unquote(line.Substring(separator + 1).Trim()), lineNumber));
            }

            return new IniFile(sections, encoding);
        }

        /// <summary>
        /// Returns Utf8 when no section name is given, when the section or key is missing, or when
        /// the value is empty. An unknown name is an error that points at the Kodovani line.
        /// </summary>
        private static FileEncoding GetDeclaredEncoding(IniFile ini, string encodingSection) {
            IniSection section = encodingSection == null ? null : ini.GetSection(encodingSection);

            string value;
            if (!(section != null && section.TryGetValue(ENCODING_KEY, out value)) || value.Length == 0)
                return FileEncoding.Utf8;

            FileEncoding encoding;
            if (!EnumNames.TryParse(value, out encoding))
                throw new IniFormatException("Neznámé kódování " + ENCODING_KEY + "=" + value
                    + " (platné je " + EnumNames.Join<FileEncoding>() + ").", section.GetLineNumber(ENCODING_KEY));
            return encoding;
        }

        /// <summary>
        /// A single '"' is left as it is, since the length must be at least 2; quotes inside the
        /// value are never touched.
        /// </summary>
        private static string Unquote(string value) {
            return value.Length >= 2 && value[0] == '"' && value[value.Length - 1] == '"'
                ? value.Substring(1, value.Length - 2) : value;
        }
    }

    /// <summary>Sekce [Název], klíče bez rozlišení velikosti písma.</summary>
    public sealed class IniSection {
        /// <summary>
        /// Entries keep file order. Add does not check for duplicates; only Parse prevents them.
        /// </summary>
        private readonly List<IniEntry> m_entries = new List<IniEntry>();

        public IniSection(string name, int lineNumber) {
            Name = name ?? throw new ArgumentNullException(nameof(name));
            LineNumber = lineNumber;
        }

        public string Name { get; }

        public int LineNumber { get; }

        public IReadOnlyList<IniEntry> Entries => m_entries;

        public bool TryGetValue(string key, out string value) {
            IniEntry entry = Find(key);
            value = entry?.Value;
            return entry != null;
        }

        public string GetValue(string key) => Find(key)?.Value;

        /// <summary>
        /// Falls back to the section header's line when the key is absent, so an error about that
        /// key still points into the file.
        /// </summary>
        public int GetLineNumber(string key) => Find(key)?.LineNumber ?? LineNumber;

        public bool Contains(string key) => Find(key) != null;

        internal void Add(IniEntry entry) => m_entries.Add(entry);

        private IniEntry Find(string key) => m_entries.FirstOrDefault(
            e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Jeden klíč s hodnotou (bez vnějších uvozovek).</summary>
    public sealed class IniEntry {
        public IniEntry(string key, string value, int lineNumber) {
            Key = key ?? throw new ArgumentNullException(nameof(key));
            // A null value is stored as empty, so Value is never null.
            Value = value ?? string.Empty;
            LineNumber = lineNumber;
        }

        public string Key { get; }
        public string Value { get; }
        public int LineNumber { get; }
    }

    /// <summary>Chyba formátu INI s číslem řádku.</summary>
    public sealed class IniFormatException : FormatException {
        /// <summary>
        /// Line numbers are 1-based; a number of 0 or less gives the bare message.
        /// </summary>
        public IniFormatException(string message, int lineNumber)
            : base(lineNumber > 0 ? string.Format("Řádek {0}: {1}", lineNumber, message) : message) {
            LineNumber = lineNumber;
        }

        public int LineNumber { get; }
    }
}
