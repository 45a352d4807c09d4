namespace WelreNex.MikroKasa.Contracts
{
    /// <summary>
    /// Prostředí EET dostupné v aplikaci.
    /// </summary>
    public enum EetEnvironment
    {
        /// <summary>
        /// Provozní prostředí EET.
        /// </summary>
        Production = 0,

        /// <summary>
        /// Testovací prostředí EET.
        /// </summary>
        Playground = 1,
    }
}
