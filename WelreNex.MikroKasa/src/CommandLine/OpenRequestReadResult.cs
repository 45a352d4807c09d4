using System;
using System.Collections.Generic;

namespace WelreNex.MikroKasa.CommandLine
{
    /// <summary>
    /// Výsledek načtení a validace požadavku předaného běžící instanci aplikace.
    /// </summary>
    public sealed class OpenRequestReadResult
    {
        public OpenRequestReadResult(RequestedWindow? window, string subject,
                                     IReadOnlyList<string> errors)
        {
            // Errors is stored as given. Any error hides both Window and Subject, so a caller must
            // read Errors to learn why they are null.
            Errors = errors ?? throw new ArgumentNullException(nameof(errors));

            Window = Errors.Count == 0 ? window : null;
            Subject = Errors.Count == 0 ? subject : null;
        }

        /// <summary>
        /// Požadované okno, nebo null pro samostatný parametr /subjekt.
        /// </summary>
        public RequestedWindow? Window { get; }

        /// <summary>
        /// Hodnota parametru /subjekt, nebo null, pokud nebyl zadán nebo výsledek obsahuje chyby.
        /// </summary>
        public string Subject { get; }

        /// <summary>
        /// Obsahuje chyby z parametrů příkazové řádky i z načtení požadavku.
        /// Bezchybný výsledek obsahuje prázdnou kolekci.
        /// </summary>
        public IReadOnlyList<string> Errors { get; }

        /// <summary>
        /// Požadavek je bez chyb a určuje okno nebo subjekt.
        /// </summary>
        public bool IsValid => Errors.Count == 0 && (Window.HasValue || Subject != null);
    }
}
