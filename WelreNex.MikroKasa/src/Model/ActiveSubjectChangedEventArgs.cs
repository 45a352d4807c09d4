using System;

namespace WelreNex.MikroKasa.Model
{
    /// <summary>
    /// Parametry události přepnutí aktivního subjektu podnikání.
    /// </summary>
    public sealed class ActiveSubjectChangedEventArgs : EventArgs
    {
        public ActiveSubjectChangedEventArgs(SubjectContext oldContext, SubjectContext newContext)
        {
            // oldContext may be null when a subject is chosen after start. newContext is required.
            Old = oldContext;
            New = newContext ?? throw new ArgumentNullException(nameof(newContext));
        }

        /// <summary>
        /// Dosavadní (přepínaný) subjekt; <c>null</c> při výběru po startu.
        /// </summary>
        public SubjectContext? Old { get; }

        /// <summary>
        /// Nově aktivní subjekt.
        /// </summary>
        public SubjectContext New { get; }
    }
}
