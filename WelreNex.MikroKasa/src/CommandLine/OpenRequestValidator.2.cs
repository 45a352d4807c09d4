/*
 * Second step for an open request: copies the reader's errors, resolves the subject text to a
 * subject id through SubjectLookup using the subject manager, and wraps window, id and errors in
 * an OpenRequestValidation. Like the read result, that object drops window and id when any error
 * exists.
 */
using System;
using System.Collections.Generic;
using WelreNex.MikroKasa.Model;

namespace WelreNex.MikroKasa.CommandLine
{
    public static class OpenRequestValidator
    {
        public static OpenRequestValidation Validate(OpenRequestReadResult readResult, ISubjectManager subjectManager)
        {
            if (readResult == null)
            {
                throw new ArgumentNullException(nameof(readResult));
            }
            if (subjectManager == null)
            {
                throw new ArgumentNullException(nameof(subjectManager));
            }

            var errors = new List<string>(readResult.Errors);
            string subjectId = null;
            // The lookup runs only for an error-free read result that names a subject; the error
            // list is handed over, and whatever it holds when the validation is built decides
            // validity.
            if (errors.Count == 0 && readResult.Subject != null)
            {
                subjectId = SubjectLookup.Find(readResult.Subject, subjectManager, errors);
            }
            return new OpenRequestValidation(readResult.Window, subjectId, errors);
        }
    }

    public sealed class OpenRequestValidation
    {
        public OpenRequestValidation(RequestedWindow? window, string subjectId, IReadOnlyList<string> errors)
        {
            Errors = errors ?? throw new ArgumentNullException(nameof(errors));
            Window = Errors.Count == 0 ? window : (RequestedWindow?)null;
            SubjectId = Errors.Count == 0 ? subjectId : null;
        }

        public RequestedWindow? Window { get; }

        public string SubjectId { get; }

        public IReadOnlyList<string> Errors { get; }

        public bool IsValid
        {
            get { return Errors.Count == 0 && (Window.HasValue || SubjectId != null); }
        }
    }
}
