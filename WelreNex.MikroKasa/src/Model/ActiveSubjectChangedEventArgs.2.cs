using System;

namespace WelreNex.MikroKasa.Model
{
    /// <summary>
    /// Údaje o změně aktivního subjektu.
    /// </summary>
    public sealed class ActiveSubjectChangedEventArgs : EventArgs
    {
        public ActiveSubjectChangedEventArgs(SubjectContext oldContext, SubjectContext newContext)
        {
            Old = oldContext;
            // Old may be null when no subject was active before; New is always required.
            New = newContext ?? throw new ArgumentNullException(nameof(newContext));
        }

        /// <summary>Předchozí subjekt, nebo null.</summary>
        public SubjectContext? Old { get; }

        public SubjectContext New { get; }
    }
}
