using System;
using System.Collections.Generic;
using System.Linq;
using WelreNex.MikroKasa.Model;

namespace WelreNex.MikroKasa.CommandLine
{
    /// <summary>
    /// Validation of delivery queries (/dotaz:<c>neodeslane|stav</c>, in an INI file Dotaz=): only the query's own
    /// parameters are allowed, no receipt items may be given and an output file is required (checked by
    /// <see cref="ReceiptRequestValidator.CheckOutputPath"/>). <c>stav</c> requires the external receipt id,
    /// <c>neodeslane</c> forbids it. The subjects the query applies to are resolved from the subject selectors.
    /// </summary>
    public static class DeliveryQueryValidator
    {
        /// <summary>Parameters a delivery query may use: the query, the subject selectors, the external receipt id, the output file and its encoding.</summary>
        private static readonly string[] s_allowedKeys = { "Dotaz", "Subjekt", "Dic", "Eic", "Id", "Vystup", "Kodovani" };

        public static DeliveryQueryValidation Validate(ReceiptRequestReadResult readResult, ISubjectManager subjectManager)
        {
            if (readResult == null)
            {
                throw new ArgumentNullException(nameof(readResult));
            }
            if (subjectManager == null)
            {
                throw new ArgumentNullException(nameof(subjectManager));
            }
            var request = readResult.Request;
            // Errors from reading the request are kept and the query's own checks are appended.
            var errors = new List<string>(readResult.Errors);
            var specified = new HashSet<string>(readResult.SpecifiedKeys, StringComparer.OrdinalIgnoreCase);

            // The query accepts only its own parameters.
            var rejected = readResult.SpecifiedKeys.Where(key => !s_allowedKeys.Contains(key, StringComparer.OrdinalIgnoreCase)).Select(FormatKey).ToList();
            // Items are rejected by their count, whatever form they were given in.
            if (request.Items.Count > 0)
            {
                rejected.Add("položky účtenky (/nazev:, /cena:, …, [PolozkaN])");
            }
            if (rejected.Count > 0)
            {
                errors.Add($"Dotaz (/dotaz:) nepovoluje: {string.Join(", ", rejected)}.");
            }

            // The query's result is written to the output file, which must be given.
            var isOutputMissing = request.OutputPath == null;
            // This message appears only when Vystup was not given at all. A given Vystup that
            // resolved to no path does not get it.
            if (isOutputMissing && !specified.Contains("Vystup"))
            {
                errors.Add("Dotaz (/dotaz:) vyžaduje výstupní soubor (/vystup:, v INI Vystup=).");
            }
            ReceiptRequestValidator.CheckOutputPath(request.OutputPath, errors);
            // Only the presence of the Id key is checked here, not its value.
            if (request.Query == DeliveryQueryType.Status && !specified.Contains("Id"))
            {
                errors.Add("Dotaz stav vyžaduje identifikátor účtenky (/id:, v INI Id=).");
            }
            else if (request.Query == DeliveryQueryType.Unsent && specified.Contains("Id"))
            {
                errors.Add("Dotaz neodeslane nepovoluje identifikátor účtenky (/id:) – stav účtenky vrátí dotaz stav.");
            }

            // Subject selection: /subjekt: matches an Id, then a DIČ or EIC; /dic: and /eic: match by
            // identifiers; no selector means all known subjects.
            string warning = null;
            // Subjects are resolved only for a known query type, so selector errors are never
            // added without one.
            var subjects = request.Query != null ? FindSubjects(request, subjectManager, errors, out warning) : new List<SubjectInfo>();
            // Validity here also requires a query type. When the result is invalid, the subject
            // ids are empty and the warning is dropped, but isOutputMissing is still passed on.
            var isValid = errors.Count == 0 && request.Query != null;
            return new DeliveryQueryValidation(request, errors, isValid ? subjects.Select(s => s.Id).ToList() : new List<string>(), isValid ? warning : null, isOutputMissing);
        }

        /// <summary>
        /// Resolves the query's subject selector. No selector queries all known subjects (ordered by
        /// name). A /subjekt: value that is no EIC and matches nothing is an error; any other selector
        /// matching no subject is an error too, except for <c>neodeslane</c>, where it is only a warning.
        /// </summary>
        private static List<SubjectInfo> FindSubjects(ReceiptRequest request, ISubjectManager subjectManager, List<string> errors, out string warning)
        {
            warning = null;
            var eet = request.Eet;
            // The Subjekt selector takes precedence: when it is given, /dic: and /eic: are not
            // consulted.
            if (request.Subject == null && eet.TaxIdNumber == null && eet.Eic == null)
            {
                return Sort(subjectManager.Subjects);
            }
            string missing;
            List<SubjectInfo> matches;
            if (request.Subject != null)
            {
                // An Id match returns that single subject, ahead of any DIČ or EIC matches.
                var byId = SubjectLookup.FindById(subjectManager, request.Subject);
                if (byId != null)
                {
                    return new List<SubjectInfo> { byId };
                }
                missing = request.Subject;
                matches = SubjectLookup.FindByIdentifiers(subjectManager, request.Subject);
                // A value that looks like an EIC falls through to the check below, so for
                // neodeslane it yields only a warning. Any other unmatched value is an error
                // whatever the query type.
                if (matches.Count == 0 && !PreferenceValidator.IsEic(SubjectLookup.Normalize(request.Subject)))
                {
                    errors.Add($"Subjekt „{request.Subject}“ neexistuje (zadejte Id, DIČ nebo EIC subjektu).");
                    return matches;
                }
            }
            else
            {
                // Lists the given identifiers for the message. Equal values (ignoring case) appear
                // once.
                missing = string.Join(", ", new[] { eet.TaxIdNumber, eet.Eic }.Where(value => value != null).Distinct(StringComparer.OrdinalIgnoreCase));
                matches = SubjectLookup.FindByIdentifiers(subjectManager, eet.TaxIdNumber, eet.Eic);
            }
            if (matches.Count == 0)
            {
                if (request.Query == DeliveryQueryType.Unsent)
                {
                    warning = $"Subjekt s DIČ/EIC {missing} neexistuje.";
                }
                else
                {
                    errors.Add($"Subjekt s DIČ/EIC {missing} neexistuje.");
                }
            }
            return Sort(matches);
        }

        /// <summary>
        /// Ties on name are broken by Id, so the order of the subjects is fixed from run to run.
        /// </summary>
        private static List<SubjectInfo> Sort(IEnumerable<SubjectInfo> subjects) => subjects.OrderBy(s => s.Name, StringComparer.CurrentCultureIgnoreCase).ThenBy(s => s.Id, StringComparer.OrdinalIgnoreCase).ToList();

        /// <summary>
        /// Keys that have a command-line name are shown as "/name: (Key=)". Other keys are shown in
        /// INI form only.
        /// </summary>
        private static string FormatKey(string key) => ReceiptRequestReader.ParameterNames.TryGetValue(key, out var name) ? $"/{name}: ({key}=)" : $"{key}=";
    }

    /// <summary>
    /// The outcome of <see cref="DeliveryQueryValidator.Validate"/>: a valid delivery query plus a
    /// possible warning about a selector that matched no known subject, or the validation errors.
    /// </summary>
    public sealed class DeliveryQueryValidation
    {
        public DeliveryQueryValidation(ReceiptRequest request, IReadOnlyList<string> errors, IReadOnlyList<string> subjectIds, string warning = null, bool isOutputMissing = false)
        {
            Request = request ?? throw new ArgumentNullException(nameof(request));
            Errors = errors ?? throw new ArgumentNullException(nameof(errors));
            SubjectIds = subjectIds ?? throw new ArgumentNullException(nameof(subjectIds));
            // A blank warning is stored as null, so callers only need a null check.
            Warning = string.IsNullOrWhiteSpace(warning) ? null : warning;
            IsOutputMissing = isOutputMissing;
        }

        public ReceiptRequest Request { get; }

        public IReadOnlyList<string> Errors { get; }

        /// <summary>
        /// Only the errors are checked. Whether a query type is set is not checked here.
        /// </summary>
        public bool IsValid => Errors.Count == 0;

        /// <summary>Ids of the known subjects the query applies to (no selector: all known subjects, ordered by name).</summary>
        public IReadOnlyList<string> SubjectIds { get; }

        /// <summary>A selector that matched no known subject (only for the unsent-count query).</summary>
        public string Warning { get; }

        /// <summary>No output path was resolved for the query.</summary>
        public bool IsOutputMissing { get; }
    }
}
