using WelreNex.MikroKasa.Model;
using System;
using System.Collections.Generic;

namespace WelreNex.MikroKasa.CommandLine
{
    /// <summary>
    /// Ověření a doplnění požadavku přijatého z druhé spuštěné instance aplikace.
    /// </summary>
    public static class OpenRequestValidator
    {
        /// <summary>
        /// Doplní a ověří požadavek, aniž by zobrazovala uživatelské dialogy nebo okna.
        /// </summary>
        public static OpenRequestValidation Validate(OpenRequestReadResult readResult, ISubjectManager subjectManager)
        {
            if (readResult == null) throw new ArgumentNullException(nameof(readResult));
            if (subjectManager == null) throw new ArgumentNullException(nameof(subjectManager));

            var errors = new List<string>(readResult.Errors);
            string subjectId = null;

            // Lookup runs only on an error-free read with a subject. Errors is passed to it, so
            // anything it adds clears Window and SubjectId in the result.
            if (errors.Count == 0 && readResult.Subject != null)
            {
                subjectId = SubjectLookup.Find(readResult.Subject, subjectManager, errors);
            }

            return new OpenRequestValidation(readResult.Window, subjectId, errors);
        }
    }
}
