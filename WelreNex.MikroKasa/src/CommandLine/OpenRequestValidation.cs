using System;
using System.Collections.Generic;

namespace WelreNex.MikroKasa.CommandLine
{
    /// <summary>
    /// Validovaný požadavek na okno nebo subjekt.
    /// </summary>
    public sealed class OpenRequestValidation
    {
        public OpenRequestValidation(RequestedWindow? window, string subjectId,
                                     IReadOnlyList<string> errors)
        {
            // Same rule as the read result: any error clears both Window and SubjectId, and Errors
            // is stored as given.
            Errors = errors ?? throw new ArgumentNullException(nameof(errors));

            Window = Errors.Count == 0 ? window : null;
            SubjectId = Errors.Count == 0 ? subjectId : null;
        }

        /// <summary>
        /// Požadované okno, nebo null pro samostatný parametr /subjekt.
        /// </summary>
        public RequestedWindow? Window { get; }

        /// <summary>
        /// Subjekt vyhledaný podle parametru /subjekt, nebo null.
        /// </summary>
        public string SubjectId { get; }

        /// <summary>
        /// Obsahuje chyby z parametrů příkazové řádky i validace.
        /// Bezchybný výsledek obsahuje prázdnou kolekci.
        /// </summary>
        public IReadOnlyList<string> Errors { get; }

        /// <summary>
        /// With no errors but neither a window nor a subject id, the result is still invalid. One
        /// example is a lookup that yields null without adding an error.
        /// </summary>
        public bool IsValid => Errors.Count == 0 && (Window.HasValue || SubjectId != null);
    }
}
