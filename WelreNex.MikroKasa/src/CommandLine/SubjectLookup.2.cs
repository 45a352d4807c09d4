/*
 * Turns a subject given as text into a subject Id. It first tries to match the Id itself, ignoring
 * case and trimming the input, then compares a normalized form against each subject's stored tax
 * id and EIC preferences. Find returns an Id only on an Id match or when exactly one subject
 * matches by identifier. Otherwise it adds a Czech message to the caller's error list and returns
 * null. Normalize removes all whitespace and uppercases, so " cz 123 " and "CZ123" compare equal.
 */
using System.Linq;
using WelreNex.MikroKasa.Model;

namespace WelreNex.MikroKasa.CommandLine
{
    public static class SubjectLookup
    {
        public static string Find(string subject, ISubjectManager subjectManager, System.Collections.Generic.List<string> errors)
        {
            if (subject == null) throw new System.ArgumentNullException(nameof(subject));
            if (subjectManager == null) throw new System.ArgumentNullException(nameof(subjectManager));
            if (errors == null) throw new System.ArgumentNullException(nameof(errors));

            var byId = FindById(subjectManager, subject);
            if (byId != null) return byId.Id;

            // Reached only when no Id matches; an identifier shared by two subjects gives Count 2
            // and the message listing both names.
            var matches = FindByIdentifiers(subjectManager, new[] { subject });
            if (matches.Count == 1) return matches[0].Id;

            errors.Add(matches.Count == 0
                ? $"Subjekt „{subject}“ neexistuje (zadejte Id, DIČ nebo EIC subjektu)."
                : $"DIČ/EIC {subject} má více subjektů ({string.Join(", ", matches.Select(s => s.Name))}) – zadejte Id subjektu.");
            return null;
        }

        public static SubjectInfo FindById(ISubjectManager subjectManager, string id)
        {
            // Only the searched id is trimmed; stored Ids are compared as they stand, ignoring
            // case.
            return subjectManager.Subjects.FirstOrDefault(s => string.Equals(s.Id, id?.Trim(), System.StringComparison.OrdinalIgnoreCase));
        }

        public static System.Collections.Generic.List<SubjectInfo> FindByIdentifiers(ISubjectManager subjectManager, System.Collections.Generic.IEnumerable<string> identifiers)
        {
            // Null or blank identifiers normalize to an empty string and are dropped; if none
            // remain, an empty list returns before any subject context is loaded.
            var keys = new System.Collections.Generic.HashSet<string>(identifiers.Select(Normalize).Where(key => key.Length > 0));
            if (keys.Count == 0) return new System.Collections.Generic.List<SubjectInfo>();

            return subjectManager.Subjects
                .Where(s =>
                {
                    // Each subject's context is fetched to read its current preferences, so both
                    // the tax id and the EIC are checked per subject.
                    var preferences = subjectManager.GetContext(s.Id).PreferencesStore.Current;
                    return keys.Contains(Normalize(preferences.TaxIdNumber)) || keys.Contains(Normalize(preferences.Eic));
                })
                .ToList();
        }

        public static string Normalize(string identifier) => new string((identifier ?? string.Empty).Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();
    }
}
