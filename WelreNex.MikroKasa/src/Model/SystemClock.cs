using System;

namespace WelreNex.MikroKasa.Model
{
    /// <summary>
    /// Systémové hodiny.
    /// </summary>
    public sealed class SystemClock : IClock
    {
        /// <summary>
        /// Local time, not UTC.
        /// </summary>
        public DateTime Now => DateTime.Now;
    }
}
