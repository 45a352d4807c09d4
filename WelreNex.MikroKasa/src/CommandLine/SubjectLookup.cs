using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using WelreNex.MikroKasa.Model;

namespace WelreNex.MikroKasa.CommandLine
{
    /// <summary>
    /// Looking up subjects referenced from input files - by subject Id or by the tax identification
    /// number and EIC.
    /// </summary>
    public static class SubjectLookup
    {
        /// <summary>
        /// Find subject by Id, or by tax identification number or EIC. When the subject cannot
        /// be determined, add an error message.
        /// </summary>
        /// <returns>
        /// The Id of subject, or Null when the subject cannot be determined.
        /// </returns>
        public static string? Find(string subject, ISubjectManager subjectManager, List<string> errors)
        {
            if (subject == null)
            {
                throw new ArgumentNullException(nameof(subject));
            }

            if (subjectManager == null)
            {
                throw new ArgumentNullException(nameof(subjectManager));
            }

            if (errors == null)
            {
                throw new ArgumentNullException(nameof(errors));
            }

            // An Id match wins, so a value that matches an Id is never tried as a DIČ or EIC.
            SubjectInfo? byId = FindById(subjectManager, subject);
            if (byId != null)
            {
                return byId.Id;
            }

            // Exactly one match is required; several subjects sharing a DIČ or EIC are ambiguous
            // and only listed in the error.
            List<SubjectInfo> byIdentifier = FindByIdentifiers(subjectManager, new[] { subject });
            if (byIdentifier.Count == 1)
            {
                return byIdentifier[0].Id;
            }

            // The error message goes to the caller's list, and null is returned for both not-found
            // and ambiguous input.
            errors.Add(byIdentifier.Count == 0
                ? $"Subjekt „{subject}“ neexistuje (zadejte Id, DIČ nebo EIC subjektu)."
                : $"DIČ/EIC {subject} má více subjektů ({string.Join(", ", byIdentifier.Select(s => s.Name))})"
                    + " – zadejte Id subjektu.");
            return null;
        }

        /// <summary>
        /// Find subject by Id (trimmed, case-insensitive).
        /// </summary>
        public static SubjectInfo? FindById(ISubjectManager subjectManager, string? id)
        {
            // Comparison is ordinal and ignores case, and the first subject in the list wins.
            return subjectManager.Subjects.FirstOrDefault(
                s => string.Equals(s.Id, id?.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Find subjects by tax identification number or EIC - the submitted values are normalized
        /// and compared with these values of the subjects.
        /// </summary>
        public static List<SubjectInfo> FindByIdentifiers(ISubjectManager subjectManager, IEnumerable<string> identifiers)
        {
            // Identifiers that are blank after normalizing are dropped. An empty input then
            // matches no subject, instead of matching every subject whose DIČ or EIC is also
            // empty.
            HashSet<string> keys = new HashSet<string>(identifiers.Select(Normalize).Where(key => key.Length > 0));
            if (keys.Count == 0)
            {
                return new List<SubjectInfo>();
            }

            return subjectManager.Subjects.Where(s =>
            {
                // The tax numbers are read from each subject's current preferences, once per
                // subject for every lookup.
                Preferences preferences = subjectManager.GetContext(s.Id).PreferencesStore.Current;
                return keys.Contains(Normalize(preferences.TaxIdNumber))
                    || keys.Contains(Normalize(preferences.Eic));
            }).ToList();
        }

        /// <summary>
        /// Normalize identifier (tax identification number, EIC) - no whitespace and upper case.
        /// </summary>
        public static string Normalize(string? identifier)
        {
            // Whitespace inside the value is removed as well, and invariant upper case makes the
            // result the same on any machine culture. Example: " cz 12 34 " gives "CZ1234".
            return new string((identifier ?? string.Empty).Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpper(CultureInfo.InvariantCulture);
        }
    }
}
